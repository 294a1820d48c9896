/*
 * Tests single kit rules in isolation, calling components directly: log-level filtering, carrying
 * failed impression IDs over, shared and retried downloads, when a placement turns ready, config
 * parsing and the device kind and ID in the request body. Native builds placements outside any
 * config so GPCTracker and GPCImageDownloader can be exercised on chosen IDs and URLs. Server
 * replies are changed by writing files under the data copy.
 */
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

public class RuleTests : KitTest
{
    /// <summary>
    /// A placement made this way carries only an icon URL, which may be null when only its ID
    /// matters.
    /// </summary>
    private static GPCPlacement Native(int id, string icon)
    {
        GPCPlacement placement = new GPCPlacement(id, GPCPlacement.GPCPlacementType.NATIVE, "native");
        placement.setAppData(new GPCDownloader.Native { icon = icon });
        return placement;
    }

    [Fact]
    public void TheLogLevelFiltersMessages()
    {
        // FEW_EVENTS keeps some messages, such as the ID choice and the native count, while
        // dropping the interstitial count.
        GPCLogs.SetLevel(GPCLogs.LogLevel.FEW_EVENTS);
        StartAndWaitReady();

        Assert.Contains("Using iOs ID for this session", logs);
        Assert.Contains("Found 2 native placements", logs);
        Assert.DoesNotContain("Found 2 interstitial placements", logs);
        manager.CreateNativePlacement("nope");
        Assert.Contains("Native placement nope doesn't exist", logs);

        // NONE silences everything, including a refused second Init.
        GPCLogs.SetLevel(GPCLogs.LogLevel.NONE);
        logs.Clear();
        manager.CreateNativePlacement("nope");
        manager.Init(this);
        Assert.Empty(logs);
    }

    [Fact]
    public void FailedImpressionIdsGoWithTheNextReport()
    {
        StartAndWaitReady();
        GPCTracker tracker = manager.GetComponent<GPCTracker>();
        string reply = Path.Combine(data, "api/v2/track/impression");
        Directory.CreateDirectory(Path.GetDirectoryName(reply));
        // A reply file with success false makes the next impression report fail.
        File.WriteAllText(reply, "{\"success\":false}");

        tracker.TrackImpression(Native(21, null));
        RunUntil(() => logs.Contains("Impression tracking failed"));
        File.Delete(reply);
        // The reply file is gone now, so this report succeeds and also carries the failed 21.
        tracker.TrackImpression(Native(22, null));
        RunUntil(() => logs.Contains("Impression tracking worked"));
        tracker.TrackImpression(Native(23, null));
        RunUntil(() => Sent("api/v2/track/impression").Count == 3);

        var reports = Sent("api/v2/track/impression").Select(r => r.form).ToList();
        // The new ID comes first and the carried one after it: "22" then "21".
        Assert.Equal(new[] { "22", "21" }, new[] { reports[1]["placementIds[0]"], reports[1]["placementIds[1]"] });
        Assert.Equal("23", reports[2]["placementIds[0]"]);
        // The carried IDs were dropped after the successful report, so the third one holds only
        // 23.
        Assert.Null(reports[2]["placementIds[1]"]);
    }

    [Fact]
    public void ASharedUrlDownloadsOnceAndAFailedOneIsTriedAgain()
    {
        StartAndWaitReady();
        GPCImageDownloader downloader = manager.GetComponent<GPCImageDownloader>();
        GPCPlacement first = Native(21, "https://crosspromo.example/media/icon_garden.png");
        GPCPlacement second = Native(22, "https://crosspromo.example/media/icon_garden.png");

        downloader.LoadResources(first);
        downloader.LoadResources(second);
        RunUntil(() => first.IsReady() && second.IsReady());
        // Two placements sharing an icon URL cause a single download, and both turn ready.
        Assert.Single(Sent("media/icon_garden.png"));

        GPCPlacement late = Native(23, "https://crosspromo.example/media/late.png");
        downloader.LoadResources(late);
        RunUntil(() => Sent("media/late.png").Count == 1);
        RunFrames(5);
        // The file is missing on the server, so the first download fails and the placement stays
        // not ready over further frames.
        Assert.False(late.IsReady());
        File.Copy(Path.Combine(data, "media/icon_miner.png"), Path.Combine(data, "media/late.png"));
        RunUntil(() => late.IsReady());
        // After the file appears, the download is tried again and succeeds, making two requests in
        // all.
        Assert.Equal(2, Sent("media/late.png").Count);
    }

    [Fact]
    public void APlacementIsReadyWhenItsLastMediaArrives()
    {
        GPCPlacement images = new GPCPlacement(11, GPCPlacement.GPCPlacementType.FULLSCREEN, "interstitial");
        // Two images here means the placement needs its icon, landscape and portrait before it is
        // ready.
        images.SetMedia("portrait.png", "landscape.png");
        int readyCalls = 0;
        images.SetResourceReadyCallback(p => readyCalls++);

        images.SetIcon("icon");
        images.SetLandscape("landscape");
        Assert.False(images.IsReady());
        images.SetPortrait("portrait");
        Assert.True(images.IsReady());
        images.SetIcon("icon");
        // Setting the icon again after ready does not fire the ready callback a second time.
        Assert.Equal(1, readyCalls);

        GPCPlacement video = new GPCPlacement(12, GPCPlacement.GPCPlacementType.FULLSCREEN, "interstitial");
        // One video file means this placement needs only its video and its icon.
        video.SetMedia("clip.mp4");
        video.SetVideo("clip");
        Assert.False(video.IsReady());
        video.SetIcon("icon");
        Assert.True(video.IsReady());
        video.SetResourceReadyCallback(p => readyCalls++);
        // A callback set after the placement is ready is called at once, bringing the count to
        // two.
        Assert.Equal(2, readyCalls);
    }

    [Fact]
    public void ParseConfigKeepsFullscreenLayoutsAndTakesNamesFromTheConfig()
    {
        // Adds placement 13 with an "embed" layout to the first campaign; the expected IDs below
        // leave it out.
        EditConfig(config => ((Newtonsoft.Json.Linq.JArray)config["interstitials"][0]["placements"]).Add(
            Newtonsoft.Json.Linq.JObject.Parse("{\"id\":13,\"type\":\"interstitial\",\"layout\":\"embed\",\"media\":{}}")));
        StartAndWaitReady();
        string file = File.ReadAllText(Path.Combine(data, "api/v2/campaigns/placements"));

        var placements = manager.GetComponent<GPCDownloader>().ParseConfig(JsonUtility.FromJson<GPCDownloader.ConfigBody>(file).results, false);

        Assert.Equal(new[] { 11, 12, 21, 22, 31 }, placements.Select(p => p.GetID()));
        Assert.Equal(new[] { "interstitial", "interstitial", "native", "native", "square" }, placements.Select(p => p.GetName()));
        Assert.Equal(new[] { "FULLSCREEN", "FULLSCREEN", "NATIVE", "NATIVE", "SQUARE" }, placements.Select(p => "" + p.GetPlacementType()));
        // The first campaign is the image one and the second the video one.
        Assert.Equal(new[] { false, true }, placements.Take(2).Select(p => p.HasVideo()));
    }

    [Fact]
    public void TheDeviceKindSentToTheServer()
    {
        GPCDownloader downloader = StartKit().GetComponent<GPCDownloader>();

        SystemInfo.deviceModel = "iPad8,1";
        // The device model alone decides here: this model gives "tablet" and the next gives
        // "phone".
        Assert.Equal("tablet", downloader.GetCommonBody()["device"]);
        SystemInfo.deviceModel = "iPhone12,1";
        Assert.Equal("phone", downloader.GetCommonBody()["device"]);
        SystemInfo.deviceModel = "SM-T500";
        Application.platform = RuntimePlatform.Android;
        Screen.SetResolution(1200, 1920, false);
        Screen.dpi = 320;
        // Between these Android checks only the dpi changes, from 320 to 480, which turns "tablet"
        // into "phone".
        Assert.Equal("tablet", downloader.GetCommonBody()["device"]);
        Screen.dpi = 480;
        Assert.Equal("phone", downloader.GetCommonBody()["device"]);

        // The ID is worked out once a run: forget it, so this Android launch works it out again.
        typeof(GPCTools).GetField("udid", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).SetValue(null, null);
        string udid = downloader.GetCommonBody()["udid"];
        // The new ID is stored in PlayerPrefs under "udid" and starts with "gp".
        Assert.Equal(PlayerPrefs.GetString("udid"), udid);
        Assert.StartsWith("gp", udid);
    }
}

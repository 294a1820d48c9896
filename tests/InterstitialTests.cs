/*
 * Shows fullscreen placements from the example config and checks what the screen and the server
 * see. It covers the window's size and texture, the delegate call order, impression and click
 * tracking, refusals to show, the cycle of "seen" flags, video playback to its end, and refitting
 * after a rotation. Each test prepares a ready placement through ReadyInterstitial or
 * StartAndWaitReady. It then works the shown panel through Panel(), sending it OnAdClick or
 * OnVoidClick as messages.
 */
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Video;
using Xunit;

public class InterstitialTests : KitTest
{
    /// <summary>Keeps only the image (0) or the video (1) campaign, or both, and waits until they are ready.</summary>
    private GPCPlacement ReadyInterstitial(int? only)
    {
        if (only != null)
        {
            // JArray wraps the single chosen campaign, so the config keeps only that entry and the
            // placement's readiness depends on it alone.
            EditConfig(config => config["interstitials"] = new JArray(config["interstitials"][only.Value]));
        }
        StartAndWaitReady();
        GPCPlacement placement = manager.CreateFullscreenPlacement("interstitial");
        // With both campaigns kept, IsReady alone is not waited on; the video and its icon files
        // must also exist so either campaign can be shown.
        RunUntil(() => placement.IsReady() && (only != null || File.Exists(Cached("racer.mp4")) && File.Exists(Cached("icon_racer.png"))));
        return placement;
    }

    [Fact]
    public void ShowsAnImageInterstitial()
    {
        GPCPlacement placement = ReadyInterstitial(0);

        Assert.True(manager.ShowInterstitial(placement));

        RawImage image = Panel().transform.GetChild(0).GetComponent<RawImage>();
        // The panel's first child is the ad window; 300 is the width of the portrait image
        // texture.
        Assert.Equal(300, image.texture.width);
        Rect rect = image.GetComponent<RectTransform>().rect;
        // The height fills the 1024 screen; 614.4 is 1024 × 0.6, the width a 3:5 portrait image
        // gets at that height.
        Assert.Equal(614.4, rect.width, 3);
        Assert.Equal(1024, rect.height, 3);
        Assert.Equal(new[] { "SdkReady", "PlacementReady 11", "WillShowAd 11", "DidShowAd 11" }, calls);
        // Showing reports an impression for placement 11 and fetches the campaign's seen URL.
        RunUntil(() => Sent("api/v2/track/impression").Count == 1 && Sent("seen/tower").Count == 1);
        Assert.Equal("11", Sent("api/v2/track/impression")[0].form["placementIds[0]"]);
    }

    [Fact]
    public void ShowRefusalsAndTheSeenCycle()
    {
        StartAndWaitReady();
        GPCPlacement placement = manager.CreateFullscreenPlacement("interstitial");

        // Refused because nothing has been downloaded yet; the following refusals are a null
        // placement, a native placement and a manager that was never initialised.
        Assert.False(manager.ShowInterstitial(placement));
        Assert.Contains("Cannot show placement interstitial : no visual is ready", logs);
        Assert.False(manager.ShowInterstitial(null));
        Assert.False(manager.ShowInterstitial(manager.CreateNativePlacement("native")));
        Assert.Contains("Cannot show : unknown placement 'native'", logs);
        GameObject notStarted = new GameObject();
        Assert.False(notStarted.AddComponent<GPCManager>().ShowInterstitial(placement));
        Object.Destroy(notStarted);
        RunUntil(() => placement.IsReady() && File.Exists(Cached("racer.mp4")) && File.Exists(Cached("icon_racer.png")));
        // A ready placement is still refused while the device reports no network.
        Application.internetReachability = NetworkReachability.NotReachable;
        Assert.False(manager.ShowInterstitial(placement));
        Application.internetReachability = NetworkReachability.ReachableViaLocalAreaNetwork;

        // Three shows over two campaigns: the first two use different campaigns in either order,
        // hence the sort, and the third is only possible after every seen flag is reset.
        for (int shown = 1; shown <= 3; shown++)
        {
            Assert.True(manager.ShowInterstitial(placement));
            RunUntil(() => calls.Count(c => c.StartsWith("DidShowAd")) == shown);
            Panel().SendMessage("OnVoidClick");
        }

        string[] shows = calls.Where(c => c.StartsWith("DidShowAd")).ToArray();
        Assert.Equal(new[] { "DidShowAd 11", "DidShowAd 12" }, shows.Take(2).OrderBy(c => c));
        Assert.Contains("Refreshing all 'seen' flags for interstitial placements", logs);
    }

    [Fact]
    public void PlaysAVideoInterstitialToItsEnd()
    {
        GPCPlacement placement = ReadyInterstitial(1);

        Assert.True(manager.ShowInterstitial(placement));

        RunUntil(() => calls.Contains("DidShowAd 12"));
        // The video plays from the cached file, not from the remote URL.
        Assert.Equal(Cached("racer.mp4"), Panel().GetComponentInChildren<VideoPlayer>().url);
        // No tap is sent; reaching the end of the video closes the ad on its own and removes the
        // panel.
        RunUntil(() => calls.Contains("DidCloseAd 12"));
        Assert.Null(Panel());

        // With the cached video deleted, a show is still accepted and the ad still ends with a
        // close and no panel.
        File.Delete(Cached("racer.mp4"));
        Assert.True(manager.ShowInterstitial(placement));
        RunUntil(() => calls.Count(c => c == "DidCloseAd 12") == 2);
        Assert.Null(Panel());
    }

    [Fact]
    public void ATapOpensTheStoreOnceAndTracksTheClick()
    {
        GPCPlacement placement = ReadyInterstitial(0);
        manager.ShowInterstitial(placement);

        // A tap on the ad reports the click, opens the store once and closes the panel without a
        // DidCloseAd.
        Panel().SendMessage("OnAdClick");

        Assert.Contains("DidClickOnAd 11", calls);
        Assert.Single(logs, "AppstoreHandler: opening the store on app 1001");
        Assert.Null(Panel());
        RunUntil(() => Sent("api/v2/track/click").Count == 1 && Sent("go/tower").Count == 1);
        Assert.Equal("11", Sent("api/v2/track/click")[0].form["placementId"]);
        // The store redirect carries a remote_click_id query value.
        Assert.False(string.IsNullOrEmpty(Sent("go/tower")[0].query["remote_click_id"]));

        manager.ShowInterstitial(placement);
        // A tap outside the ad closes it and reports DidCloseAd instead of a click.
        Panel().SendMessage("OnVoidClick");
        Assert.Contains("DidCloseAd 11", calls);
        Assert.Null(Panel());
    }

    [Fact]
    public void TurningTheScreenRefitsTheImageAndTheVideo()
    {
        GPCPlacement placement = ReadyInterstitial(null);

        for (int shown = 1; shown <= 2; shown++)
        {
            // Each round starts in portrait so the rotation below is a real change.
            Screen.SetResolution(768, 1024, false);
            RunFrames(1);
            manager.ShowInterstitial(placement);
            RunUntil(() => calls.Count(c => c.StartsWith("DidShowAd")) == shown);
            // Which campaign this round shows is read from whether a VideoPlayer is present.
            bool video = Panel().GetComponentInChildren<VideoPlayer>() != null;

            Screen.SetResolution(1024, 768, false);
            RunFrames(1);

            Transform window = Panel().transform.GetChild(0);
            Rect rect = window.GetComponent<RectTransform>().rect;
            Assert.Equal(1024, rect.width, 3);
            // After turning to landscape the width fills 1024; a 16:9 video gives 1024 × 9/16 =
            // 576, and the image gives 614.4.
            Assert.Equal(video ? 576 : 614.4, rect.height, 3);
            // The image window switches to the landscape texture (500 wide), while the video keeps
            // its 640-wide frame texture.
            Assert.Equal(video ? 640 : 500, window.GetComponent<RawImage>().texture.width);
            Panel().SendMessage("OnVoidClick");
        }
    }
}

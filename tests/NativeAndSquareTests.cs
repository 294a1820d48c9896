/*
 * Checks native and square-video placements, which hand their data to the caller instead of
 * drawing a panel. GetNativeInfos answers through a callback once enough icons are cached, and
 * GetSquareVideoInfos returns null until the video is ready. Each answer counts as a show and is
 * reported as an impression. HandleNativeClick and HandleVideoClick open the store and report the
 * click against the placement matching the returned store ID.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

public class NativeAndSquareTests : KitTest
{
    private List<GPCPlacement.AppInfos> ReadyNativeInfos(int count)
    {
        StartAndWaitReady();
        GPCPlacement placement = manager.CreateNativePlacement("native");
        // Both icons are cached before asking, so the callback runs inside GetNativeInfos and
        // infos is set when it returns.
        RunUntil(() => File.Exists(Cached("icon_garden.png")) && File.Exists(Cached("icon_miner.png")));
        List<GPCPlacement.AppInfos> infos = null;
        manager.GetNativeInfos(placement, count, (asked, list) => infos = list);
        return infos;
    }

    private GPCPlacement.SquareInfos ReadySquareInfos()
    {
        StartAndWaitReady();
        GPCPlacement placement = manager.CreateSquareVideoPlacement("square");
        RunUntil(() => calls.Contains("PlacementReady 31"));
        return manager.GetSquareVideoInfos(placement);
    }

    [Fact]
    public void NativeInfosComeWithIconsAndImpressions()
    {
        List<GPCPlacement.AppInfos> infos = ReadyNativeInfos(2);

        // Entry order is not fixed, so titles are sorted before comparing.
        Assert.Equal(new[] { "Garden Quest", "Star Miner" }, infos.Select(i => i.title).OrderBy(t => t));
        GPCPlacement.AppInfos garden = infos.Single(i => i.storeId == "1003");
        Assert.Equal("Green Leaf", garden.developer);
        Assert.Equal(4.8f, garden.rating);
        Assert.Equal(48, garden.icon.texture.width);
        RunUntil(() => Sent("api/v2/track/impression").Count == 2);
        // Each returned entry sends its own impression: 21 and 22 for the two native placements.
        Assert.Equal(new[] { "21", "22" }, Sent("api/v2/track/impression").Select(r => r.form["placementIds[0]"]).OrderBy(id => id));
    }

    [Fact]
    public void NativeInfosWaitForEnoughIconsAndPreferUnseenOnes()
    {
        StartAndWaitReady();
        GPCPlacement placement = manager.CreateNativePlacement("native");
        List<List<GPCPlacement.AppInfos>> answers = new List<List<GPCPlacement.AppInfos>>();

        manager.GetNativeInfos(placement, 1, (asked, list) => answers.Add(list));
        // No icon is cached yet, so the first request is held and answered on a later frame.
        Assert.Empty(answers);
        RunUntil(() => answers.Count == 1);
        RunUntil(() => File.Exists(Cached("icon_garden.png")) && File.Exists(Cached("icon_miner.png")));
        RunFrames(3);
        // Once answered, the held request is not answered again when more icons arrive.
        Assert.Single(answers);

        manager.GetNativeInfos(placement, 1, (asked, list) => answers.Add(list));
        // With an answer already given, the next single entry goes to the other, unseen app.
        Assert.NotEqual(answers[0][0].storeId, answers[1][0].storeId);

        // A null placement is logged and never answered, and so is a request to a manager that was
        // never initialised; the count stays at two.
        manager.GetNativeInfos(null, 1, (asked, list) => answers.Add(list));
        Assert.Contains("Invalid native placement", logs);
        manager = new UnityEngine.GameObject().AddComponent<GPCManager>();
        manager.GetNativeInfos(placement, 1, (asked, list) => answers.Add(list));
        Assert.Equal(2, answers.Count);
    }

    [Fact]
    public void NativeInfosAskedBeyondTheEntriesComeOnceAllAreReady()
    {
        StartAndWaitReady();
        GPCPlacement placement = manager.CreateNativePlacement("native");
        List<GPCPlacement.AppInfos> infos = null;

        // Asking for three when only two entries exist waits until both are ready and then answers
        // with two.
        manager.GetNativeInfos(placement, 3, (asked, list) => infos = list);

        Assert.Null(infos);
        RunUntil(() => infos != null);
        Assert.Equal(2, infos.Count);
    }

    [Fact]
    public void ANativeTapOpensTheStoreAndTracksTheClick()
    {
        GPCPlacement.AppInfos infos = ReadyNativeInfos(1)[0];
        // Store 1003 belongs to placement 21 and the other app to 22, so the click must be
        // reported under the matching ID.
        string id = infos.storeId == "1003" ? "21" : "22";

        manager.HandleNativeClick(infos);

        Assert.Contains("DidClickOnAd " + id, calls);
        Assert.Single(logs, "AppstoreHandler: opening the store on app " + infos.storeId);
        RunUntil(() => Sent("api/v2/track/click").Count == 1);
        Assert.Equal(id, Sent("api/v2/track/click")[0].form["placementId"]);

        // A store ID that matches no placement is only logged.
        manager.HandleNativeClick(new GPCPlacement.AppInfos { storeId = "999" });
        Assert.Contains("Could not find searched placement", logs);
    }

    [Fact]
    public void SquareVideoInfosComeOnceTheVideoIsReady()
    {
        StartAndWaitReady();
        GPCPlacement placement = manager.CreateSquareVideoPlacement("square");
        // Before the video is ready the call returns null and logs; a native placement is rejected
        // as unknown for square video.
        Assert.Null(manager.GetSquareVideoInfos(placement));
        Assert.Contains("Cannot show placement square : no visual is ready", logs);
        Assert.Null(manager.GetSquareVideoInfos(manager.CreateNativePlacement("native")));
        Assert.Contains("Cannot show : unknown placement 'native'", logs);
        RunUntil(() => calls.Contains("PlacementReady 31"));

        // Fetching the infos counts as a show, which produces WillShowAd and an impression for
        // placement 31.
        GPCPlacement.SquareInfos infos = manager.GetSquareVideoInfos(placement);

        Assert.Equal("Play now", infos.button);
        Assert.Equal("Sort the bay", infos.title);
        Assert.Equal("Puzzle Bay", infos.app_name);
        Assert.True(infos.exclamation);
        // video_url points at the cached local file, not the remote one.
        Assert.Equal(Cached("puzzle.mp4"), infos.video_url);
        Assert.True(File.Exists(infos.video_url));
        Assert.Contains("WillShowAd 31", calls);
        RunUntil(() => Sent("api/v2/track/impression").Count == 1);
        Assert.Equal("31", Sent("api/v2/track/impression")[0].form["placementIds[0]"]);
    }

    [Fact]
    public void ASquareVideoTapOpensTheStoreAndTracksTheClick()
    {
        GPCPlacement.SquareInfos infos = ReadySquareInfos();

        manager.HandleVideoClick(infos);

        Assert.Contains("DidClickOnAd 31", calls);
        Assert.Single(logs, "AppstoreHandler: opening the store on app 1005");
        RunUntil(() => Sent("api/v2/track/click").Count == 1 && Sent("go/puzzle").Count == 1);
        Assert.Equal("31", Sent("api/v2/track/click")[0].form["placementId"]);
    }
}

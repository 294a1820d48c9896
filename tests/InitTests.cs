/*
 * Drives GPCManager.Init through its launch paths against the local AdServer that KitTest sets up:
 * no app ID, a normal first launch, the production host switch, failed or unsuccessful config
 * loads, and relaunches from a full or a partial cache. Each test pumps engine frames with
 * RunFrames or RunUntil. It then checks the recorded delegate calls, log lines, server requests
 * and the placements the manager hands out.
 */
using System.Linq;
using UnityEngine;
using Xunit;

public class InitTests : KitTest
{
    [Fact]
    public void AppIdZeroLoadsNothingAndASecondInitIsRefused()
    {
        // Built directly rather than through StartKit, so neither androidAppID nor appleAppID is
        // set; the kit is expected to log the missing-ID message, stay not ready and send no
        // request at all.
        manager = new GameObject("GPC").AddComponent<GPCManager>();
        manager.Init(this);
        RunFrames(5);

        Assert.Contains(logs, l => l.StartsWith("You didn't specify any appID"));
        Assert.False(manager.IsReady());
        Assert.Null(manager.CreateFullscreenPlacement("interstitial"));
        Assert.Empty(server.Requests);

        // A second Init on the same manager is refused with a log line even though the first one
        // loaded nothing.
        manager.Init(this);
        Assert.Contains("You already called GPCManager.Init!", logs);
    }

    [Fact]
    public void InitPostsTheDeviceAndLoadsThePlacements()
    {
        StartAndWaitReady();

        // Exactly one placements request is expected; "42" is the appleAppID StartKit assigns, and
        // "phone" follows from KitTest's default device model and screen.
        AdServer.Request post = Assert.Single(Sent("api/v2/campaigns/placements"));
        Assert.Equal("POST", post.method);
        Assert.Equal("42", post.form["appId"]);
        Assert.Equal("phone", post.form["device"]);
        Assert.False(string.IsNullOrEmpty(post.form["udid"]));
        Assert.False(string.IsNullOrEmpty(post.form["lang"]));
        Assert.Equal(2, post.form["country"].Length);
        // Extra frames show that SdkReady fires once and is not repeated on later frames.
        RunFrames(3);
        Assert.Equal(1, calls.Count(c => c == "SdkReady"));
        Assert.True(manager.IsReady());
        Assert.Equal(11, manager.CreateFullscreenPlacement("interstitial").GetID());
        Assert.Equal(21, manager.CreateNativePlacement("native").GetID());
        Assert.Equal(31, manager.CreateSquareVideoPlacement("square").GetID());
        // Names are looked up per placement type, so the native placement's name given to the
        // fullscreen factory yields null.
        Assert.Null(manager.CreateFullscreenPlacement("native"));
        Assert.Contains("Tower Builder", PlayerPrefs.GetString("gpcnatives"));
    }

    [Fact]
    public void ProdUrlPicksTheBase()
    {
        using (AdServer prod = new AdServer(data))
        {
            // MapHosts takes the production address first, so only prodURL launches reach prod;
            // the first launch, with prodURL false, must leave prod untouched.
            MapHosts(prod.Address, server.Address);
            StartAndWaitReady();
            Object.Destroy(manager.gameObject);
            Assert.Empty(prod.Requests);

            // The relaunch with prodURL true sends its placements request to prod, while the usual
            // server still holds only the first launch's request.
            StartKit(true);
            RunUntil(() => prod.Requests.Count == 1);
            Assert.Equal("api/v2/campaigns/placements", prod.Requests[0].path);
            Assert.Single(Sent("api/v2/campaigns/placements"));
        }
    }

    [Fact]
    public void AFailedLoadLeavesTheKitNotReady()
    {
        // Disposing the server at once leaves an address nothing listens on, so both hosts fail to
        // connect and the kit logs an "Error " line.
        AdServer closed = new AdServer(data);
        closed.Dispose();
        MapHosts(closed.Address, closed.Address);
        StartKit();
        RunUntil(() => logs.Any(l => l.StartsWith("Error ")));
        Assert.False(manager.IsReady());

        Object.Destroy(manager.gameObject);
        MapHosts(server.Address, server.Address);
        // The server now answers but with success false, which must also leave the kit not ready
        // and without SdkReady.
        System.IO.File.WriteAllText(System.IO.Path.Combine(data, "api/v2/campaigns/placements"), "{\"success\":false}");
        StartKit();
        RunUntil(() => logs.Contains("Could not load kit's config"));
        RunFrames(3);
        Assert.False(manager.IsReady());
        Assert.DoesNotContain("SdkReady", calls);
    }

    [Fact]
    public void ALaterLaunchStartsFromTheCache()
    {
        // With the interstitials emptied, the first launch caches a config whose native and square
        // placements can all be made ready before relaunching.
        EditConfig(config => config["interstitials"] = new Newtonsoft.Json.Linq.JArray());
        StartKit();
        Assert.Contains("No cache found", logs);
        RunUntil(() => calls.Contains("SdkReady"));
        manager.CreateNativePlacement("native");
        GPCPlacement square = manager.CreateSquareVideoPlacement("square");
        RunUntil(() => square.IsReady() && System.IO.File.Exists(Cached("icon_miner.png")) && System.IO.File.Exists(Cached("icon_garden.png")));
        Object.Destroy(manager.gameObject);
        calls.Clear();

        StartKit();

        // The relaunch calls SdkReady from the cache inside Init, before any frame runs.
        Assert.Equal(new[] { "SdkReady" }, calls);
        Assert.True(manager.IsReady());
        Assert.True(manager.CreateNativePlacement("native").IsReady());
        // The kit still asks the server again, and its answer must not trigger a second SdkReady.
        RunUntil(() => Sent("api/v2/campaigns/placements").Count == 2);
        RunFrames(3);
        Assert.Single(calls, "SdkReady");
    }

    [Fact]
    public void APartlyCachedConfigWaitsForTheServer()
    {
        // Only the interstitial's image gets ready here, so the cache is partial and the relaunch
        // must wait for the server before SdkReady.
        StartAndWaitReady();
        GPCPlacement image = manager.CreateFullscreenPlacement("interstitial");
        RunUntil(() => image.IsReady());
        Object.Destroy(manager.gameObject);
        calls.Clear();

        StartKit();

        Assert.Empty(calls);
        Assert.False(manager.IsReady());
        RunUntil(() => calls.Contains("SdkReady"));
        Assert.True(manager.IsReady());
    }
}

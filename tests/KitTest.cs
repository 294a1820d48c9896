/*
 * Sets up and tears down the shared fixture for every kit test. The constructor copies the test
 * data, points the engine's static platform, screen and device settings at known values, starts an
 * AdServer and routes both kit hosts to it. It also records every log line; Dispose unhooks the
 * log, destroys the manager and canvases, and stops the server. Because these settings are static,
 * the assembly turns off parallel tests. The helpers start the kit, pump frames until a condition
 * holds, and read the requests, cached files and shown panel.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Each test gets the ad server stand-in on its own copy of example/data, a fresh persistent data
/// path and a portrait 768x1024 screen; the test is the kit's delegate and records its calls.
/// </summary>
public abstract class KitTest : GPCManager.GPCDelegate, IDisposable
{
    /// <summary>
    /// A new Guid per test instance keeps each test's data and persistent files apart.
    /// </summary>
    protected readonly string root = Path.Combine(Path.GetTempPath(), "gpc-test-" + Guid.NewGuid());
    protected readonly string data;
    protected readonly AdServer server;
    protected readonly List<string> calls = new List<string>();
    protected readonly List<string> logs = new List<string>();
    protected GPCManager manager;

    protected KitTest()
    {
        data = Path.Combine(root, "data");
        // Tests rewrite or delete data files (EditConfig, failed replies), so the server serves a
        // per-test copy rather than the build output.
        foreach (string file in Directory.GetFiles(Path.Combine(AppContext.BaseDirectory, "data"), "*", SearchOption.AllDirectories))
        {
            string copy = Path.Combine(data, Path.GetRelativePath(Path.Combine(AppContext.BaseDirectory, "data"), file));
            Directory.CreateDirectory(Path.GetDirectoryName(copy));
            File.Copy(file, copy);
        }
        // Caches, downloads and stored IDs land under the test's own root, so one test's cache
        // cannot make another start ready.
        Application.persistentDataPath = Path.Combine(root, "persistent");
        Application.platform = RuntimePlatform.LinuxPlayer;
        Application.internetReachability = NetworkReachability.ReachableViaLocalAreaNetwork;
        Screen.SetResolution(768, 1024, false);
        Screen.dpi = 160;
        SystemInfo.deviceModel = "PC";
        GPCLogs.SetLevel(GPCLogs.LogLevel.ALL_EVENTS);
        server = new AdServer(data);
        // Both hosts point at this server by default; tests that need a separate production host
        // call MapHosts again.
        MapHosts(server.Address, server.Address);
        Application.logMessageReceived += OnLog;
    }

    public void Dispose()
    {
        Application.logMessageReceived -= OnLog;
        if (manager != null)
        {
            UnityEngine.Object.Destroy(manager.gameObject);
        }
        // Every GPCCanvas is removed so the next test's Panel() finds only its own canvas.
        for (GameObject canvas = GameObject.Find("GPCCanvas"); canvas != null; canvas = GameObject.Find("GPCCanvas"))
        {
            UnityEngine.Object.Destroy(canvas);
        }
        server.Dispose();
    }

    private void OnLog(string message, string stackTrace, LogType type)
    {
        logs.Add(message);
    }

    protected void MapHosts(string prod, string preprod)
    {
        // The value is a ';'-separated list of host=address pairs, production first and preprod
        // second.
        Environment.SetEnvironmentVariable("ENGINE_HOST_MAP", "crosspromo.example=" + prod + ";preprod-crosspromo.example=" + preprod);
    }

    /// <summary>Rewrites the placements file the server answers with.</summary>
    protected void EditConfig(Action<JObject> edit)
    {
        string file = Path.Combine(data, "api/v2/campaigns/placements");
        JObject config = JObject.Parse(File.ReadAllText(file));
        // The callback receives the "results" object, so edits index "interstitials" and similar
        // keys directly.
        edit((JObject)config["results"]);
        File.WriteAllText(file, config.ToString());
    }

    protected GPCManager StartKit(bool prodURL = false)
    {
        manager = new GameObject("GPC").AddComponent<GPCManager>();
        manager.androidAppID = 7;
        manager.appleAppID = 42;
        manager.prodURL = prodURL;
        manager.Init(this);
        return manager;
    }

    protected void StartAndWaitReady()
    {
        StartKit();
        RunUntil(() => calls.Contains("SdkReady"));
    }

    protected static void RunUntil(Func<bool> condition)
    {
        // A 10-second deadline bounds the wait; the assert after the loop turns a timeout into a
        // "timed out" failure.
        DateTime deadline = DateTime.Now.AddSeconds(10);
        while (!condition() && DateTime.Now < deadline)
        {
            EngineLoop.RunFrame();
            // The short sleep gives the server and download threads time to progress between
            // frames.
            Thread.Sleep(2);
        }
        Assert.True(condition(), "timed out");
    }

    protected static void RunFrames(int count)
    {
        for (int i = 0; i < count; i++)
        {
            EngineLoop.RunFrame();
            Thread.Sleep(2);
        }
    }

    protected List<AdServer.Request> Sent(string path)
    {
        return server.Requests.Where(r => r.path == path).ToList();
    }

    protected string Cached(string name)
    {
        return Path.Combine(Application.persistentDataPath, ".GPCTemp", name);
    }

    protected static GameObject Panel()
    {
        Transform canvas = GameObject.Find("GPCCanvas").transform;
        // Returns null when no ad is shown, which tests use to check that a panel closed.
        return canvas.childCount == 0 ? null : canvas.GetChild(0).gameObject;
    }

    public void SdkReady() { calls.Add("SdkReady"); }
    public void PlacementReady(GPCPlacement placement) { calls.Add("PlacementReady " + placement.GetID()); }
    public void WillShowAd(GPCPlacement placement) { calls.Add("WillShowAd " + placement.GetID()); }
    public void DidShowAd(GPCPlacement placement) { calls.Add("DidShowAd " + placement.GetID()); }
    /// <summary>
    /// A null placement is recorded as "none" rather than throwing.
    /// </summary>
    public void DidClickOnAd(GPCPlacement placement) { calls.Add("DidClickOnAd " + (placement == null ? "none" : "" + placement.GetID())); }
    public void DidCloseAd(GPCPlacement placement) { calls.Add("DidCloseAd " + placement.GetID()); }
}

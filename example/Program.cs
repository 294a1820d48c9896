// The host's part: starts the ad server stand-in on example/data, adds GPCManager to a GameObject,
// runs frames, shows the fullscreen interstitial when it is ready and taps the ad.
using System;
using System.IO;
using System.Threading;
using UnityEngine;

/// <summary>
/// Receives the kit's callbacks in the order the flow needs: SdkReady asks for the interstitial,
/// PlacementReady shows it, DidShowAd arms the tap and DidClickOnAd sets the flag that ends the
/// loop in Main.
/// </summary>
class Program : GPCManager.GPCDelegate
{
    private GPCManager manager;
    private bool sdkReady;
    private bool shown;
    private bool clicked;

    static int Main()
    {
        using (AdServer server = new AdServer(Path.Combine(AppContext.BaseDirectory, "data")))
        {
            Environment.SetEnvironmentVariable("ENGINE_HOST_MAP", "crosspromo.example=" + server.Address + ";preprod-crosspromo.example=" + server.Address);
            Program program = new Program();
            program.manager = new GameObject("GPC").AddComponent<GPCManager>();
            program.manager.androidAppID = 7;
            program.manager.appleAppID = 42;
            program.manager.Init(program);

            DateTime deadline = DateTime.Now.AddSeconds(20);
            while (!program.clicked && DateTime.Now < deadline)
            {
                // Coroutines, and the requests they wait on, only move on inside RunFrame, so
                // nothing progresses between frames.
                EngineLoop.RunFrame();
                if (program.shown)
                {
                    // Cleared first so each DidShowAd leads to exactly one simulated tap.
                    program.shown = false;
                    // Simulates the tap by calling a parameterless OnAdClick on each component of
                    // the canvas's first child.
                    GameObject.Find("GPCCanvas").transform.GetChild(0).gameObject.SendMessage("OnAdClick");
                }
                Thread.Sleep(10);
            }
            Console.WriteLine(program.sdkReady ? "Done" : "SdkReady did not come in time");
            // The exit code tracks only SdkReady: a run with no click before the deadline still
            // returns 0.
            return program.sdkReady ? 0 : 1;
        }
    }

    public void SdkReady()
    {
        sdkReady = true;
        Console.WriteLine("SdkReady");
        manager.CreateFullscreenPlacement("interstitial");
    }

    public void PlacementReady(GPCPlacement placement)
    {
        Console.WriteLine("PlacementReady " + placement.GetName());
        manager.ShowInterstitial(placement);
    }

    public void WillShowAd(GPCPlacement placement)
    {
        Console.WriteLine("WillShowAd " + placement.GetName());
    }

    public void DidShowAd(GPCPlacement placement)
    {
        Console.WriteLine("DidShowAd " + placement.GetName());
        shown = true;
    }

    public void DidClickOnAd(GPCPlacement placement)
    {
        Console.WriteLine("DidClickOnAd " + placement.GetName());
        clicked = true;
    }

    public void DidCloseAd(GPCPlacement placement)
    {
        Console.WriteLine("DidCloseAd " + placement.GetName());
    }
}

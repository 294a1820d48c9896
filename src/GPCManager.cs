/*
 * Acts as the entry point of an ad SDK that sorts placements from a cached or downloaded config
 * into native, fullscreen and square lists, loads their resources on request, and shows or hands
 * out their infos. Init must be called once, before any other method; it adds the helper
 * components and may report SdkReady at once from cache. The other helpers call back into the
 * internal methods to deliver placements, tracking URLs and load results. Callers first create a
 * placement by name, then show it or ask for its infos. Seen flags spread impressions over entries
 * that share a name.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using GPC;

public class GPCManager : MonoBehaviour
{
    /// <summary>
    /// Only one of the two IDs is passed to the downloader, picked in Init by whether the platform
    /// is Android.
    /// </summary>
    public int androidAppID;
    public int appleAppID;
    public bool prodURL;

    private GPCDownloader downloader;
    private GPCImageDownloader imageDownloader;
    private GPCTracker tracker;
    private GPCDisplayer displayer;
    private GPCCache cache;
    private GPCDelegate gpcdelegate;
    private AppstoreHandler appstoreHandler;
    private List<GPCPlacement> nativePlacements;
    private List<GPCPlacement> fullscreenPlacements;
    private List<GPCPlacement> squarePlacements;

    private SDK_STATE state;
    /// <summary>
    /// Set only in Init, to true when every cached placement loaded its resources; it stops the
    /// load handlers from sending SdkReady a second time.
    /// </summary>
    private bool readySent;

    /// <summary>
    /// Holds the one native request that is waiting for resources. A second waiting request
    /// overwrites these fields, and the first callback is then never called.
    /// </summary>
    private HandleNativesInfos pendingNativeCallback;
    private GPCPlacement pendingNativePlacement;
    private int pendingNativeAskedCount, pendingNativeCount;

    public void Init(GPCDelegate userDelegate)
    {
        // The field starts at its default, NONE, so only the first call gets past this check.
        if (state != SDK_STATE.NONE)
        {
            GPCLogs.LogError("You already called GPCManager.Init!");
            return;
        }

        state = SDK_STATE.LOADING;
        nativePlacements = new List<GPCPlacement>();
        fullscreenPlacements = new List<GPCPlacement>();
        squarePlacements = new List<GPCPlacement>();

        cache = new GPCCache();
        gpcdelegate = userDelegate;

        // The helpers are added to the same GameObject and must exist before
        // LoadPlacementsFromCache, which parses through the downloader and loads through the
        // placements.
        downloader = gameObject.AddComponent<GPCDownloader>();
        imageDownloader = gameObject.AddComponent<GPCImageDownloader>();
        tracker = gameObject.AddComponent<GPCTracker>();
        appstoreHandler = gameObject.AddComponent<AppstoreHandler>();

        displayer = gameObject.AddComponent<GPCDisplayer>();

        readySent = LoadPlacementsFromCache();
        GPCLogs.Log("Using " + (GPCTools.IsAndroid() ? "Android" : "iOs") + " ID for this session", GPCLogs.LogLevel.FEW_EVENTS);
        // The app ID is set after the cache read, so the cached placements are parsed before the
        // downloader knows which app it serves.
        downloader.SetAppID(GPCTools.IsAndroid() ? androidAppID : appleAppID);

        if (readySent && gpcdelegate != null)
        {
            gpcdelegate.SdkReady();
        }
    }

    public interface GPCDelegate
    {
        void SdkReady();

        void PlacementReady(GPCPlacement placement);

        void WillShowAd(GPCPlacement placement);

        void DidShowAd(GPCPlacement placement);

        void DidClickOnAd(GPCPlacement placement);

        void DidCloseAd(GPCPlacement placement);
    }

    #region Initialisation

    /// <summary>
    /// Returns true only when a cached config exists and every parsed placement reports a
    /// successful cache load; a parsed list with no entries also gives true. The lists are replaced
    /// even when some resources failed, so placements are usable but the SDK stays LOADING.
    /// </summary>
    internal bool LoadPlacementsFromCache()
    {
        GPCLogs.Log("Checking cache...", GPCLogs.LogLevel.ALL_EVENTS);
        GPCDownloader.MyConfig previousServerConfig = cache.LoadPreviousConfig();
        // A config counts only if both arrays exist and at least one holds entries; for example, 0
        // natives and 2 interstitials is loaded.
        if (previousServerConfig.natives != null && previousServerConfig.interstitials != null
                                                 && (previousServerConfig.natives.Length > 0 || previousServerConfig.interstitials.Length > 0))
        {
            GPCLogs.Log("Found previous JSON, loading it", GPCLogs.LogLevel.ALL_EVENTS);
            bool fast = true;
            List<GPCPlacement> placementList = downloader.ParseConfig(previousServerConfig, true);
            for (int i = 0; i < placementList.Count; i++)
            {
                fast &= placementList[i].LoadFromCache();
            }

            SetLoadedPlacements(placementList, false);
            // Relies on the enum order, so a state already at READY is not moved back to
            // READY_CACHE.
            if (state < SDK_STATE.READY && fast)
            {
                state = SDK_STATE.READY_CACHE;
            }

            return fast;
        }

        GPCLogs.Log("No cache found", GPCLogs.LogLevel.ALL_EVENTS);

        return false;
    }

    internal void WriteConfigToCache(GPCDownloader.MyConfig loadedConfig)
    {
        cache.WriteCurrentConfig(loadedConfig);
        GPCLogs.Log("Loaded JSON put in cache", GPCLogs.LogLevel.ALL_EVENTS);

    }

    internal void SetLoadedPlacements(List<GPCPlacement> loadedPlacements, bool fromServer)
    {
        // Once the cache made the SDK usable, a server list arriving later is dropped, so the
        // lists callers took placements from are not replaced.
        if (fromServer && state == SDK_STATE.READY_CACHE)
        {
            return;
        }

        // Fresh lists are filled and then swapped in whole, so no stored list is changed while it
        // is half sorted.
        List<GPCPlacement> nativePlacements = new List<GPCPlacement>();
        List<GPCPlacement> fullPlacements = new List<GPCPlacement>();
        List<GPCPlacement> videoPlacements = new List<GPCPlacement>();

        for (int i = 0; i < loadedPlacements.Count; i++)
        {
            GPCPlacement placement = loadedPlacements[i];
            // Any type other than NATIVE or SQUARE ends up in the fullscreen list.
            if (placement.GetPlacementType() == GPCPlacement.GPCPlacementType.NATIVE)
            {
                nativePlacements.Add(placement);
            }
            else if (placement.GetPlacementType() == GPCPlacement.GPCPlacementType.SQUARE)
            {
                videoPlacements.Add(placement);
            }
            else
            {
                fullPlacements.Add(placement);
            }
        }

        this.nativePlacements = nativePlacements;
        this.fullscreenPlacements = fullPlacements;
        this.squarePlacements = videoPlacements;
    }

    internal void AddTrackingURLs(string impressionURL, string clickURL)
    {
        tracker.SetURLs(impressionURL, clickURL);
    }

    internal void HandleLoadingFailed()
    {
        // Reports SdkReady after a failed load only when the cache has put the manager in
        // READY_CACHE and no SdkReady has been sent yet.
        if (!readySent && state == SDK_STATE.READY_CACHE && gpcdelegate != null)
        {
            gpcdelegate.SdkReady();
        }
    }

    internal void HandleLoadingEnd()
    {
        // Marks the SDK fully ready whatever the cache gave; SdkReady goes out only if Init did
        // not already send it.
        state = SDK_STATE.READY;

        if (!readySent && gpcdelegate != null)
        {
            gpcdelegate.SdkReady();
        }
    }

    #endregion

    #region Click and Close

    /// <summary>
    /// The delegate hears of the click first; the click is tracked only when GoToStore returns
    /// true.
    /// </summary>
    internal void HandleClickedAd(GPCPlacement placement)
    {
        if (gpcdelegate != null)
        {
            gpcdelegate.DidClickOnAd(placement);
        }

        if (GoToStore(placement))
        {
            tracker.TrackClick(placement);
        }
    }

    public void HandleNativeClick(GPCPlacement.AppInfos appInfos)
    {
        // The placement is looked up in the native list by its infos, and GoToStore rejects a null
        // result on iOS.
        GPCPlacement placement = GPCTools.FindPlacementsByInfos(nativePlacements, appInfos);

        if (gpcdelegate != null)
        {
            gpcdelegate.DidClickOnAd(placement);
        }

        if (GoToStore(placement))
        {
            tracker.TrackClick(placement);
        }
    }

    public void HandleVideoClick(GPCPlacement.SquareInfos appInfos)
    {
        GPCPlacement placement = GPCTools.FindPlacementsByInfos(squarePlacements, appInfos);

        if (gpcdelegate != null)
        {
            gpcdelegate.DidClickOnAd(placement);
        }

        if (GoToStore(placement))
        {
            tracker.TrackClick(placement);
        }
    }

    internal void HandleClosedAd(GPCPlacement placement)
    {
        if (gpcdelegate != null)
        {
            gpcdelegate.DidCloseAd(placement);
        }
    }

    /// <summary>
    /// On Android it returns true without opening anything here. On iOS it needs a placement with
    /// app infos and opens the store by their store ID.
    /// </summary>
    internal bool GoToStore(GPCPlacement placement)
    {
        if (GPCTools.IsAndroid())
        {
            return true;
        }

        if (placement == null || placement.GetAppInfos(false) == null)
        {
            GPCLogs.LogError("Could not open store");
            return false;
        }
        GPCLogs.Log("Go To Store : " + placement.GetAppInfos(false).title + " ; ID " + placement.GetAppInfos(false).storeId, GPCLogs.LogLevel.ALL_EVENTS);

        appstoreHandler.openAppInStore(placement.GetAppInfos(false).storeId);

        return true;
    }

    #endregion

    #region Creating placements

    /// <summary>
    /// Several entries can share a name. All of them start loading resources, the first match is
    /// returned, and only that one gets the PlacementReady callback. An unknown or null name logs
    /// an error and returns null.
    /// </summary>
    public GPCPlacement CreateFullscreenPlacement(string name)
    {
        if (state == SDK_STATE.NONE) //hasn't called init
        {
            GPCLogs.LogError("You have to call GPCManager.init before anything else");
            return null;
        }

        if (state == SDK_STATE.LOADING)
        {
            GPCLogs.LogError("Please wait for delegate.SdkReady() before creating placements");
            return null;
        }

        GPCPlacement returnPlacement = null;

        bool alreadySet = false;

        for (int i = 0; i < fullscreenPlacements.Count; i++)
        {
            GPCPlacement currentPlacement = fullscreenPlacements[i];
            if (currentPlacement.GetName().Equals(name))
            {
                if (!alreadySet && gpcdelegate != null)
                {
                    alreadySet = true;
                    GPCDelegate del = gpcdelegate;
                    // The delegate is copied to a local so the lambda calls the one set at this
                    // moment.
                    currentPlacement.SetResourceReadyCallback((placement) => { del.PlacementReady(placement); });
                }
                imageDownloader.LoadResources(currentPlacement);
                if (returnPlacement == null)
                {
                    returnPlacement = currentPlacement;
                }
            }
        }

        if (returnPlacement == null)
        {
            GPCLogs.LogError("Fullscreen placement " + name + " doesn't exist");
        }

        return returnPlacement;
    }

    /// <summary>
    /// Unlike the other creators, no ready callback is set here; GetNativeInfos attaches
    /// HandleNativeReady later to entries still loading.
    /// </summary>
    public GPCPlacement CreateNativePlacement(string name)
    {
        if (state == SDK_STATE.NONE) //hasn't called init
        {
            GPCLogs.LogError("You have to call GPCManager.init before anything else");
            return null;
        }

        if (state == SDK_STATE.LOADING)
        {
            GPCLogs.LogError("Please wait for delegate.SdkReady() before creating placements");
            return null;
        }

        GPCPlacement returnPlacement = null;

        for (int i = 0; i < nativePlacements.Count; i++)
        {
            GPCPlacement currentPlacement = nativePlacements[i];
            if (currentPlacement.GetName().Equals(name))
            {
                imageDownloader.LoadResources(currentPlacement);
                if (returnPlacement == null)
                {
                    returnPlacement = currentPlacement;
                }
            }
        }

        if (returnPlacement == null)
        {
            GPCLogs.LogError("Native placement " + name + " doesn't exist");
        }

        return returnPlacement;
    }

    /// <summary>
    /// Every same-named entry gets the PlacementReady callback, so the delegate may hear once per
    /// entry.
    /// </summary>
    public GPCPlacement CreateSquareVideoPlacement(string name)
    {
        if (state == SDK_STATE.NONE) //hasn't called init
        {
            GPCLogs.LogError("You have to call GPCManager.init before anything else");
            return null;
        }

        if (state == SDK_STATE.LOADING)
        {
            GPCLogs.LogError("Please wait for delegate.SdkReady() before creating placements");
            return null;
        }

        GPCPlacement returnPlacement = null;

        for (int i = 0; i < squarePlacements.Count; i++)
        {
            GPCPlacement currentPlacement = squarePlacements[i];
            if (currentPlacement.GetName().Equals(name))
            {
                if (gpcdelegate != null)
                {
                    GPCDelegate del = gpcdelegate;
                    currentPlacement.SetResourceReadyCallback((placement) => { del.PlacementReady(placement); });
                }
                imageDownloader.LoadResources(currentPlacement);
                if (returnPlacement == null)
                {
                    returnPlacement = currentPlacement;
                }
            }
        }

        if (returnPlacement == null)
        {
            GPCLogs.LogError("Square placement " + name + " doesn't exist");
        }

        return returnPlacement;
    }

    #endregion

    #region Methods

    /// <summary>
    /// The argument only gives the name; the entry actually shown is drawn from all fullscreen
    /// entries with that name. The checks run in order: null placement, init state, then network
    /// reachability.
    /// </summary>
    public bool ShowInterstitial(GPCPlacement placement)
    {
        if (placement == null)
        {
            GPCLogs.LogError("Invalid placement");
            return false;
        }

        if (state == SDK_STATE.NONE) //hasn't called init
        {
            GPCLogs.LogError("You have to call GPCManager.init before anything else");
            return false;
        }

        if (state == SDK_STATE.LOADING)
        {
            GPCLogs.LogError("Please wait for delegate.SdkReady() before showing interstitial");
            return false;
        }

        if (Application.internetReachability == NetworkReachability.NotReachable) //no Internet
        {
            GPCLogs.LogError("Without Internet, an interstitial click would lead nowhere : cancel show");
            return false;
        }

        bool seenPlacement = false;
        bool notReadyPlacement = false;
        List<GPCPlacement> possiblePlacements = new List<GPCPlacement>();

        for (int i = 0; i < fullscreenPlacements.Count; i++)
        {
            GPCPlacement currP = fullscreenPlacements[i];
            // Example: entries A seen, B ready and C loading give possible [B]. With A and B seen
            // and C loading, none is possible, so the block below clears all three flags and draws
            // between A and B.
            if (currP.GetName().Equals(placement.GetName()))
            {
                if (currP.AlreadySeen())
                {
                    seenPlacement = true;
                }
                else if (currP.IsReady())
                {
                    possiblePlacements.Add(currP);
                }
                else
                {
                    // notReadyPlacement means an entry with this name exists but is neither seen nor
                    // ready. It only selects the error message.
                    notReadyPlacement = true;
                }
            }
        }

        if (possiblePlacements.Count <= 0)
        {
            if (!seenPlacement)
            {
                if (notReadyPlacement)
                {
                    GPCLogs.LogError("Cannot show placement " + placement.GetName() + " : no visual is ready");
                }
                else
                {
                    GPCLogs.LogError("Cannot show : unknown placement '" + placement.GetName() + "'");
                }
                return false;

            }
            //Only show seen placement
            GPCLogs.Log("Refreshing all 'seen' flags for " + placement.GetName() + " placements", GPCLogs.LogLevel.SOME_EVENTS);
            for (int i = 0; i < fullscreenPlacements.Count; i++)
            {
                GPCPlacement currP = fullscreenPlacements[i];
                if (currP.GetName().Equals(placement.GetName()))
                {
                    currP.SetSeen(false);
                    if (currP.IsReady())
                    {
                        possiblePlacements.Add(currP);
                    }
                }
            }
        }

        GPCPlacement placementToShow = ChoosePlacement(possiblePlacements);

        if (gpcdelegate != null)
        {
            gpcdelegate.WillShowAd(placementToShow);
        }

        // DidShowAd and the impression are deferred to this action, which the displayer runs once
        // the ad is actually shown.
        UnityAction action = delegate
        {
            if (gpcdelegate != null)
            {
                gpcdelegate.DidShowAd(placementToShow);
            }
            tracker.TrackImpression(placementToShow);
        };

        return displayer.ShowPlacement(placementToShow, action);
    }

    private GPCPlacement ChoosePlacement(List<GPCPlacement> possiblePlacements)
    {
        if (possiblePlacements == null || possiblePlacements.Count <= 0)
        {
            return null;
        }

        // The integer overload of Random.Range excludes its maximum, so the index runs from 0 to
        // Count-1.
        int chooseIndex = UnityEngine.Random.Range(0, possiblePlacements.Count);

        return possiblePlacements[chooseIndex];
    }

    /// <summary>
    /// The callback is called at once when enough entries are ready, otherwise later from
    /// HandleNativeReady. Each app it delivers is tracked as an impression and marked seen.
    /// </summary>
    public void GetNativeInfos(GPCPlacement placement, int appCount, HandleNativesInfos callback)
    {
        if (placement == null)
        {
            GPCLogs.LogError("Invalid native placement");
            return;
        }

        if (state == SDK_STATE.NONE) //hasn't called init
        {
            GPCLogs.LogError("You have to call GPCManager.init before anything else");
            return;
        }

        if (state == SDK_STATE.LOADING)
        {
            GPCLogs.LogError("Please wait for delegate.SdkReady() before using natives");
            return;
        }

        List<GPCPlacement> readyPlacements = new List<GPCPlacement>();
        List<GPCPlacement> notReadyPlacements = new List<GPCPlacement>();

        for (int i = 0; i < nativePlacements.Count; i++)
        {
            GPCPlacement currP = nativePlacements[i];
            if (currP.GetName().Equals(placement.GetName()))
            {
                if (currP.IsReady())
                {
                    readyPlacements.Add(currP);
                }
                else
                {
                    notReadyPlacements.Add(currP);
                }
            }
        }

        // No more apps can come than there are entries with this name, so the request waits for
        // all of them at most.
        appCount = Mathf.Min(appCount, readyPlacements.Count + notReadyPlacements.Count);

        if (readyPlacements.Count >= appCount)
        {
            List<GPCPlacement> chosenPlacements = ChooseNativePlacements(readyPlacements, appCount);
            foreach (GPCPlacement p in chosenPlacements)
            {
                tracker.TrackImpression(p);
                p.SetSeen(true);
            }
            callback(placement, GetInfoList(chosenPlacements));
        }
        else
        {
            // The ready count starts at what is already ready, so with 2 ready out of 3 asked, one
            // more ready event completes the request.
            pendingNativeAskedCount = appCount;
            pendingNativeCount = readyPlacements.Count;
            pendingNativeCallback = callback;
            pendingNativePlacement = placement;

            foreach (GPCPlacement p in notReadyPlacements)
            {
                p.SetResourceReadyCallback(HandleNativeReady);
            }
        }
    }

    /// <summary>
    /// Unseen entries are drawn first, at random and without repeats. If they fall short, seen
    /// entries fill the rest. Example: 3 ready entries, 1 unseen, appCount 2 gives the unseen one
    /// plus one random seen entry. The result is never longer than possiblePlacements.
    /// </summary>
    private List<GPCPlacement> ChooseNativePlacements(List<GPCPlacement> possiblePlacements, int appCount)
    {
        List<GPCPlacement> chosenPlacements = new List<GPCPlacement>();
        List<GPCPlacement> unseenPlacements = new List<GPCPlacement>();
        List<GPCPlacement> seenPlacements = new List<GPCPlacement>();

        for (int i = 0; i < possiblePlacements.Count; i++)
        {
            if (possiblePlacements[i].AlreadySeen())
            {
                seenPlacements.Add(possiblePlacements[i]);
            }
            else
            {
                unseenPlacements.Add(possiblePlacements[i]);
            }
        }

        int unseenToTake = Mathf.Min(unseenPlacements.Count, appCount);
        for (int i = 0; i < unseenToTake; i++)
        {
            int takeIndex = UnityEngine.Random.Range(0, unseenPlacements.Count);
            chosenPlacements.Add(unseenPlacements[takeIndex]);
            // Removing the drawn entry keeps the same one from being picked twice.
            unseenPlacements.RemoveRange(takeIndex, 1);
        }

        if (chosenPlacements.Count < appCount)
        {
            for (int i = 0; i < chosenPlacements.Count; i++)
            {
                chosenPlacements[i].SetSeen(false);
            }
            int seenToTake = Mathf.Min(seenPlacements.Count, appCount - chosenPlacements.Count);
            for (int i = 0; i < seenToTake; i++)
            {
                int takeIndex = UnityEngine.Random.Range(0, seenPlacements.Count);
                chosenPlacements.Add(seenPlacements[takeIndex]);
                seenPlacements.RemoveRange(takeIndex, 1);
            }
        }

        return chosenPlacements;
    }

    /// <summary>
    /// Fires the parked callback only when the ready count reaches the requested count exactly.
    /// Later ready events overshoot and return early, and entries of another name than the parked
    /// request's, left from an earlier request, are not counted.
    /// </summary>
    private void HandleNativeReady(GPCPlacement nativePlacement)
    {
        if (pendingNativeCallback == null || !nativePlacement.GetName().Equals(pendingNativePlacement.GetName()))
        {
            return;
        }
        pendingNativeCount++;
        if (pendingNativeCount != pendingNativeAskedCount)
        {
            return;

        }

        GPCLogs.Log("At least enough natives should be ready", GPCLogs.LogLevel.FEW_EVENTS);

        List<GPCPlacement> readyPlacements = new List<GPCPlacement>();
        for (int i = 0; i < nativePlacements.Count; i++)
        {
            GPCPlacement currP = nativePlacements[i];
            // The list is rebuilt from all same-named ready entries, so entries that became ready
            // by other paths also count.
            if (currP.GetName().Equals(pendingNativePlacement.GetName()) && currP.IsReady())
            {
                readyPlacements.Add(currP);
            }
        }

        List<GPCPlacement> chosenPlacements = ChooseNativePlacements(readyPlacements, pendingNativeAskedCount);
        foreach (GPCPlacement p in chosenPlacements)
        {
            tracker.TrackImpression(p);
            p.SetSeen(true);
        }
        pendingNativeCallback(pendingNativePlacement, GetInfoList(chosenPlacements));
        // Clearing the callback makes later ready events return early until a new request is
        // parked.
        pendingNativeCallback = null;
        pendingNativePlacement = null;
    }

    /// <summary>
    /// Picks an entry like ShowInterstitial but without the reachability check. The impression is
    /// tracked and the entry marked seen at once, since no displayer is involved, and DidShowAd is
    /// not sent.
    /// </summary>
    public GPCPlacement.SquareInfos GetSquareVideoInfos(GPCPlacement placement)
    {
        if (placement == null)
        {
            GPCLogs.LogError("Invalid native placement");
            return null;
        }

        if (state == SDK_STATE.NONE) //hasn't called init
        {
            GPCLogs.LogError("You have to call GPCManager.init before anything else");
            return null;
        }

        if (state == SDK_STATE.LOADING)
        {
            GPCLogs.LogError("Please wait for delegate.SdkReady() before using natives");
            return null;
        }

        bool seenPlacement = false;
        bool notReadyPlacement = false;
        List<GPCPlacement> possiblePlacements = new List<GPCPlacement>();

        for (int i = 0; i < squarePlacements.Count; i++)
        {
            GPCPlacement currP = squarePlacements[i];
            if (currP.GetName().Equals(placement.GetName()))
            {
                if (currP.AlreadySeen())
                {
                    seenPlacement = true;
                }
                else if (currP.IsReady())
                {
                    possiblePlacements.Add(currP);
                }
                else
                {
                    notReadyPlacement = true;
                }
            }
        }

        if (possiblePlacements.Count <= 0)
        {
            if (!seenPlacement)
            {
                if (notReadyPlacement)
                {
                    GPCLogs.LogError("Cannot show placement " + placement.GetName() + " : no visual is ready");
                }
                else
                {
                    GPCLogs.LogError("Cannot show : unknown placement '" + placement.GetName() + "'");
                }
                return null;

            }
            //Only show seen placement
            GPCLogs.Log("Refreshing all 'seen' flags for " + placement.GetName() + " placements", GPCLogs.LogLevel.SOME_EVENTS);
            for (int i = 0; i < squarePlacements.Count; i++)
            {
                GPCPlacement currP = squarePlacements[i];
                if (currP.GetName().Equals(placement.GetName()))
                {
                    currP.SetSeen(false);
                    if (currP.IsReady())
                    {
                        possiblePlacements.Add(currP);
                    }
                }
            }
        }

        GPCPlacement placementToShow = ChoosePlacement(possiblePlacements);

        if (gpcdelegate != null)
        {
            gpcdelegate.WillShowAd(placementToShow);
        }

        tracker.TrackImpression(placementToShow);
        placementToShow.SetSeen(true);

        return placementToShow.GetSquareInfos();
    }

    /// <summary>
    /// One AppInfos per placement, in the order given, so callers get infos in the drawn order.
    /// </summary>
    private List<GPCPlacement.AppInfos> GetInfoList(List<GPCPlacement> placementList)
    {
        List<GPCPlacement.AppInfos> infosList = new List<GPCPlacement.AppInfos>();
        foreach (GPCPlacement p in placementList)
        {
            infosList.Add(p.GetAppInfos(true));
        }

        return infosList;
    }

    public delegate void HandleNativesInfos(GPCPlacement askedPlacement, List<GPCPlacement.AppInfos> appInfos);

    /// <summary>
    /// READY_CACHE and READY both count, so a manager running on cached placements reports ready.
    /// </summary>
    public bool IsReady()
    {
        return state >= SDK_STATE.READY_CACHE;
    }

    #endregion

    /// <summary>
    /// The order of the members matters: IsReady and LoadPlacementsFromCache compare states with
    /// &gt;= and &lt;.
    /// </summary>
    private enum SDK_STATE
    {
        NONE,
        LOADING,
        READY_CACHE,
        READY
    }
}

/*
 * Fetches the cross-promotion config for one app and turns it into GPCPlacement objects for the
 * GPCManager on the same GameObject. SetAppID stores the id and, when it is positive, starts the
 * LoadConfig coroutine. LoadConfig POSTs the common identification form to the production or
 * preprod placements endpoint and parses the JSON reply into ConfigBody. On success,
 * ParseDownloadedConfig builds the placements, caches the raw config, hands the placements to the
 * manager and signals the end of loading. Any network, HTTP or success=false failure goes to
 * HandleLoadingFailed instead, with no retry.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Networking;

/// <summary>
/// This component downloads crosspromo datas and parse it.
/// </summary>
class GPCDownloader : MonoBehaviour
{
	static readonly string URL_BASE = "https://crosspromo.example/api/v2";
	static readonly string URL_BASE_PREPROD = "https://preprod-crosspromo.example/api/v2";

	int appID;

	/// <summary>
	/// The id is stored even when it is zero or negative, so GetAppID returns it, but no request is
	/// made. StartCoroutine takes the method name as a string here, so renaming LoadConfig would
	/// stop loading without a compile error.
	/// </summary>
	internal void SetAppID(int appID) {
		this.appID = appID;
		if (appID <= 0)
			GPCLogs.LogError("You didn't specify any appID for this platform (or used 0), gpckit won't initialize");
		else
			StartCoroutine("LoadConfig");
	}

	internal int GetAppID() {
		return appID;
	}

	IEnumerator LoadConfig() {
		string url = URL_BASE + "/campaigns/placements";
		// When the manager's prodURL is false, the preprod base is used. The endpoint path is the
		// same for both.
		if (!gameObject.GetComponent<GPCManager>().prodURL)
			url = URL_BASE_PREPROD + "/campaigns/placements";
		WWWForm postBody = GetCommonWWWBody();
		using (UnityWebRequest www = UnityWebRequest.Post(url, postBody))
		{
			// Sends the form with a fixed length instead of in chunks.
			www.chunkedTransfer = false;
			yield return www.SendWebRequest();

			if (www.isNetworkError || www.isHttpError) {
				GPCLogs.LogError("Error " + www.responseCode + " : " + www.error);
				gameObject.GetComponent<GPCManager>().HandleLoadingFailed();
			} else {
				string response = www.downloadHandler.text;
				// JsonUtility maps JSON keys to field names exactly. A missing "success" key
				// leaves it false, which takes the failure branch.
				ConfigBody config = JsonUtility.FromJson<ConfigBody>(response);
				GPCLogs.Log(response, GPCLogs.LogLevel.ALL_EVENTS);
				if (config.success)
					ParseDownloadedConfig(config.results);
				else {
					GPCLogs.LogError("Could not load kit's config");
					gameObject.GetComponent<GPCManager>().HandleLoadingFailed();
				}
			}
		}
	}

	/// <summary>
	/// Field names in these structs must match the server's JSON keys, because JsonUtility matches
	/// by name.
	/// </summary>
	[Serializable]
	public struct ConfigBody
	{
		public bool success;
		public MyConfig results;
	}

	[Serializable]
	public struct MyConfig
	{
		public string link_click;			// What to put in tracking requests to track clicks
		public string link_redirect;		// What to put in tracking requests (in clicks header) to track real cross promo actions on iOS and Android
		public string link_impression;		// What to put in tracking requests to track impressions
		public Square[] 			square_videos;
		public Native[] 			natives;
		public Interstitial[] 	interstitials;
	}

	/// <summary>
	/// Square reuses InterstitialPlacement for its placements, but ParseConfig reads only
	/// media.url_video from it.
	/// </summary>
	[Serializable]
	public struct Square {
		public string title;
		public string link;
		public string impression_link;
		public string icon;
		public string call_to_action;
		public string video_title;
		public string video_app_name;
		public int urgent;
		public string storeId;
		public string developer;
		public string version;
		public float rating;
		public int ratingCount;
		public string description;
		public InterstitialPlacement[] placements;
	}

	[Serializable]
	public struct Native {
		public string title;
		public string link;
		public string impression_link;
		public string icon;
		public string storeId;
		public string developer;
		public string version;
		public float rating;
		public int ratingCount;
		public string description;
		public NativePlacement[] placements;
	}

	/// <summary>
	/// Native placements carry no media, only an id and a type string.
	/// </summary>
	[Serializable]
	public struct NativePlacement {
		public string type;
		public int id;
	}

	[Serializable]
	public struct Interstitial {
		public string title;
		public string link;
		public string impression_link;
		public string icon;
		public string storeId;
		public string developer;
		public string version;
		public float rating;
		public int ratingCount;
		public string description;
		public InterstitialPlacement[] placements;
	}

	/// <summary>
	/// layout decides whether an interstitial placement is kept (only FULLSCREEN is). type is
	/// passed on to the GPCPlacement constructor unchanged.
	/// </summary>
	[Serializable]
	public struct InterstitialPlacement {
		public int id;
		public string type;
		public string layout;
		public InterstitialMedia media;
	}

	[Serializable]
	public struct InterstitialMedia {
		public string url_portrait;
		public string url_landscape;
		public string url_video;
	}

	/// <summary>
	/// Get base POST body to make requests to API with identification data.
	/// </summary>
	/// <returns>Base datas, to be used with specific data added afterwards.</returns>
	internal WWWForm GetCommonWWWBody() {
		// Sends five identification fields, with appID as a decimal string. GetCommonBody builds
		// the same keys as a dictionary, so keep the two in step.
		GPCLogs.Log("Preparing WWW request with infos : udid=" + GPCTools.GetUDID() + ", appId=" + appID + ", device=" + (GPCTools.IsTablet() ? "tablet" : "phone") + ", lang=" + GPCTools.GetLanguage() + ", country=" + GPCTools.GetCountry(), GPCLogs.LogLevel.ALL_EVENTS);
		WWWForm postBody = new WWWForm();
		postBody.AddField("udid", GPCTools.GetUDID());
		postBody.AddField("appId", "" + appID);
		postBody.AddField("device", GPCTools.IsTablet() ? "tablet" : "phone");
		postBody.AddField("lang", GPCTools.GetLanguage());
		postBody.AddField("country", GPCTools.GetCountry());
		return postBody;
	}

	/// <summary>
	/// Get base POST body to make requests to API with identification data.
	/// </summary>
	/// <returns>Base datas, to be used with specific data added afterwards.</returns>
	internal Dictionary<String, String> GetCommonBody() {
		// Same five keys and values as GetCommonWWWBody, but as a dictionary.
		GPCLogs.Log("Preparing common request with infos : udid=" + GPCTools.GetUDID() + ", appId=" + appID + ", device=" + (GPCTools.IsTablet() ? "tablet" : "phone") + ", lang=" + GPCTools.GetLanguage() + ", country=" + GPCTools.GetCountry(), GPCLogs.LogLevel.ALL_EVENTS);
		Dictionary<String, String> postBody = new Dictionary<String, String>();
		postBody.Add("udid", GPCTools.GetUDID());
		postBody.Add("appId", "" + appID);
		postBody.Add("device", GPCTools.IsTablet() ? "tablet" : "phone");
		postBody.Add("lang", GPCTools.GetLanguage());
		postBody.Add("country", GPCTools.GetCountry());
		return postBody;
	}
	
	/// <summary>
	/// Download, parse and send assets to their displayer
	/// </summary>
	void ParseDownloadedConfig(MyConfig config) {
		// Placements are built before anything is stored. The manager then writes the cache,
		// receives the placements and is told loading ended, in that order.
		List<GPCPlacement> newPlacements = ParseConfig(config, false);
		GPCManager manager = this.gameObject.GetComponent<GPCManager>();
		manager.WriteConfigToCache(config);
		manager.SetLoadedPlacements(newPlacements, true);
		manager.HandleLoadingEnd();
	}

	/// <summary>
	/// Registers the tracking URLs with the manager first, then builds placements in a fixed order:
	/// interstitials, then natives, then squares. It expects every array, including each entry's
	/// placements, to be non-null; a null one throws. fromCache changes only the log wording and
	/// level.
	/// </summary>
	internal List<GPCPlacement> ParseConfig(MyConfig config, bool fromCache)
	{
		GPCManager manager = this.gameObject.GetComponent<GPCManager>();
		manager.AddTrackingURLs(config.link_impression, config.link_click);
		List<GPCPlacement> newPlacements = new List<GPCPlacement>();
		int placementCount = 0;
		for (int i = 0; i < config.interstitials.Length; i++)
		{
			Interstitial interstitial = config.interstitials[i];
			for (int j = 0; j < interstitial.placements.Length; j++)
			{
				InterstitialPlacement placement = interstitial.placements[j];
				// A null or empty video URL counts as no video, so the portrait and landscape
				// images are used instead.
				bool media_is_video = placement.media.url_video != null && !placement.media.url_video.Equals("");
				GPCPlacement.GPCPlacementType placement_type = GPCPlacement.GetTypeFromString(placement.layout);
				// Placements whose layout does not map to FULLSCREEN are skipped and not counted.
				// For example, two interstitials with three placements each, one of them
				// non-fullscreen, add five.
				if (placement_type == GPCPlacement.GPCPlacementType.FULLSCREEN) {
					GPCPlacement newPlacement = new GPCPlacement(placement.id, placement_type, placement.type);
					newPlacement.setAppData(interstitial);
					if (media_is_video)
						newPlacement.SetMedia(placement.media.url_video);
					else
						newPlacement.SetMedia(placement.media.url_portrait, placement.media.url_landscape);
					newPlacements.Add (newPlacement);
					placementCount ++;
				}
			}
		}
			
		if (fromCache)
			GPCLogs.Log("Loaded " + placementCount + " interstitial placements from cache", GPCLogs.LogLevel.ALL_EVENTS);
		else
			GPCLogs.Log("Found " + placementCount + " interstitial placements", GPCLogs.LogLevel.SOME_EVENTS);
		// The counter is reset so each log line reports only its own category.
		placementCount = 0;

		for (int i = 0; i < config.natives.Length; i++)
		{
			Native nat = config.natives[i];
			for (int j = 0; j < nat.placements.Length; j++)
			{
				NativePlacement placement = nat.placements[j];
				// Every native placement becomes a NATIVE type, whatever its type string, and gets
				// app data but no media.
				GPCPlacement newPlacement = new GPCPlacement(placement.id, GPCPlacement.GPCPlacementType.NATIVE, placement.type);
				newPlacement.setAppData(nat);
				newPlacements.Add (newPlacement);
				placementCount ++;
			}
		}

		if (fromCache)
			GPCLogs.Log("Loaded " + placementCount + " native placements from cache", GPCLogs.LogLevel.SOME_EVENTS);
		else
			GPCLogs.Log("Found " + placementCount + " native placements", GPCLogs.LogLevel.FEW_EVENTS);
		placementCount = 0;
		for (int i = 0; i < config.square_videos.Length; i++)
		{
			Square square = config.square_videos[i];
			for (int j = 0; j < square.placements.Length; j++)
			{
				InterstitialPlacement placement = square.placements[j];
				GPCPlacement newPlacement = new GPCPlacement(placement.id, GPCPlacement.GPCPlacementType.SQUARE, placement.type);
				newPlacement.setAppData(square);
				// Squares always take the video URL, even when it is empty.
				newPlacement.SetMedia(placement.media.url_video);
				newPlacements.Add (newPlacement);
				placementCount ++;
			}
		}

		if (fromCache)
			GPCLogs.Log("Loaded " + placementCount + " square placements from cache", GPCLogs.LogLevel.ALL_EVENTS);
		else
			GPCLogs.Log("Found " + placementCount + " square placements", GPCLogs.LogLevel.SOME_EVENTS);
		// Interstitials come first in the returned list, then natives, then squares.
		return newPlacements;
	}
}

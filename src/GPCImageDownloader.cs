/*
 * Downloads the icon and media of placements and reports each asset's file name back through
 * callbacks. LoadResources queues an icon plus either a video or the portrait and landscape
 * images. Load merges requests for a URL that is already in currentLoadings by adding the caller's
 * callback to that entry. DownloadAsset first checks for an existing file, then downloads the
 * asset. It writes icons and videos to disk, or hands image textures to GPCDisplayer's cache, then
 * calls all callbacks. Failed downloads retry with a growing delay.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.Networking;
using GPC;

/// <summary>
/// Downloads assets needed by the kit and send the resulting images / video paths to their caller.
/// </summary>
class GPCImageDownloader : MonoBehaviour
{
	/// <summary>
	/// Entries stay here until they succeed, so later requests for a URL that keeps failing are
	/// merged onto that retrying entry.
	/// </summary>
	List<LoadingInfos> currentLoadings = new List<LoadingInfos>();

	private class LoadingInfos {
		public string url;
		public List<DownloadDelegate> callbacks;
		public bool video;
		public bool icon;
		public int attempts;

		public LoadingInfos(string url, bool video, bool icon, DownloadDelegate callback) {
			this.url = url;
			this.video = video;
			this.icon = icon;
			attempts = 0;
			callbacks = new List<DownloadDelegate>();
			AddCallback(callback);
		}

		public void AddCallback(DownloadDelegate callback) {
			callbacks.Add(callback);
		}
	}

	internal void LoadResources(GPCPlacement placement) {
		Load(new LoadingInfos(placement.GetIconURL(), false, true, placement.SetIcon));
		if (placement.HasVideo())
			Load (new LoadingInfos(placement.GetVideoURL(), true, false, placement.SetVideo));
		else {
			if (placement.HasPortraitImage())
				Load (new LoadingInfos(placement.GetPortraitURL(), false, false, placement.SetPortrait));
			if (placement.HasLandscapeImage())
				Load (new LoadingInfos(placement.GetLandscapeURL(), false, false, placement.SetLandscape));
		}
	}

	/// <summary>
	/// A freshly built LoadingInfos holds exactly one callback, so callbacks[0] is the caller's
	/// callback. URLs must match as exact strings to be merged.
	/// </summary>
	void Load(LoadingInfos infos) {
		foreach (LoadingInfos loading in currentLoadings) {
			if (loading.url.Equals(infos.url)) {
				loading.AddCallback(infos.callbacks[0]);
				return;
			}
		}
		currentLoadings.Add(infos);
		StartCoroutine(DownloadAsset(infos));
	}

	/// <summary>
	/// Reuses the same entry, keeping its attempt count and callbacks. The entry stays in
	/// currentLoadings during retries.
	/// </summary>
	void Reload (LoadingInfos infos) {
		StartCoroutine(DownloadAsset(infos));
	}

	IEnumerator DownloadAsset(LoadingInfos assetInfos)
	{
		// Images use the last path segment of the URL, so ".../a/b.png" becomes "b.png". Icons and
		// videos are named by GPCTools.FilenameFromURL.
		string filename = assetInfos.icon || assetInfos.video ? GPCTools.FilenameFromURL(assetInfos.url) : Path.GetFileName(assetInfos.url);
		// The existing-file check runs only on the first attempt. Retries go straight to the
		// network.
		if (assetInfos.attempts == 0 && File.Exists(filename)) {
			foreach (DownloadDelegate callback in assetInfos.callbacks) {
				callback(filename);
			}
			assetInfos.callbacks.Clear();
			currentLoadings.Remove(assetInfos);
			GPCLogs.Log("Resource already in cache, no download", GPCLogs.LogLevel.ALL_EVENTS);
			yield break;
		}
		using (UnityWebRequest www = assetInfos.video ? UnityWebRequest.Get(assetInfos.url) : UnityWebRequestTexture.GetTexture(assetInfos.url))
		{
			// The handler goes with the request: its bytes are written and its texture is handed to the
			// cache inside the using block, and the texture outlives the handler.
			www.disposeDownloadHandlerOnDispose = true;
			www.chunkedTransfer = true;
			yield return www.SendWebRequest();

			if (www.error == null || www.error.Equals(String.Empty)) {
				if (assetInfos.icon || assetInfos.video) {
					// Callbacks receive the same file name whether the asset went to disk or to
					// the texture cache.
					File.WriteAllBytes(filename, www.downloadHandler.data);
				} else
					gameObject.GetComponent<GPCDisplayer>().PutInCache(filename, ((DownloadHandlerTexture)www.downloadHandler).texture);
				foreach (DownloadDelegate callback in assetInfos.callbacks) {
					callback(filename);
				}
				currentLoadings.Remove(assetInfos);
			} else {
				// The wait grows by two seconds per failure (2, 4, 6 seconds and so on), and
				// attempts have no upper limit.
				assetInfos.attempts++;
				yield return new WaitForSeconds(2 * assetInfos.attempts);
				Reload(assetInfos);
			}
		}
	}

	internal WWWForm GetSaveBody(String media, String action)
	{
		WWWForm postBody = new WWWForm();
		postBody.AddField("deviceid", GPCTools.GetUDID());
		postBody.AddField("media", media);
		postBody.AddField("action", action);
		return postBody;
	}

	private delegate void DownloadDelegate(string assetPath);
}

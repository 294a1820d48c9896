using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;

class GPCTracker : MonoBehaviour
	{
		private string impressionURL;
		private string clickURL;
		private GPCDownloader downloader;
		private List<int> retryImpressionIDs;

		private void OnEnable()
		{
			retryImpressionIDs = new List<int>();
		}

		public void SetURLs(string impression, string click)
		{
			this.impressionURL = impression;
			this.clickURL = click;
			// SetURLs must run before any Track call, since the downloader is looked up only here.
			downloader = gameObject.GetComponent<GPCDownloader>();
		}

		public void TrackClick(GPCPlacement placement)
		{
			Dictionary<string, string> commonBody = downloader.GetCommonBody();
			WWWForm body = new WWWForm();
			foreach (KeyValuePair<string, string> pair in commonBody)
			{
				body.AddField(pair.Key, pair.Value);
			}
			body.AddField("placementId", placement.GetID());

			// Sending POST call
			GPCLogs.Log("Track click for placement " + placement.GetName(), GPCLogs.LogLevel.ALL_EVENTS);
			StartCoroutine(SendClickRequest(clickURL, body));

			// Sending tracker
			if (placement.GetTrackLink() != null && !placement.GetTrackLink().Equals("null") && !placement.GetTrackLink().Equals(string.Empty))
			{
				StartCoroutine(SendClickTrackRequest(placement.GetTrackLink()));
			}
		}

		private IEnumerator SendClickRequest(string url, WWWForm body)
		{
			UnityWebRequest request = UnityWebRequest.Post(url, body);
			request.chunkedTransfer = false;
			yield return request.SendWebRequest();
			if (request.isNetworkError || request.isHttpError)
			{
				GPCLogs.LogError("Error " + request.responseCode + " : " + request.error);
			}
			else
			{
				string text = request.downloadHandler.text;
				// The reply body is searched for the literal text "success":true, so a space after
				// the colon or other JSON formatting counts as a failure.
				if (text.Contains("\"success\":true"))
				{
					GPCLogs.Log("Click request worked", GPCLogs.LogLevel.ALL_EVENTS);
				}
				else
				{
					GPCLogs.LogError("Click request failed");
				}
			}
			request.Dispose();
		}

		private IEnumerator SendClickTrackRequest(string url)
		{
			// The device ID is joined with "&" to a track link that already has a query string.
			url = url + (url.Contains("?") ? "&" : "?") + "remote_click_id=" + GPCTools.GetUDID();
			// Check if user is on Android
			if (GPCTools.IsAndroid()) {
				GPCLogs.Log("Sending Android user on store", GPCLogs.LogLevel.ALL_EVENTS);
				// On Android the link opens outside the app and no GET is sent, so that tap is
				// logged as sent whether or not the link loads.
				Application.OpenURL(url);
				yield break;
			}
			
			UnityWebRequest request = UnityWebRequest.Get(url);
			request.chunkedTransfer = false;
			yield return request.SendWebRequest();
			if (request.isNetworkError || request.isHttpError)
			{
				GPCLogs.LogError("Error " + request.responseCode + " : " + request.error);
			}
			else
			{
				GPCLogs.Log("Click tracking worked", GPCLogs.LogLevel.ALL_EVENTS);
			}
			request.Dispose();
		}

		public void TrackImpression(GPCPlacement placement)
		{
			// Wrap placement into a list to send it to TrackImpressions method
			List<GPCPlacement> placements = new List<GPCPlacement>();
			placements.Add(placement);
			TrackImpressions(placements);
		}

		/// <summary>Call this to track impressions. You should pass only the placements that are shown.</summary>
		/// <param name="placements">Placements that are shown.</param>
		private void TrackImpressions(List<GPCPlacement> placements)
		{
			// A null or empty list sends nothing, so stored retry IDs wait for a later non-empty
			// report.
			if (placements == null || !(placements.Count > 0))
			{
				return;
			}
			for (int n = 0; n < placements.Count; n++)
			{
				GPCPlacement placement = placements[n];
				// An impression link that is null, the text "null" or empty is skipped; each
				// remaining link gets its own GET.
				if (placement.GetImpressionLink() != null && !placement.GetImpressionLink().Equals("null") && !placement.GetImpressionLink().Equals(string.Empty))
				{
					StartCoroutine(SendImpressionTrackRequest(placement.GetImpressionLink()));
				}
			}

			List<int> placementIDs = new List<int>();

			Dictionary<string, string> commonBody = downloader.GetCommonBody();
			WWWForm body = new WWWForm();
			foreach (KeyValuePair<string, string> pair in commonBody)
			{
				body.AddField(pair.Key, pair.Value);
			}

			// Add the placements
			for (int n = 0; n < placements.Count; n++)
			{
				body.AddField("placementIds[" + n + "]", placements[n].GetID());
				placementIDs.Add(placements[n].GetID());
    }

			for (int n = 0; n < retryImpressionIDs.Count; n++)
			{
				// Retry IDs continue the index after the new placements, e.g. 2 new and 1 retry
				// give placementIds[0], [1] and [2].
				body.AddField("placementIds[" + (placements.Count + n) + "]", retryImpressionIDs[n]);
				placementIDs.Add(retryImpressionIDs[n]);
    }
			// The retry IDs now go with this report alone; it gives them back if it fails.
			retryImpressionIDs = new List<int>();

			// Sending POST call
			GPCLogs.Log("Track impression of " + placements.Count + " placements", GPCLogs.LogLevel.ALL_EVENTS);
			StartCoroutine(SendImpressionRequest(impressionURL, body, placementIDs));
		}

		private IEnumerator SendImpressionRequest(string url, WWWForm body, List<int> placementIDs)
		{
			UnityWebRequest request = UnityWebRequest.Post(url, body);
			request.chunkedTransfer = false;
			yield return request.SendWebRequest();
			if (request.isNetworkError || request.isHttpError)
			{
				GPCLogs.LogError(request.error);
				// A failed send adds every ID in this report, which already held the earlier retry
				// IDs, to the retry list, so failed IDs carry forward until a report succeeds.
				retryImpressionIDs.AddRange(placementIDs);
			}
			else
			{
				string text = request.downloadHandler.text;
				if (text.Contains("\"success\":true"))
				{
					GPCLogs.Log("Impression tracking worked", GPCLogs.LogLevel.ALL_EVENTS);
				}
				else
				{
					// Only a 2xx reply whose body contains "success":true counts; an error status
					// or any other body gives the IDs back for the next report.
					GPCLogs.LogError("Impression tracking failed");
					retryImpressionIDs.AddRange(placementIDs);
				}
			}
			request.Dispose();
		}

		private IEnumerator SendImpressionTrackRequest(string url)
		{
			UnityWebRequest request = UnityWebRequest.Get(url);
			request.chunkedTransfer = false;
			yield return request.SendWebRequest();
			if (request.isNetworkError || request.isHttpError)
			{
				GPCLogs.LogError("Error " + request.responseCode + " : " + request.error);
			}
			else
			{
				GPCLogs.Log("Click tracking worked", GPCLogs.LogLevel.ALL_EVENTS);
			}
			request.Dispose();
		}
	}

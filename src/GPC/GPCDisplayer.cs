/*
 * Shows ad placements on a screen-space canvas that it builds when enabled, scaled against a
 * 768x1024 reference resolution. ShowPlacement dispatches on placement type: a fullscreen
 * placement becomes either an image panel, whose texture must already be stored under its filename
 * through PutInCache, or a video panel that a coroutine prepares and plays; embed and app page
 * placements are only marked seen. Each image or video is fitted inside RealCanvasWidth by
 * RealCanvasHeight, keeping its aspect ratio, and centred. currentPanel and currentPlacement track
 * what is on screen so HandleRotation can resize or rebuild it, and clicks and video ends are
 * passed to the GPCManager on the same GameObject.
 */
using UnityEngine;
using System.Collections.Generic;
using UnityEngine.UI;
using UnityEngine.Video;
using UnityEngine.Events;

namespace GPC
{
    class GPCDisplayer : MonoBehaviour
    {
        private GameObject fullscreenPanelPrefab;
        private GameObject fullscreenVideoPrefab;
        private GameObject GPCCanvas;

        /// <summary>
        /// The panel on screen and its placement, both set when a panel is shown and read by
        /// HandleRotation; WaitForVideoEnd clears both when a video finishes.
        /// </summary>
        private GameObject currentPanel;
        private GPCPlacement currentPlacement;

        /// <summary>
        /// Portrait reference resolution for the CanvasScaler; the two values are swapped for
        /// landscape.
        /// </summary>
        const float CanvasResolutionW = 768;
        const float CanvasResolutionH = 1024;

        /// <summary>
        /// Filled in PrepareCanvas from the new canvas RectTransform, with width and height swapped
        /// in landscape.
        /// </summary>
        Vector2 screenSize;

        /// <summary>
        /// Area, in canvas units, that images and videos are scaled to fit; recomputed by
        /// CheckWidthHeight on enable and on each rotation.
        /// </summary>
        float RealCanvasWidth;
        float RealCanvasHeight;

        /// <summary>
        /// Textures keyed by filename; the first texture stored under a name is kept and later ones
        /// for the same name are ignored.
        /// </summary>
        Dictionary<string, Texture2D> buffer;

        /// <summary>
        /// True while a video plays without any click; a click clears it so WaitForVideoEnd does
        /// not report the ad closed a second time.
        /// </summary>
        private bool videoUntracked;

        private float canvasScalerRatio = 1.0f;

        public void OnEnable()
        {
            // The buffer is recreated here, so textures cached before a disable and re-enable are
            // dropped.
            buffer = new Dictionary<string, Texture2D>();

            PrepareCanvas();

            // Geometric mean of the two axis ratios. Example: screenSize 1536x2048 gives ratioW
            // 0.5 and ratioH 0.5, so the ratio is sqrt(0.25) = 0.5.
            float ratioW = CanvasResolutionW / screenSize.x;
            float ratioH = CanvasResolutionH / screenSize.y;

            canvasScalerRatio = Mathf.Sqrt(ratioW * ratioH);

            GPCLogs.Log("CanvasScaler ratio is " + canvasScalerRatio, GPCLogs.LogLevel.ALL_EVENTS);

            // PrepareCanvas has already set the scaler's reference resolution, so only the real
            // canvas size is computed here.
            CheckWidthHeight(false);

            fullscreenPanelPrefab = Resources.Load("Prefabs/PanelFullscreen") as GameObject;
            fullscreenVideoPrefab = Resources.Load("Prefabs/PanelFullscreenVideo") as GameObject;

            GPCLogs.Log("GPCdisplayer is ready " + (fullscreenPanelPrefab != null), GPCLogs.LogLevel.ALL_EVENTS);
        }

        /// <summary>
        /// Null textures and names already present are skipped, so a name must be cached before the
        /// interstitial that uses it is shown.
        /// </summary>
        internal void PutInCache(string filename, Texture2D toCache)
        {
            if (toCache != null && !buffer.ContainsKey(filename))
            {
                buffer.Add(filename, toCache);
            }
        }

        void CheckWidthHeight(bool shouldRefreshCanvasResolution)
        {
            // Example: with ratio 0.5 and screenSize 1536x2048 in portrait the real canvas is
            // 768x1024; in landscape the axes swap to 1024x768.
            if (GPCTools.IsLandscape())
            {
                RealCanvasWidth = canvasScalerRatio * screenSize.y;
                RealCanvasHeight = canvasScalerRatio * screenSize.x;
            }
            else
            {
                RealCanvasWidth = canvasScalerRatio * screenSize.x;
                RealCanvasHeight = canvasScalerRatio * screenSize.y;
            }

            GPCLogs.Log("Real canvas size (landscape " + GPCTools.IsLandscape() + ") is " + RealCanvasWidth + "x" + RealCanvasHeight, GPCLogs.LogLevel.ALL_EVENTS);

            // Swapping the reference resolution keeps the long side of the reference aligned with
            // the long side of the screen after a rotation.
            if (shouldRefreshCanvasResolution)
            {
                if (GPCTools.IsLandscape())
                {
                    GPCCanvas.GetComponent<CanvasScaler>().referenceResolution = new Vector2(CanvasResolutionH, CanvasResolutionW);
                }
                else
                {
                    GPCCanvas.GetComponent<CanvasScaler>().referenceResolution = new Vector2(CanvasResolutionW, CanvasResolutionH);
                }
            }
        }

        private void PrepareCanvas()
        {
            GPCCanvas = new GameObject();
            GPCCanvas.name = "GPCCanvas";
            GPCCanvas.layer = LayerMask.NameToLayer("UI");
            // The canvas survives scene loads, so it is created once per enable and shared by
            // every panel shown afterwards.
            DontDestroyOnLoad(GPCCanvas);

            GPCCanvas.AddComponent<RectTransform>();

            RectTransform canvasRect = GPCCanvas.GetComponent<RectTransform>();
            canvasRect.position = new Vector3(0, 0);
            GPCCanvas.AddComponent<Canvas>();
            Canvas myCanvas = GPCCanvas.GetComponent<Canvas>();

            myCanvas.renderMode = RenderMode.ScreenSpaceCamera;
            // A sorting order of 1 draws ad panels above canvases left at the default order of 0.
            myCanvas.sortingOrder = 1;

            if (!GPCTools.IsLandscape())
            {
                screenSize = new Vector2(canvasRect.rect.width, canvasRect.rect.height);
            }
            else
            {
                screenSize = new Vector2(canvasRect.rect.height, canvasRect.rect.width);
            }

            GPCCanvas.AddComponent<CanvasScaler>();

            CanvasScaler canvasScaler = GPCCanvas.GetComponent<CanvasScaler>();
            // Scales with screen size, blending width and height matching equally through the 0.5
            // weight.
            canvasScaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            canvasScaler.referenceResolution = new Vector2(CanvasResolutionW, CanvasResolutionH);
            canvasScaler.screenMatchMode = CanvasScaler.ScreenMatchMode.MatchWidthOrHeight;
            canvasScaler.matchWidthOrHeight = 0.5f;

            GPCCanvas.AddComponent<GraphicRaycaster>();
            // HandleRotation is handed to GPCOrientation.Init; it is the only reference to
            // HandleRotation in this class.
            GPCOrientation gpcOrientation = GPCCanvas.AddComponent<GPCOrientation>();
            gpcOrientation.Init(HandleRotation);
        }

        private void HandleRotation()
        {
            // Recomputes the fit area and swaps the reference resolution before any panel is
            // resized against it.
            CheckWidthHeight(true);

            if (currentPanel != null && currentPlacement != null)
            {
                // A video panel is resized in place so playback continues; an image panel is
                // destroyed and rebuilt for the new orientation.
                if (currentPlacement.GetVideoPath() != null)
                {
                    RectTransform videoWindow = currentPanel.transform.GetChild(0).GetComponent<RectTransform>();
                    VideoPlayer currentVideo = currentPanel.GetComponentInChildren<VideoPlayer>();

                    Vector2 textureSize = new Vector2(currentVideo.texture.width, currentVideo.texture.height);

                    // Example: canvas 768x1024 and a 1920x1080 video give ratioW 0.4 and ratioH
                    // about 0.95, so ratio 0.4 sizes the window to 768x432.
                    var ratioW = RealCanvasWidth / textureSize.x;
                    var ratioH = RealCanvasHeight / textureSize.y;
                    var ratio = Mathf.Min(ratioW, ratioH);

                    videoWindow.anchorMin = new Vector2(0.5f, 0.5f);
                    videoWindow.anchorMax = new Vector2(0.5f, 0.5f);

                    videoWindow.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, textureSize.x * ratio);
                    videoWindow.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, textureSize.y * ratio);
                }
                else
                {
                    Destroy(currentPanel);
                    // Rebuilding calls ShowPlacement with a null callback, so the show callback
                    // does not fire again, though the placement is marked seen again and may
                    // switch to its landscape or portrait image.
                    ShowPlacement(currentPlacement, null);
                }
            }
        }

        public bool ShowPlacement(GPCPlacement placement, UnityAction didShowCallback)
        {
            // A null placement is the only case reported as not shown; every other path returns
            // true.
            if (placement == null)
                return false;

            switch (placement.GetPlacementType())
            {
                case GPCPlacement.GPCPlacementType.FULLSCREEN:
                    return ShowFullscreenPlacement(placement, didShowCallback);

                case GPCPlacement.GPCPlacementType.EMBED:
                    return ShowEmbedPlacement(placement, didShowCallback);

                case GPCPlacement.GPCPlacementType.APP_PAGE:
                    return ShowAppPagePlacement(placement, didShowCallback);
            }

            // Any type not listed in the switch is shown as fullscreen.
            return ShowFullscreenPlacement(placement, didShowCallback);
        }

        private bool ShowFullscreenPlacement(GPCPlacement placement, UnityAction didShowCallback)
        {
            bool shouldReturnSuccess;

            // A placement without a video path is shown as a still image; any non-null path, even
            // an empty one, takes the video route.
            if (placement.GetVideoPath() == null)
            {
                shouldReturnSuccess = ShowFullscreenInterstitial(placement, didShowCallback);
            }
            else
            {
                shouldReturnSuccess = ShowFullscreenVideo(placement, didShowCallback);
            }

            return shouldReturnSuccess;
        }

        /// <summary>
        /// Carries the target image, placement and show callback from DisplayFullscreenInterstitial
        /// into TextureLoadingEnded.
        /// </summary>
        private class TextureLoadingData
        {
            public RawImage destination;
            public byte[] texture;
            public GPCPlacement placement;
            public UnityAction didShowCallback;
        }

        private bool ShowFullscreenInterstitial(GPCPlacement placement, UnityAction didShowCallback)
        {
            GPCLogs.Log("Show fullscreen interstitial " + placement.GetName() + ", ID " + placement.GetID(), GPCLogs.LogLevel.FEW_EVENTS);

            DisplayFullscreenInterstitial(placement, didShowCallback);

            return true;
        }

        private void DisplayFullscreenInterstitial(GPCPlacement placement, UnityAction didShowCallback)
        {
            GameObject panel = Instantiate(fullscreenPanelPrefab);
            // The prefab's first child must carry the RawImage that receives the texture.
            RawImage img = panel.transform.GetChild(0).GetComponent<RawImage>();

            bool isLandscape = GPCTools.IsLandscape();

            // Passing false keeps the prefab's local layout instead of preserving its world
            // position under the canvas.
            panel.transform.SetParent(GPCCanvas.transform, false);
            panel.GetComponent<RectTransform>().localPosition = new Vector3(0, 0, 0);

            GPCPanelClicks gpcPanelClicks = panel.GetComponent<GPCPanelClicks>();
            // Clicking the ad reports a click and clicking the close button or overlay reports a
            // close, both to GPCManager.
            gpcPanelClicks.SetOnAdClickListener(GetAdClickDelegate(placement));
            gpcPanelClicks.SetOnVoidClickListener(GetVoidClickDelegate(placement));

            // Recorded before the texture is applied so HandleRotation can rebuild this panel.
            currentPanel = panel;
            currentPlacement = placement;

            TextureLoadingData data = new TextureLoadingData();
            data.destination = img;
            data.placement = placement;
            data.didShowCallback = didShowCallback;

            // The landscape image is used only when the device is in landscape and the placement
            // has one; otherwise the portrait image is used.
            string filename = isLandscape && data.placement.HasLandscapeImage() ? data.placement.GetLandscape() : data.placement.GetPortrait();
            TextureLoadingEnded(data, filename);
        }

        private void TextureLoadingEnded(TextureLoadingData data, string filename)
        {
            // With no destination nothing happens: the placement is not marked seen and the
            // callback does not run.
            if (data.destination != null)
            {
                if (data.destination.texture == null)
                {
                    data.destination.texture = new Texture2D(1, 1);
                }

                // Indexing throws KeyNotFoundException when PutInCache has not stored this
                // filename.
                data.destination.texture = buffer[filename];
                data.destination.color = Color.white;

                // Fits the whole image inside the canvas. Example: canvas 768x1024 and a 1080x1920
                // image give ratioW about 0.71 and ratioH about 0.53, so the image becomes
                // 576x1024; a 384x512 image is scaled up by 2 to 768x1024.
                var ratioW = RealCanvasWidth / data.destination.texture.width;
                var ratioH = RealCanvasHeight / data.destination.texture.height;
                var ratio = Mathf.Min(ratioW, ratioH);

                RectTransform rect = data.destination.GetComponent<RectTransform>();
                // Centre anchors make the size set below absolute and keep the image centred in
                // the panel.
                rect.anchorMin = new Vector2(0.5f, 0.5f);
                rect.anchorMax = new Vector2(0.5f, 0.5f);

                rect.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, data.destination.texture.width * ratio);
                rect.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, data.destination.texture.height * ratio);

                // The placement is marked seen before the show callback runs.
                data.placement.SetSeen(true);

                if (data.didShowCallback != null)
                {
                    data.didShowCallback();
                }
            }
        }

        private bool ShowFullscreenVideo(GPCPlacement placement, UnityAction didShowCallback)
        {
            GPCLogs.Log("Show fullscreen video " + placement.GetName() + ", ID " + placement.GetID(), GPCLogs.LogLevel.FEW_EVENTS);

            // Returns true before the video is even prepared; a later failure is reported through
            // HandleClosedAd instead of the return value.
            StartCoroutine(PlayFullscreenVideo(placement, didShowCallback));

            return true;
        }

        private System.Collections.IEnumerator PlayFullscreenVideo(GPCPlacement placement, UnityAction didShowCallback)
        {
            // Loads the prefab again if it was not found when the displayer was enabled.
            if (fullscreenVideoPrefab == null)
            {
                fullscreenVideoPrefab = Resources.Load("Prefabs/PanelFullscreenVideo") as GameObject;
            }

            GameObject panel = Instantiate(fullscreenVideoPrefab);
            panel.transform.SetParent(GPCCanvas.transform, false);

            // The prefab's first child must carry both the RawImage and the VideoPlayer.
            RectTransform videoWindow = panel.transform.GetChild(0).GetComponent<RectTransform>();

            RawImage img = videoWindow.gameObject.GetComponent<RawImage>();
            VideoPlayer currentVideo = videoWindow.gameObject.GetComponent<VideoPlayer>();
            // The AudioSource goes on the panel, so Destroy(panel) removes it with the video.
            AudioSource audioSource = panel.AddComponent<AudioSource>();
            // Routes the first audio track to the AudioSource, which is started with the video
            // below.
            currentVideo.EnableAudioTrack(0, true);
            currentVideo.SetTargetAudioSource(0, audioSource);
            currentVideo.url = placement.GetVideoPath();
            // A video that fails to load or prepare takes its panel away, which ends the wait below.
            currentVideo.errorReceived += (source, message) => Destroy(panel);

            currentVideo.Prepare();

            // Polls once per frame until preparation finishes; Unity's null check also becomes
            // true once the player has been destroyed.
            while (currentVideo != null && !currentVideo.isPrepared)
            {
                yield return null;
            }

            // The player is gone only if the panel was destroyed while preparing, or the video
            // failed. The ad is then reported closed and nothing is shown.
            if (currentVideo == null)
            {
                GPCManager gpcmanager = gameObject.GetComponent<GPCManager>();
                gpcmanager.HandleClosedAd(placement);
                yield break;
            }

            // The video texture only has its real size once preparation has finished.
            Vector2 textureSize = new Vector2(currentVideo.texture.width, currentVideo.texture.height);

            // Same fit rule as still images: the smaller axis ratio keeps the whole frame visible.
            var ratioW = RealCanvasWidth / textureSize.x;
            var ratioH = RealCanvasHeight / textureSize.y;
            var ratio = Mathf.Min(ratioW, ratioH);

            videoWindow.anchorMin = new Vector2(0.5f, 0.5f);
            videoWindow.anchorMax = new Vector2(0.5f, 0.5f);

            videoWindow.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, textureSize.x * ratio);
            videoWindow.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, textureSize.y * ratio);

            panel.GetComponent<RectTransform>().localPosition = new Vector3(0, 0, 0);

            GPCPanelClicks gpcPanelClicks = panel.GetComponent<GPCPanelClicks>();
            // The video click handlers also clear videoUntracked before reporting to GPCManager.
            gpcPanelClicks.SetOnAdClickListener(GetVideoClickDelegate(placement));
            gpcPanelClicks.SetOnVoidClickListener(GetVideoVoidClickDelegate(placement));

            // The RawImage shows the player's output texture, so the frame drawn is whatever the
            // player renders.
            img.texture = currentVideo.texture;
            img.color = Color.white;

            // Set only once the video is ready, so a rotation during preparation does not touch
            // this panel.
            currentPanel = panel;
            currentPlacement = placement;

            currentVideo.Play();
            audioSource.Play();

            // The end watcher starts with playback; the placement is marked seen and the callback
            // runs only after this point.
            StartCoroutine(WaitForVideoEnd(placement, currentVideo, panel));

            placement.SetSeen(true);

            if (didShowCallback != null)
            {
                didShowCallback();
            }
        }

        private bool ShowAppPagePlacement(GPCPlacement placement, UnityAction didShowCallback)
        {
            // Only logs and marks the placement seen; the landscape branch is empty and the
            // callback is never invoked.
            GPCLogs.Log("Show app_page " + placement.GetName(), GPCLogs.LogLevel.FEW_EVENTS);

            if (GPCTools.IsLandscape())
            {
            }

            placement.SetSeen(true);

            return true;
        }


        private bool ShowEmbedPlacement(GPCPlacement placement, UnityAction didShowCallback)
        {
            // Same as the app page path: the placement is marked seen and true is returned without
            // building a panel or calling the callback.
            GPCLogs.Log("Show embed " + placement.GetName(), GPCLogs.LogLevel.FEW_EVENTS);

            if (GPCTools.IsLandscape())
            {
            }

            placement.SetSeen(true);

            return true;
        }


        /// <summary>
        /// The returned delegate captures the placement, so the click reports the placement that
        /// built the panel even after another one is shown.
        /// </summary>
        private GPCPanelClicks.AdClickBehaviour GetAdClickDelegate(GPCPlacement placement)
        {
            GPCPanelClicks.AdClickBehaviour myDelegate = delegate ()
            {
                GPCLogs.Log("Click on Ad", GPCLogs.LogLevel.SOME_EVENTS);

                GPCManager gpcmanager = gameObject.GetComponent<GPCManager>();
                gpcmanager.HandleClickedAd(placement);
            };

            return myDelegate;
        }

        private GPCPanelClicks.VoidClickBehaviour GetVoidClickDelegate(GPCPlacement placement)
        {
            GPCPanelClicks.VoidClickBehaviour myDelegate = delegate ()
            {
                GPCLogs.Log("Click on Close/Overlay", GPCLogs.LogLevel.SOME_EVENTS);

                GPCManager gpcmanager = gameObject.GetComponent<GPCManager>();
                gpcmanager.HandleClosedAd(placement);
            };

            return myDelegate;
        }


        /// <summary>
        /// Unlike the image handlers, both video handlers clear videoUntracked so the end of
        /// playback does not report a second close.
        /// </summary>
        private GPCPanelClicks.AdClickBehaviour GetVideoClickDelegate(GPCPlacement placement)
        {
            GPCPanelClicks.AdClickBehaviour myDelegate = delegate ()
            {
                GPCLogs.Log("Click on Ad", GPCLogs.LogLevel.SOME_EVENTS);

                videoUntracked = false;
                GPCManager gpcmanager = gameObject.GetComponent<GPCManager>();
                gpcmanager.HandleClickedAd(placement);
            };

            return myDelegate;
        }

        private GPCPanelClicks.VoidClickBehaviour GetVideoVoidClickDelegate(GPCPlacement placement)
        {
            GPCPanelClicks.VoidClickBehaviour myDelegate = delegate ()
            {
                GPCLogs.Log("Click on Close/Overlay", GPCLogs.LogLevel.SOME_EVENTS);

                videoUntracked = false;
                GPCManager gpcmanager = gameObject.GetComponent<GPCManager>();
                gpcmanager.HandleClosedAd(placement);
            };

            return myDelegate;
        }

        private System.Collections.IEnumerator WaitForVideoEnd(GPCPlacement placement, VideoPlayer currentVideo, GameObject panel)
        {
            // Reset for each video; a click on the panel sets it back to false.
            videoUntracked = true;
            // Ends when the current frame reaches the last index, frameCount - 1, or the player is
            // destroyed. A frameCount of 0 means the length is not known yet, so it keeps waiting.
            while (currentVideo != null && (currentVideo.frameCount == 0 || !currentVideo.frameCount.Equals((ulong)currentVideo.frame + 1)))
            {
                yield return null;
            }

            // Cleared before the panel is destroyed so HandleRotation no longer tries to resize
            // it.
            currentPanel = null;
            currentPlacement = null;

            // If nobody clicked, the end of the video counts as closing the ad; after a click the
            // click handler has already reported.
            if (videoUntracked)
            {
                GPCManager gpcmanager = gameObject.GetComponent<GPCManager>();
                // The manager is null-checked here, unlike in the click handlers.
                if (gpcmanager != null)
                {
                    gpcmanager.HandleClosedAd(placement);
                }
            }

            GPCLogs.Log("Video ended", GPCLogs.LogLevel.ALL_EVENTS);

            // The panel, with its VideoPlayer and AudioSource, is removed once playback ends or
            // the player is gone.
            Destroy(panel);
        }
    }
}

// Stand-in for the game engine's canvas, UI, audio and video components (no engine can be had
// here): they hold the values the kit sets; nothing is drawn or decoded.
using System.IO;

namespace UnityEngine
{
    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }

    public sealed class Canvas : Component
    {
        public RenderMode renderMode;
        public int sortingOrder;

        // A root canvas's rect is the screen size as soon as the canvas is added.
        private void Awake()
        {
            FollowScreen();
        }

        internal void FollowScreen()
        {
            RectTransform rect = GetComponent<RectTransform>();
            if (rect != null && (object)gameObject.parent == null)
            {
                rect.sizeDelta = new Vector2(Screen.width, Screen.height);
            }
        }
    }

    public sealed class AudioSource : Component
    {
        public void Play()
        {
        }
    }
}

namespace UnityEngine.UI
{
    public sealed class CanvasScaler : Component
    {
        public enum ScaleMode { ConstantPixelSize, ScaleWithScreenSize, ConstantPhysicalSize }

        public enum ScreenMatchMode { MatchWidthOrHeight, Expand, Shrink }

        public ScaleMode uiScaleMode;
        public Vector2 referenceResolution;
        public ScreenMatchMode screenMatchMode;
        public float matchWidthOrHeight;
    }

    public sealed class GraphicRaycaster : Component
    {
    }

    public sealed class RawImage : Component
    {
        public Texture texture;
        public Color color;
    }
}

namespace UnityEngine.Video
{
    /// <summary>
    /// Prepared a frame after Prepare when the file at url exists, else errorReceived then; a blank
    /// texture of a fixed size and a clip of a fixed length whose frame advances once a frame while
    /// it plays and stops at the last index, frameCount - 1, as the engine's does.
    /// </summary>
    public sealed class VideoPlayer : Component
    {
        public delegate void ErrorEventHandler(VideoPlayer source, string message);

        internal const int Width = 640, Height = 360, Frames = 30;

        private bool preparing;
        private bool playing;

        public string url;
        public bool isPrepared { get; private set; }
        public Texture texture { get; private set; }
        public long frame { get; private set; }
        public ulong frameCount { get; private set; }
        public event ErrorEventHandler errorReceived;

        public void Prepare()
        {
            preparing = true;
        }

        public void Play()
        {
            playing = true;
        }

        public void EnableAudioTrack(ushort trackIndex, bool enabled)
        {
        }

        public void SetTargetAudioSource(ushort trackIndex, AudioSource source)
        {
        }

        internal void Tick()
        {
            if (playing && isPrepared && frame < (long)frameCount - 1)
            {
                frame++;
            }
            if (preparing && File.Exists(url))
            {
                preparing = false;
                isPrepared = true;
                texture = new Texture2D(Width, Height);
                frameCount = Frames;
            }
            else if (preparing)
            {
                preparing = false;
                if (errorReceived != null)
                {
                    errorReceived(this, "Cannot read file " + url);
                }
            }
        }
    }
}

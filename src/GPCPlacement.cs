/*
 * Holds one advertised app placement: its store and rating metadata, the remote URLs of its icon,
 * portrait and landscape images and video, the local files they were saved to, and whether it has
 * been seen. A placement is built with an ID, type and name, then filled by one of the setAppData
 * overloads and by SetMedia. After that, either LoadFromCache finds every file on disk, or
 * SetIcon, SetPortrait, SetLandscape and SetVideo record downloaded paths one by one. Each of
 * those setters recomputes readiness, and the first time all expected files are present the
 * registered callbacks run once. The Match overloads let GPCTools find a placement again from the
 * info objects it hands out.
 */
using UnityEngine;
using System;
using System.IO;

public class GPCPlacement
{
    private int ID;
    private GPCPlacementType type;
    private string name;

    /// <summary>
    /// Starts false in the constructor and changes only through SetSeen.
    /// </summary>
    private bool seen;

    private AppInfos appInfos;
    /// <summary>
    /// Created only by the Square overload of setAppData, so it stays null for other placements.
    /// </summary>
    private SquareInfos squareInfos;

    // URLs of each media
    private string portraitURL;
    private string landscapeURL;
    private string videoURL;
    private string iconURL;

    // Local paths of each media
    private string iconPath;
    private string portraitPath;
    private string landscapePath;
    private string videoPath;

    /// <summary>
    /// True once the icon path is stored and every medium whose URL is set has a local path;
    /// changed by CheckReady or directly by LoadFromCache.
    /// </summary>
    private bool ready;
    /// <summary>
    /// Multicast delegate of callbacks waiting for readiness; it is cleared after it fires.
    /// </summary>
    private HandleReadyPlacement readyCallback;

    // These are 'global' app informations
    public class AppInfos
    {
    	// App's title
    	public string title;
    	// Track link to access to the application on the app store
        public string link;
        // Impression link used to track impressions
        public string impression_link;
        // Icon of the app, optional
    	public Sprite icon;
        // The store App ID
    	public string storeId;
        // App's developer
    	public string developer;
        // App version
    	public string version;
        // App rating, float from 0 to 5
        public float rating;
        // The global rating count
        public int ratingCount;
        // A short description of the app
        public string description;

        internal AppInfos() {}
        /// <summary>
        /// Copies each field one by one, including the icon reference, so GetAppInfos can attach a
        /// new sprite to the copy without touching the stored instance.
        /// </summary>
        internal AppInfos(AppInfos toCopy) {
            title = toCopy.title;
            link = toCopy.link;
            impression_link = toCopy.impression_link;
            icon = toCopy.icon;
            storeId = toCopy.storeId;
            developer = toCopy.developer;
            version = toCopy.version;
            rating = toCopy.rating;
            ratingCount = toCopy.ratingCount;
            description = toCopy.description;    
        }
    }

    // These are information only used for Square placements
    public class SquareInfos
    {
        //Text that will be displayed on the button
        public string button;
        //Title of the app's video
        public string title;
        //App name of the app
        public string app_name;
        //Exclamation mark ! 
        public bool exclamation;

        public string video_url;

        internal SquareInfos() {}
        /// <summary>
        /// Field-by-field copy used by GetSquareInfos, which then overwrites video_url on the copy.
        /// </summary>
        internal SquareInfos(SquareInfos toCopy) {
            video_url = toCopy.video_url;
            button = toCopy.button;
            title = toCopy.title;
            app_name = toCopy.app_name;
            exclamation = toCopy.exclamation;
        }
    }

    internal GPCPlacement(int ID, GPCPlacementType type, string name)
    {
        this.ID = ID;
        this.type = type;
        this.name = name;
        this.seen = false;
    }

    internal static GPCPlacementType GetTypeFromString(string layout)
    {
        // The layout is upper-cased before parsing, so "square" and "Square" both give SQUARE. A
        // layout matching no member makes Enum.Parse throw.
        return (GPCPlacementType) Enum.Parse(typeof(GPCPlacementType), layout.ToUpper());
    }

    // GPCDownloader Data to store data
    internal void setAppData(GPCDownloader.Interstitial data)
    {
        // Each call replaces appInfos with a new object. The icon URL goes into iconURL rather
        // than appInfos, and the sprite is built only later by GetAppInfos.
        appInfos = new AppInfos();
        this.iconURL = data.icon;
        this.appInfos.link = data.link;
        this.appInfos.impression_link = data.impression_link;
        this.appInfos.storeId = data.storeId;
        this.appInfos.title = data.title;
        this.appInfos.developer = data.developer;
        this.appInfos.version = data.version;
        this.appInfos.rating = data.rating;
        this.appInfos.ratingCount = data.ratingCount;
        this.appInfos.description = data.description;
    }

    /// <summary>
    /// Same mapping as the Interstitial overload; neither overload touches squareInfos.
    /// </summary>
    internal void setAppData(GPCDownloader.Native data)
    {
        appInfos = new AppInfos();
        this.iconURL = data.icon;
        this.appInfos.title = data.title;
        this.appInfos.link = data.link;
        this.appInfos.impression_link = data.impression_link;
        this.appInfos.storeId = data.storeId;
        this.appInfos.developer = data.developer;
        this.appInfos.version = data.version;
        this.appInfos.rating = data.rating;
        this.appInfos.ratingCount = data.ratingCount;
        this.appInfos.description = data.description;
    }

    internal void setAppData(GPCDownloader.Square data)
    {
        appInfos = new AppInfos();
        this.iconURL = data.icon;
        this.appInfos.storeId = data.storeId;
        this.appInfos.link = data.link;
        this.appInfos.impression_link = data.impression_link;

        // Only Square records build squareInfos. Its video_url is not set here but by
        // SetMedia(string), so that call must come after this one for the URL to be mirrored.
        squareInfos = new SquareInfos();
        this.squareInfos.title = data.video_title;
        this.squareInfos.app_name = data.video_app_name;
        this.squareInfos.button = data.call_to_action;
        // Only an urgent value of exactly 1 turns the exclamation on; 0, 2 or any other value
        // leaves it false.
        this.squareInfos.exclamation = data.urgent == 1;

        this.appInfos.title = data.title;
        this.appInfos.developer = data.developer;
        this.appInfos.version = data.version;
        this.appInfos.rating = data.rating;
        this.appInfos.ratingCount = data.ratingCount;
        this.appInfos.description = data.description;
    }

    /// <summary>
    /// The stored URLs decide which local files readiness waits for, so both SetMedia overloads
    /// must run before the SetIcon family. A null URL means that image is not expected.
    /// </summary>
    internal void SetMedia(string portraitURL, string landscapeURL)
    {
        this.portraitURL = portraitURL;
        this.landscapeURL = landscapeURL;
    }

    internal void SetMedia(string videoURL)
    {
        this.videoURL = videoURL;
        // Mirrors the URL into squareInfos only when setAppData(Square) has already run.
        if (squareInfos != null) {
            this.squareInfos.video_url = videoURL;
        }
    }

    /// <summary>
    /// Each Has check tests the URL, not the downloaded path, so it is true even before the file
    /// exists.
    /// </summary>
    internal bool HasPortraitImage()
    {
        return this.portraitURL != null;
    }

    internal bool HasLandscapeImage()
    {
        return this.landscapeURL != null;
    }

    internal bool HasVideo()
    {
        return this.videoURL != null;
    }

    internal string GetIconURL()
    {
        return this.iconURL;
    }

    internal string GetPortraitURL()
    {
        return this.portraitURL;
    }

    internal string GetLandscapeURL()
    {
        return this.landscapeURL;
    }

    internal string GetVideoURL()
    {
        return this.videoURL;
    }

    /// <summary>
    /// These return local paths, which stay null until the matching setter or LoadFromCache stores
    /// one.
    /// </summary>
    internal string GetPortrait()
    {
        return this.portraitPath;
    }

    internal string GetLandscape()
    {
        return this.landscapePath;
    }

    internal string GetVideoPath()
    {
        return this.videoPath;
    }

    /// <summary>
    /// Readiness here treats the icon as present because it was just assigned, and checks only the
    /// media whose URL is set. Example: with a portrait URL and no video URL, calling SetIcon
    /// before SetPortrait leaves ready false; the later SetPortrait call sees iconPath set and
    /// makes it true.
    /// </summary>
    internal void SetIcon(string icon)
    {
        this.iconPath = icon;

        bool readyCheck = true;

        if (portraitURL != null && portraitPath == null)
        {
            readyCheck = false;
        }
        if (landscapeURL != null && landscapePath == null)
        {
            readyCheck = false;
        }
        if (videoURL != null && videoPath == null)
        {
            readyCheck = false;
        }

        CheckReady(readyCheck);
    }

    /// <summary>
    /// Mirrors SetIcon: the portrait counts as present, the icon must already be stored, and
    /// landscape and video are awaited only if their URLs are set.
    /// </summary>
    internal void SetPortrait (string portraitPath)
    {
        this.portraitPath = portraitPath;
        bool readyCheck = true;

        if (iconPath == null)
        {
            readyCheck = false;
        }
        if (landscapeURL != null && landscapePath == null)
        {
            readyCheck = false;
        }
        if (videoURL != null && videoPath == null)
        {
            readyCheck = false;
        }

        CheckReady(readyCheck);
    }
    internal void SetLandscape (string landscapePath)
    {
        this.landscapePath = landscapePath;

        bool readyCheck = true;

        if (iconPath == null)
        {
            readyCheck = false;
        }
        if (portraitURL != null && portraitPath == null)
        {
            readyCheck = false;
        }
        if (videoURL != null && videoPath == null)
        {
            readyCheck = false;
        }

        CheckReady(readyCheck);
    }

    /// <summary>
    /// Same check as the other setters, with the video as the item just stored.
    /// </summary>
    internal void SetVideo (string videoPath)
    {
        this.videoPath = videoPath;

        bool readyCheck = true;

        if (iconPath == null)
        {
            readyCheck = false;
        }
        if (portraitURL != null && portraitPath == null)
        {
            readyCheck = false;
        }
        if (landscapeURL != null && landscapePath == null)
        {
            readyCheck = false;
        }

        CheckReady(readyCheck);
    }

    /// <summary>
    /// When the placement is already ready, the callback runs at once and is not stored. Otherwise
    /// it is appended to the pending delegate and runs on the next change to ready.
    /// </summary>
    internal void SetResourceReadyCallback (HandleReadyPlacement callback)
    {
        if (this.ready) 
        {
            callback(this);
        }
        else 
        {
            this.readyCallback += callback;
        }
    }

    /// <summary>
    /// Acts only when the state changes. On a change to true, every pending callback runs and the
    /// delegate is cleared, so each registered callback fires once. A change to false keeps the
    /// pending callbacks.
    /// </summary>
    private void CheckReady(bool newState) {
        if (ready != newState)
        {
            ready = newState;

            if (ready && readyCallback != null) {
                this.readyCallback(this);
                this.readyCallback = null;
            }
        }
    }

    /// <summary>
    /// Looks for each expected file at the cache path derived from its URL. The icon URL is
    /// required; the other media are checked only when their URL is set. It returns false at the
    /// first missing file, and any paths found before that stay stored. On success it sets ready
    /// directly rather than through CheckReady, so callbacks already pending are not run here;
    /// later SetResourceReadyCallback calls run at once.
    /// </summary>
    internal bool LoadFromCache ()
    {
        
        string filename;
        if (iconURL == null) return false;
        filename = GPCTools.FilenameFromURL(iconURL);

        if(!File.Exists(filename))
            return false;
            
        iconPath = filename;

        if (portraitURL != null)
        {
            filename = GPCTools.FilenameFromURL(portraitURL);
            if(!File.Exists(filename))
                return false;
            portraitPath = filename;
            }
        if (landscapeURL != null)
        {
            filename = GPCTools.FilenameFromURL(landscapeURL);
            if(!File.Exists(filename))
                return false;
            landscapePath = filename;
            }
        if (videoURL != null) {
            filename = GPCTools.FilenameFromURL(videoURL);
            if(!File.Exists(filename))
                return false;
            videoPath = filename;
        }

        ready = true;
        return true;
    }

    internal GPCPlacementType GetPlacementType()
    {
        return this.type;
    }

    internal int GetID()
    {
        return this.ID;
    }

    internal bool AlreadySeen()
    {
        return this.seen;
    }

    internal void SetSeen(bool seen)
    {
        this.seen = seen;
    }

    // Return true if this placement shares the same store ID
    internal bool Match(AppInfos infos)
    {
        // Compares store IDs with string equality, so two placements for the same store app both
        // match; GPCTools returns whichever comes first in its list.
        return appInfos.storeId.Equals(infos.storeId);
    }

    // Return true if the video path of this placement and the param are the same
    internal bool Match(SquareInfos infos)
    {
        // Compares against the local video path, which is what GetSquareInfos puts in video_url,
        // so infos handed out by GetSquareInfos find their placement again. Two nulls also match.
        return videoPath == null ?
            infos.video_url == null : videoPath.Equals(infos.video_url);
    }

    internal string GetTrackLink()
    {
        return appInfos.link;
    }

    internal string GetImpressionLink()
    {
        return appInfos.impression_link;
    }

    /// <summary>
    /// Without a sprite, the stored instance itself is returned. With one, a copy gets a new
    /// sprite: the image loaded from iconPath resizes the 1x1 texture, and the sprite spans the
    /// whole texture with its pivot at the bottom-left corner. Each such call builds a new texture
    /// and sprite.
    /// </summary>
    internal AppInfos GetAppInfos(bool loadSprite)
    {
        if (!loadSprite) {
            return appInfos;
        }
        AppInfos infos = new AppInfos(appInfos);

        Texture2D icon_texture = new Texture2D(1, 1);

        GPCTools.LoadTextureFromFile(icon_texture, iconPath);

        infos.icon = Sprite.Create(icon_texture, new Rect(0, 0, icon_texture.width, icon_texture.height), new Vector2(0, 0));

        return infos;
    }

    internal SquareInfos GetSquareInfos()
    {
        // Returns a copy whose video_url is the local video path, not the remote URL that SetMedia
        // stored.
        SquareInfos result = new SquareInfos(this.squareInfos);
        result.video_url = this.videoPath;
        return result;
    }

    public string GetName() 
    {
        return name;
    }

    public bool IsReady()
    {
        return ready;
    }

    public bool IsNative()
    {
        return type == GPCPlacementType.NATIVE;
    }

    public delegate void HandleReadyPlacement (GPCPlacement placement);
    /// <summary>
    /// GetTypeFromString maps upper-cased layout names onto these members, and IsNative tests for
    /// NATIVE.
    /// </summary>
    internal enum GPCPlacementType {
        FULLSCREEN,
        APP_PAGE,
        EMBED,
        NATIVE,
        SQUARE
    }
}

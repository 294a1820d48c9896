/*
 * Static helpers shared by the placement code: a device identifier cached for the process, device
 * and locale checks (tablet, orientation, platform, country, language), lookup of placements by
 * the info objects they hand out, and mapping of media URLs to files in a hidden folder under
 * Unity's persistent data path. The identifier tries, in order, the cached value, Unity's device
 * ID, the Android telephony ID, and a random key kept in PlayerPrefs. FilenameFromURL produces the
 * same paths that GPCPlacement.LoadFromCache checks.
 */
using UnityEngine;
using System;
using System.Collections.Generic;
using System.IO;

internal abstract class GPCTools
{
    /// <summary>
    /// Cached identifier; once it is set, GetUDID returns it without asking the device again.
    /// </summary>
    private static string udid;
    private static char[] characters = new char[62];
    /// <summary>
    /// Every Chinese variant maps to zh, and Unknown maps to en, which GetLanguage also uses for
    /// languages missing from this table.
    /// </summary>
    private static readonly Dictionary<SystemLanguage, string> langCodes = new Dictionary<SystemLanguage, string>()
    {
        {SystemLanguage.Afrikaans, "af"},
        {SystemLanguage.Arabic, "ar"},
        {SystemLanguage.Basque, "eu"},
        {SystemLanguage.Belarusian, "be"},
        {SystemLanguage.Bulgarian, "bg"},
        {SystemLanguage.Catalan, "ca"},
        {SystemLanguage.Chinese, "zh"},
        {SystemLanguage.ChineseSimplified, "zh"},
        {SystemLanguage.ChineseTraditional, "zh"},
        {SystemLanguage.Czech, "cs"},
        {SystemLanguage.Danish, "da"},
        {SystemLanguage.Dutch, "nl"},
        {SystemLanguage.English, "en"},
        {SystemLanguage.Estonian, "et"},
        {SystemLanguage.Faroese, "fo"},
        {SystemLanguage.Finnish, "fi"},
        {SystemLanguage.French, "fr"},
        {SystemLanguage.German, "de"},
        {SystemLanguage.Greek, "el"},
        {SystemLanguage.Hebrew, "he"},
        {SystemLanguage.Hungarian, "hu"},
        {SystemLanguage.Icelandic, "is"},
        {SystemLanguage.Indonesian, "id"},
        {SystemLanguage.Italian, "it"},
        {SystemLanguage.Japanese, "ja"},
        {SystemLanguage.Korean, "ko"},
        {SystemLanguage.Latvian, "lv"},
        {SystemLanguage.Lithuanian, "lt"},
        {SystemLanguage.Norwegian, "no"},
        {SystemLanguage.Polish, "pl"},
        {SystemLanguage.Portuguese, "pt"},
        {SystemLanguage.Romanian, "ro"},
        {SystemLanguage.Russian, "ru"},
        {SystemLanguage.SerboCroatian, "sr"},
        {SystemLanguage.Slovak, "sk"},
        {SystemLanguage.Slovenian, "sl"},
        {SystemLanguage.Spanish, "es"},
        {SystemLanguage.Swedish, "sv"},
        {SystemLanguage.Thai, "th"},
        {SystemLanguage.Turkish, "tr"},
        {SystemLanguage.Ukrainian, "uk"},
        {SystemLanguage.Vietnamese, "vi"},
        {SystemLanguage.Unknown, "en"}
    };

    internal static string GetUDID()
    {
        if (udid != null)
            return udid;

        // Any identifier other than the literal "n/a" is taken and cached.
        if (SystemInfo.deviceUniqueIdentifier != "n/a"){
            return udid = SystemInfo.deviceUniqueIdentifier;
        }
       
        if (IsAndroid()) {
            // Where the telephony service can't be built or answer, the generated key is used.
            try {
                AndroidJavaObject telephonyManager = new AndroidJavaObject("android.telephony.TelephonyManager");
                string imei = telephonyManager.Call<string>("getDeviceId");
                if (imei != null) {
                	return udid = imei;
                }
            } catch (AndroidJavaException) {
            }
        }

        return GetCustomUDID();
    }

    private static string GetCustomUDID()
    {
        // A key saved on an earlier run is reused, so the generated identifier persists across
        // launches until PlayerPrefs is cleared.
        if (PlayerPrefs.HasKey("udid")) {
            return udid = PlayerPrefs.GetString("udid");
        }
        udid = BuildNewKey();
        PlayerPrefs.SetString("udid", udid);
        PlayerPrefs.Save();
        return udid;
    }

    /// <summary>
    /// Fills the 62-entry table with a–z at 0–25, A–Z at 26–51 and 0–9 at 52–61, then appends 32
    /// random picks. Random.Range with int bounds excludes the upper bound, so indexes run from 0
    /// to 61. The result is always 34 characters: "gp" followed by the 32 picks.
    /// </summary>
    private static string BuildNewKey()
    {
        for (int i = 0; i < 26; i++) {
            characters[i] = (char)('a' + i);
            characters[i + 26] = (char)('A' + i);
        }
        
        for (int i = 0; i < 10; i++) {
            characters[52 + i] = (char)('0' + i);
        }

        string newKey = "gp";

        for (int i = 0; i < 32; i++) {
            int random = UnityEngine.Random.Range(0, characters.Length);

            newKey += characters[random].ToString();

        }

        return newKey;
    }

    /// <summary>
    /// Model names are checked first: iPhone means phone and iPad means tablet. Only Android
    /// devices then fall back to screen size, and any other device counts as a phone.
    /// </summary>
    internal static bool IsTablet()
    {
        string model = SystemInfo.deviceModel;

        // IOS check
        if (model.Contains("iPhone")){
            return false;
        }
        if (model.Contains("iPad")){
            return true;
        }

        // Android check
        if (IsAndroid() && DeviceDiagonalSizeInInches() > 6.5) {
            return true;
        }
        return false;
    }

    /// <summary>
    /// Converts pixels to inches with the reported dpi. Example: 1200×1920 at 320 dpi gives 3.75 by
    /// 6 inches and a diagonal of about 7.08, above the 6.5 tablet threshold.
    /// </summary>
    private static float DeviceDiagonalSizeInInches()
    {
        float screenWidth = Screen.width / Screen.dpi;
        float screenHeight = Screen.height / Screen.dpi;
        float diagonalInches = Mathf.Sqrt(Mathf.Pow(screenWidth, 2) + Mathf.Pow(screenHeight, 2));

        GPCLogs.Log("Getting device inches: " + diagonalInches, GPCLogs.LogLevel.ALL_EVENTS);
        return diagonalInches;
    }


    internal static String GetCountry(){
        var region = PreciseLocale.GetRegion();
        if (region == null)
            region = "US";

        // Longer codes keep only their first two characters, so "USA" becomes "US". A null region
        // falls back to US, and shorter codes pass through unchanged.
        if (region.Length > 2)
            region = region[0].ToString () + region[1].ToString ();

        return region;
    }

    internal static string GetLanguage()
    {
        if (langCodes.ContainsKey(Application.systemLanguage))
            return langCodes[Application.systemLanguage];
        else
            return langCodes[SystemLanguage.Unknown];
    }

    internal static bool IsLandscape()
    {
        return Screen.width > Screen.height;
    }

    internal static bool IsAndroid()
    {
        return (Application.platform == RuntimePlatform.Android);
    }

    // Find a placement based on the same store ID
    internal static GPCPlacement FindPlacementsByInfos(List<GPCPlacement> placementList, GPCPlacement.AppInfos infos)
    {
        // Returns the first match in list order; if nothing matches, it logs an error and returns
        // null.
        for (int i = 0; i < placementList.Count; i++) {
            if (placementList[i].Match(infos)) {
                return placementList[i];
            }
        }

        GPCLogs.LogError("Could not find searched placement");
        return null;
    }

    // Find a square placement based on the same video path
    internal static GPCPlacement FindPlacementsByInfos(List<GPCPlacement> placementList, GPCPlacement.SquareInfos infos)
    {
        for (int i = 0; i < placementList.Count; i++) {
            if (placementList[i].Match(infos)) {
                return placementList[i];
            }
        }
        GPCLogs.LogError("Could not find searched placement");
        return null;
    }

    internal static string FilenameFromURL(string url)
    {
        // Only the last path segment of the URL is kept, so URLs ending in the same file name
        // share one cache file. The folder is created on demand, so even a lookup can create it.
        string name = Path.GetFileName(url);
        DirectoryInfo dir = new DirectoryInfo(Application.persistentDataPath + "/.GPCTemp/");
        if (!dir.Exists) {
            dir.Create();
        }
        return Application.persistentDataPath + "/.GPCTemp/" + name;
    }

    internal static void LoadTextureFromFile(Texture2D texture, string filename)
    {
        // Reads the whole file and lets LoadImage replace the texture's size and pixels; a missing
        // file makes ReadAllBytes throw.
        texture.LoadImage(File.ReadAllBytes(filename));
    }

}

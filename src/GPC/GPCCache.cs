/*
 * Stores the downloaded config as JSON in PlayerPrefs under one key and reads it back, falling
 * back to a new default config when nothing has been stored.
 */
using UnityEngine;

namespace GPC
{
    class GPCCache
    {
        const string nativeKey = "gpcnatives";
        const string fullscreenKey = "gpcfullscreens";

        public GPCDownloader.MyConfig LoadPreviousConfig()
        {
            string config = PlayerPrefs.GetString(nativeKey);

            // GetString returns an empty string for a key that was never written, so a first run
            // gets a fresh config instead of a parse.
            return config != null && config.Length > 0 ?
                JsonUtility.FromJson<GPCDownloader.MyConfig>(config) :
                new GPCDownloader.MyConfig();
        }

        public void WriteCurrentConfig(GPCDownloader.MyConfig config)
        {
            PlayerPrefs.SetString(nativeKey, JsonUtility.ToJson(config));
            PlayerPrefs.Save();
        }
    }
}

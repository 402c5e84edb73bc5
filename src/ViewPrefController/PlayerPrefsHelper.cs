using UnityEngine;

namespace ViewPrefController
{
    /// <summary>
    /// Typed helpers over PlayerPrefs.
    /// </summary>
    public static class PlayerPrefsHelper
    {
        /// <summary>A bool kept as an int (1 true, 0 false); defaultValue when the key is absent.</summary>
        public static bool GetBool(string key, bool defaultValue)
        {
            return PlayerPrefs.GetInt(key, defaultValue ? 1 : 0) != 0;
        }

        public static void SetBool(string key, bool value)
        {
            PlayerPrefs.SetInt(key, value ? 1 : 0);
        }
    }
}

// Stand-in for the game's localization: a pack of keyed strings and the manager that holds it.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Kingmaker.Localization
{
    public class LocalizationPack
    {
        private readonly Dictionary<string, string> m_Strings = new Dictionary<string, string>();

        public string GetText(string key, bool reportUnknown)
        {
            if (m_Strings.TryGetValue(key, out var text)) return text;
            if (reportUnknown) Debug.LogWarning("Unknown localization key: " + key);
            return "";
        }

        public void PutString(string key, string text) => m_Strings[key] = text;
    }

    public static class LocalizationManager
    {
        public static LocalizationPack CurrentPack { get; set; }

        /// <summary>Patched by a mod. Here there is nothing to wait for.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void WaitForInit()
        {
        }
    }
}

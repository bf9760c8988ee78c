/*
 * Loads extra Wwise sound bank (.bnk) files from the game's Windows sound bank folder, skipping
 * names ruled out by built-in and optional file-based exclusions. The game calls EnterPoint once,
 * which applies the Harmony patches, hooks application quit and runs a first scan. After that,
 * each time the game's AudioFilePackagesSettings loads a bank chunk, a postfix rescans. Each time
 * it unloads a chunk, the mod unloads its own banks and then rescans. LoadedByMod is the shared
 * state: scans add stems and skip ones already there, and an unload clears it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using Kingmaker.Modding;     // OwlcatModificationEnterPoint
using Kingmaker.Sound;       // AudioFilePackagesSettings

namespace WokelessWrathSoundBankMod
{
    public static class Main
    {
        /// <summary>
        /// Created in EnterPoint. Only used there to apply the patches, and never used to unpatch.
        /// </summary>
        private static Harmony harmony;

        // Track custom banks this mod loaded
        private static readonly HashSet<string> LoadedByMod = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // Where custom .bnk files live
        private static readonly string BanksSubdir = Path.Combine(
            "StreamingAssets",
            "Audio",
            "GeneratedSoundBanks",
            "Windows"
        );

        // --- Exclusions ---
        // Built-in exclusions (always on)
        private static readonly string[] BuiltinExcludedPrefixes = new[]
        {
            "CMP_",
            "PC_"
        };
        /// <summary>
        /// Compared ignoring case in IsExcluded, so "init" and "INIT" are skipped too.
        /// </summary>
        private static readonly string BuiltinExcludedExact = "Init";

        // Optional file-based exclusions (one entry per line; '#' comments allowed)
        private static readonly string ExclusionFileName = "CustomBankExclusions.txt";
        /// <summary>
        /// Exact stems from the exclusion file. The case-insensitive set merges lines that differ
        /// only in case.
        /// </summary>
        private static readonly HashSet<string> ExcludedExact = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Prefixes from lines ending in '*', stored without the asterisk. This is a plain list, so
        /// duplicate lines are kept and simply checked twice.
        /// </summary>
        private static readonly List<string> ExcludedPrefixesDyn = new List<string>();
        /// <summary>
        /// Set before the file is read, so a failed read is not retried on later scans. It stays
        /// false while the banks folder is missing, because the scan returns before
        /// LoadExclusionList.
        /// </summary>
        private static bool _exclusionsLoaded = false;

        // =============================================================
        // Called by the game after loading the mod
        // =============================================================
        [OwlcatModificationEnterPoint]
        public static void EnterPoint(OwlcatModification modification)
        {
            Debug.Log("[WW_SoundBankMod] Entering OwlcatModification...");

            harmony = new Harmony("WokelessWrathSoundBank.Lorwen");
            // Applies both nested postfix classes at the end of this file. From here on, chunk
            // loads and unloads in the game trigger rescans.
            harmony.PatchAll(Assembly.GetExecutingAssembly());

            // Removing before adding keeps a single subscription even if EnterPoint runs more than
            // once.
            Application.quitting -= OnApplicationQuitting;
            Application.quitting += OnApplicationQuitting;

            // First scan
            ScanAndLoadCustomBanks();
        }

        private static void OnApplicationQuitting()
        {
            // Wrapped so an error during shutdown is only logged.
            try { UnloadCustomBanks(); }
            catch (Exception e) { Debug.LogError("[WW_SoundBankMod] Unload on quit failed: " + e.Message); }
        }

        // Unloads only banks we loaded
        private static void UnloadCustomBanks()
        {
            // Each bank gets its own try, so one failing unload does not stop the rest.
            foreach (var b in LoadedByMod.ToArray())
            {
                try
                {
                    AkBankManager.UnloadBank(b);
                    Debug.Log("[WW_SoundBankMod] Unloaded custom bank: " + b);
                }
                catch (Exception ex)
                {
                    Debug.LogWarning($"[WW_SoundBankMod] UnloadBank '{b}' failed: {ex.Message}");
                }
            }
            // Failed unloads are forgotten too, so the next scan will call LoadBank for every
            // eligible stem again.
            LoadedByMod.Clear();
        }

        // =============================================================
        // Core loader
        // =============================================================
        private static string GetBanksDir()
        {
            // Application.dataPath is the game's data folder, giving
            // "<data>/StreamingAssets/Audio/GeneratedSoundBanks/Windows".
            var dir = Path.Combine(Application.dataPath, BanksSubdir);
            // Makes every separator a backslash, giving a Windows-style path.
            dir = dir.Replace("/", "\\");
            return dir;
        }

        /// <summary>
        /// Runs at startup and from both postfixes. Any unexpected error is logged and ends that
        /// scan only.
        /// </summary>
        private static void ScanAndLoadCustomBanks()
        {
            try
            {
                var banksDir = GetBanksDir();
                if (!Directory.Exists(banksDir))
                {
                    Debug.LogWarning("[WW_SoundBankMod] Banks dir not found: " + banksDir);
                    return;
                }

                // Load optional file-based exclusions once
                LoadExclusionList(banksDir);

                // Sorting ordinally, ignoring case, gives a fixed load order whatever order the
                // file system returns. Subfolders are not searched.
                var all = Directory
                    .EnumerateFiles(banksDir, "*.bnk", SearchOption.TopDirectoryOnly)
                    .OrderBy(p => p, StringComparer.OrdinalIgnoreCase);

                int found = 0, skipped = 0, loadedNow = 0;

                foreach (var full in all)
                {
                    found++;
                    // The stem names the bank for LoadBank, the exclusions and the tracking set,
                    // e.g. "Foo.bnk" gives "Foo".
                    var stem = Path.GetFileNameWithoutExtension(full);

                    // ---- Exclusions (built-in + file-based) ----
                    if (IsExcluded(stem))
                    {
                        skipped++;
                        Debug.Log("[WW_SoundBankMod] Skipping excluded bank: " + stem);
                        continue;
                    }

                    // A stem loaded by an earlier scan is neither reloaded nor counted as skipped.
                    if (LoadedByMod.Contains(stem)) continue;

                    try
                    {
                        AkBankManager.LoadBank(stem, false, false);
                        // Recorded only after LoadBank returns without throwing, so a bank that
                        // throws is tried again on the next scan.
                        LoadedByMod.Add(stem);
                        loadedNow++;
                        Debug.Log("[WW_SoundBankMod] Loaded custom bank: " + stem);
                    }
                    catch (Exception ex)
                    {
                        Debug.LogError($"[WW_SoundBankMod] Failed to load bank '{stem}': {ex.Message}");
                    }
                }

                // TotalLoadedByMod includes banks from earlier scans, so it can exceed LoadedNow.
                Debug.Log($"[WW_SoundBankMod] Scan complete. Found={found}, Skipped={skipped}, LoadedNow={loadedNow}, TotalLoadedByMod={LoadedByMod.Count}");
            }
            catch (Exception ex)
            {
                Debug.LogError("[WW_SoundBankMod] ScanAndLoadCustomBanks() error: " + ex.Message);
            }
        }

        // =============================================================
        // Exclusion helpers
        // =============================================================

        /// <summary>
        /// Reads CustomBankExclusions.txt if present. Supported lines:
        ///   Exact:  InitMe
        ///   Prefix: Foo_*
        ///   Comments: lines starting with '#'
        /// The list may be in StreamingAssets/Audio/GeneratedSoundBanks/Windows
        /// or next to this DLL.
        /// </summary>
        private static void LoadExclusionList(string banksDir)
        {
            if (_exclusionsLoaded) return;
            _exclusionsLoaded = true;

            // Candidate paths
            var dllDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) ?? "";
            // The banks folder is checked before the DLL folder, and the first readable file wins.
            string[] paths =
            {
                Path.Combine(banksDir, ExclusionFileName),
                Path.Combine(dllDir, ExclusionFileName),
            };

            foreach (var p in paths)
            {
                try
                {
                    if (!File.Exists(p)) continue;

                    int added = 0;
                    foreach (var raw in File.ReadAllLines(p))
                    {
                        var line = raw.Trim();
                        // Only lines whose first non-space character is '#' are comments. A '#'
                        // later in a line is part of the rule.
                        if (line.Length == 0 || line.StartsWith("#")) continue;

                        // Whether a rule is a prefix is decided on the trimmed line before
                        // normalizing.
                        bool isPrefix = line.EndsWith("*", StringComparison.Ordinal);
                        // For example, "Foo.bnk*" normalizes to "Foo*", and the star is stripped
                        // below, leaving the prefix "Foo".
                        var rule = NormalizeRule(line);

                        if (isPrefix)
                        {
                            if (rule.EndsWith("*", StringComparison.Ordinal)) rule = rule.Substring(0, rule.Length - 1);
                            // A line that is empty after stripping, such as a lone "*", is
                            // dropped, since an empty prefix would match every stem.
                            if (!string.IsNullOrEmpty(rule)) { ExcludedPrefixesDyn.Add(rule); added++; }
                        }
                        else
                        {
                            // "Bar.bnk" becomes the exact stem "Bar". A bare ".bnk" becomes empty
                            // and is dropped.
                            if (!string.IsNullOrEmpty(rule)) { ExcludedExact.Add(rule); added++; }
                        }
                    }

                    Debug.Log($"[WW_SoundBankMod] Loaded {added} custom exclusion rule(s) from: {p}");
                    // Reached only after a file is read without error. If reading the first file
                    // throws, the catch logs it and the loop goes on to the DLL folder.
                    break; // stop on first existing file
                }
                catch (Exception ex)
                {
                    Debug.LogWarning($"[WW_SoundBankMod] Failed reading exclusions '{p}': {ex.Message}");
                }
            }
        }

        /// <summary>
        /// Accepts inputs like: 
        ///   "InitMe" or "InitMe.bnk" or "InitMe*" or "InitMe.bnk*"
        /// Returns normalized to a "stem" with optional trailing asterisk.
        /// </summary>
        private static string NormalizeRule(string rule)
        {
            var r = rule.Trim();
            bool hasStar = r.EndsWith("*", StringComparison.Ordinal);
            if (hasStar) r = r.Substring(0, r.Length - 1);
            // The extension check ignores case, so "Foo.BNK" also becomes "Foo".
            if (r.EndsWith(".bnk", StringComparison.OrdinalIgnoreCase))
                r = r.Substring(0, r.Length - ".bnk".Length);
            if (hasStar) r += "*";
            // For example, "Foo .bnk" loses its extension to become "Foo ", and this trim gives
            // "Foo".
            return r.Trim();
        }

        /// <summary>
        /// Built-in exclusions:
        ///   - Exact "Init"
        ///   - Prefixes "CMP_", "PC_"
        /// Then applies file-based exact stems & dynamic prefixes.
        /// </summary>
        private static bool IsExcluded(string stem)
        {
            // Built-ins
            if (stem.Equals(BuiltinExcludedExact, StringComparison.OrdinalIgnoreCase))
                return true;

            // Any match excludes the stem, e.g. "PC_Voice" is skipped but "PCVoice" is not.
            foreach (var pref in BuiltinExcludedPrefixes)
                if (stem.StartsWith(pref, StringComparison.OrdinalIgnoreCase))
                    return true;

            // File-based exact
            if (ExcludedExact.Contains(stem))
                return true;

            // File-based dynamic prefixes
            foreach (var pref in ExcludedPrefixesDyn)
                if (stem.StartsWith(pref, StringComparison.OrdinalIgnoreCase))
                    return true;

            // No rule matched. The file-based rules are empty when no exclusion file was read.
            return false;
        }

        // =============================================================
        // Harmony patches (call the core loader)
        // =============================================================
        [HarmonyPatch(typeof(AudioFilePackagesSettings), "LoadBanksChunk")]
        public static class AudioFilePackagesSettings_LoadBanksChunk_Patch
        {
            [HarmonyPostfix]
            public static void Postfix()
            {
                // Runs after the game's LoadBanksChunk finishes. Stems already tracked are
                // skipped, so repeated chunk loads only add new files.
                Main.ScanAndLoadCustomBanks();
            }
        }

        /// <summary>
        /// The method is targeted by name, so AudioFilePackagesSettings must have a method called
        /// UnloadBanksChunk for this patch to apply.
        /// </summary>
        [HarmonyPatch(typeof(AudioFilePackagesSettings), "UnloadBanksChunk")]
        public static class AudioFilePackagesSettings_UnloadBanksChunk_Patch
        {
            [HarmonyPostfix]
            public static void Postfix()
            {
                // Unload this mod's banks, then rescan to catch new/changed files.
                Main.UnloadCustomBanks();
                // Unloading first empties LoadedByMod, so this rescan loads every eligible bank
                // again, picking up new or replaced files. Exclusion rules are not reread.
                Main.ScanAndLoadCustomBanks();
            }
        }
    }
}

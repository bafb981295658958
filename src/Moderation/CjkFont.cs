/*
 * Makes Chinese characters render by building one TextMeshPro font asset from a Windows font file
 * and adding it to the fallback list of every TMP font asset that is loaded. It also gives a
 * dynamic OS font for plain text while the display language is Chinese. Tick drives the TMP part:
 * its first call runs MakeFallback once and logs the time and memory taken, then every 3 seconds
 * of unscaled time it rescans all TMP font assets, so ones loaded later also get the fallback.
 * Font is created lazily, one cached font per script variant.
 */
using BepInEx;
using LateJoinPlus.Core;
using TMPro;
using UnityEngine;
using UnityEngine.TextCore.LowLevel;

namespace LateJoinPlus.Moderation
{
    /// <summary>
    /// Chinese text. A TMP font asset built from a Windows Chinese font file is added to every TMP font
    /// asset's fallback table, so Chinese shows instead of boxes; and while a Chinese display language
    /// is chosen, <see cref="Font"/> gives a Windows Chinese font for plain text.
    /// </summary>
    internal static class CjkFont
    {
        /// <summary>
        /// Name lists are handed to Unity in order of preference: simplified puts YaHei first,
        /// traditional puts JhengHei first, and each has the other script's fonts later in its
        /// list.
        /// </summary>
        private static readonly string[] Simplified =
            { "Microsoft YaHei UI", "Microsoft YaHei", "DengXian", "SimHei", "SimSun",
              "Microsoft JhengHei UI", "Microsoft JhengHei", "Arial Unicode MS" };
        private static readonly string[] Traditional =
            { "Microsoft JhengHei UI", "Microsoft JhengHei", "MingLiU", "PMingLiU",
              "Microsoft YaHei UI", "Microsoft YaHei", "SimSun", "Arial Unicode MS" };
        /// <summary>
        /// A null result from Make is not cached, so Font calls Make again on each access until a
        /// font is created.
        /// </summary>
        private static Font _simplified, _traditional;

        // Windows font files tried, in order, for the menu fallback.
        private static readonly string[] Files =
            { "msyh.ttc",    // Microsoft YaHei UI / YaHei
              "msjh.ttc",     // Microsoft JhengHei UI / JhengHei
              "Deng.ttf",    // DengXian
              "simhei.ttf",  // SimHei
              "simsun.ttc" }; // SimSun
        private static TMP_FontAsset _fallback;
        /// <summary>
        /// Set before MakeFallback runs, so the build is attempted only once, with no retry if no
        /// file worked.
        /// </summary>
        private static bool _tried;
        /// <summary>
        /// Starts at 0, so the first scan happens in the same Tick that built the fallback.
        /// </summary>
        private static float _nextScan;
        /// <summary>
        /// Only the first scan's duration is logged.
        /// </summary>
        private static bool _scanTimed;

        internal static bool FallbackReady => _fallback != null;

        internal static bool InUse => L.Code == "zh-CN" || L.Code == "zh-TW";
        /// <summary>
        /// "zh-TW" gets the traditional list and "zh-CN" the simplified one; any other code returns
        /// null without creating a font.
        /// </summary>
        internal static Font Font => !InUse ? null
            : L.Code == "zh-TW" ? (_traditional = _traditional ?? Make(Traditional))
            : (_simplified = _simplified ?? Make(Simplified));

        private static Font Make(string[] names)
        {
            try
            {
                // Unity picks the first installed name from the list; 32 is the font size.
                var font = Font.CreateDynamicFontFromOSFont(names, 32);
                if (font != null) Log.Debug("Chinese text: using the Windows font "
                    + string.Join(" / ", font.fontNames ?? names) + ".");
                return font;
            }
            catch (System.Exception e)
            {
                Log.Debug("Chinese text: no Windows Chinese font (" + e.Message + ").");
                return null;
            }
        }

        private static void MakeFallback()
        {
            // If the system Fonts folder is unknown, this falls back to WINDIR\Fonts, or
            // C:\Windows\Fonts when WINDIR is unset.
            string fonts = System.Environment.GetFolderPath(System.Environment.SpecialFolder.Fonts);
            if (string.IsNullOrEmpty(fonts))
                fonts = System.IO.Path.Combine(
                    System.Environment.GetEnvironmentVariable("WINDIR") ?? "C:\\Windows", "Fonts");
            // Build the Chinese TMP fallback from the first font file that has both simplified and
            // traditional characters.
            foreach (string file in Files)
            {
                string path = System.IO.Path.Combine(fonts, file);
                if (!System.IO.File.Exists(path)) continue;
                // Face index 0, sampling size 90, padding 9, anti-aliased SDF, 1024x1024 atlas.
                var asset = TMP_FontAsset.CreateFontAsset(path, 0, 90, 9,
                    GlyphRenderMode.SDFAA, 1024, 1024);
                if (asset == null) continue; // TMP logs its own reason on full failure
                // A file that fails this test has its asset destroyed, so a rejected asset never
                // lingers in memory.
                if (!asset.TryAddCharacters("简体中文繁體中文", out string missing, false))
                {
                    Log.Debug("Chinese text: " + file + " is missing " + missing + "; trying the next font.");
                    UnityEngine.Object.Destroy(asset);
                    continue;
                }
                asset.name = "LateJoinPlus Chinese fallback";
                _fallback = asset;
                Log.Debug("Chinese text: menu fallback font ready (" + file + ").");
                return;
            }
            Log.Info("Chinese text: couldn't make a menu font from the Windows fonts; Chinese may show as boxes in menus.");
        }

        internal static void Tick()
        {
            try
            {
                if (!_tried)
                {
                    _tried = true;
                    var sw = System.Diagnostics.Stopwatch.StartNew();
                    long mem = BugReportLogs.MemoryNow();
                    MakeFallback();
                    Log.Info("Timing: Chinese font set-up took " + sw.ElapsedMilliseconds
                        + " ms and " + (BugReportLogs.MemoryNow() - mem) + " MB.");
                }
                // Without a fallback asset there is nothing to attach, so no scan is ever run.
                if (_fallback == null || Time.unscaledTime < _nextScan) return;
                _nextScan = Time.unscaledTime + 3f;
                var scan = System.Diagnostics.Stopwatch.StartNew();
                // This returns every loaded TMP font asset, so the Contains check below keeps the
                // fallback from being added twice.
                var all = Resources.FindObjectsOfTypeAll<TMP_FontAsset>();
                foreach (var asset in all)
                {
                    // Skipping our own asset stops it from being listed as its own fallback.
                    if (asset == null || asset == _fallback) continue;
                    if (asset.fallbackFontAssetTable == null)
                        asset.fallbackFontAssetTable = new System.Collections.Generic.List<TMP_FontAsset>();
                    if (!asset.fallbackFontAssetTable.Contains(_fallback))
                        asset.fallbackFontAssetTable.Add(_fallback);
                }
                if (!_scanTimed)
                {
                    _scanTimed = true;
                    Log.Info("Timing: the 3-second font scan took " + scan.Elapsed.TotalMilliseconds.ToString("0.0")
                        + " ms (" + all.Length + " fonts).");
                }
            }
            catch (System.Exception e) { Log.Debug("Chinese text fallback: " + e.Message); }
        }
    }
}

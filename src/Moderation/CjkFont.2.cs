using System;
using System.Collections.Generic;
using System.IO;
using TMPro;
using UnityEngine;
using UnityEngine.TextCore.LowLevel;

namespace LateJoinPlus.Moderation
{
    // Chinese text for the menus. On Windows a menu asset with no fallback
    // shows boxes for CJK ideographs. Two measures, only under Chinese UI:
    //   - a dynamic OS font for the current language, for menus that set
    //     their own font, and
    //   - a font asset appended to every existing TMP asset's fallback list,
    //     keeping each text's font and styling.
    // Built from a Windows Chinese font; if none can be read everything stays
    // untouched.
    internal static class CjkFont
    {
        /// <summary>
        /// Font files in the Windows fonts folder, tried in order for the fallback asset. The first
        /// one that loads and covers the test text is used.
        /// </summary>
        static readonly string[] Files =
        {
            "msyh.ttc", "msjh.ttc", "Deng.ttf", "simhei.ttf", "simsun.ttc"
        };
        // Which family, per language: the right glyph set first.
        static readonly string[] Simplified =
            { "Microsoft YaHei UI", "Microsoft YaHei", "DengXian", "SimHei", "SimSun", "Microsoft JhengHei UI", "Microsoft JhengHei", "Arial Unicode MS" };
        static readonly string[] Traditional =
            { "Microsoft JhengHei UI", "Microsoft JhengHei", "MingLiU", "PMingLiU", "Microsoft YaHei UI", "Microsoft YaHei", "SimSun", "Arial Unicode MS" };
        static UnityEngine.Font _simplified;
        static UnityEngine.Font _traditional;

        static TMP_FontAsset _fallback;
        static bool _tried;
        static float _nextScan;

        internal static bool FallbackReady { get { return _fallback != null; } }

        /// <summary>
        /// Called once. On failure _fallback stays null and the other TMP assets are never touched.
        /// </summary>
        static void MakeFallback()
        {
            string folder = Environment.GetFolderPath(Environment.SpecialFolder.Fonts);
            // Falls back to WINDIR\Fonts, and then to the usual Windows path, when the special
            // folder can't be resolved.
            if (string.IsNullOrEmpty(folder))
                folder = Path.Combine(Environment.GetEnvironmentVariable("WINDIR") ?? @"C:\Windows", "Fonts");

            foreach (string file in Files)
            {
                string path = Path.Combine(folder, file);
                if (!File.Exists(path)) continue;

                // SDF from the font file. A face that can't produce the test
                // characters is dropped and the next one tried.
                TMP_FontAsset asset = TMP_FontAsset.CreateFontAsset(
                    path, 0, 90, 9, GlyphRenderMode.SDFAA, 1024, 1024);
                if (asset == null) continue;

                // Characters from both the simplified and traditional scripts, so one asset serves
                // both languages. The asset is destroyed when any of them is missing.
                if (!asset.TryAddCharacters("简体中文繁體中文", out string missing, false))
                {
                    Core.Log.Debug("Chinese text: " + file + " is missing " + missing + "; trying the next font.");
                    UnityEngine.Object.Destroy(asset);
                    continue;
                }

                asset.name = "LateJoinPlus Chinese fallback";
                _fallback = asset;
                Core.Log.Debug("Chinese text: menu fallback font ready (" + file + ").");
                return;
            }

            Core.Log.Info("Chinese text: couldn't make a menu font from the Windows fonts; Chinese may show as boxes in menus.");
        }

        internal static bool InUse { get { return Core.L.Code == "zh-CN" || Core.L.Code == "zh-TW"; } }

        // The dynamic font for the current language. CreateDynamicFontFromOSFont
        // takes a family list, so the language's own families lead.
        internal static Font Font
        {
            get
            {
                if (!InUse) return null;
                // Each language's font is built once and cached. A null result is rebuilt on each
                // read.
                if (Core.L.Code == "zh-TW") return _traditional ?? (_traditional = Make(Traditional));
                return _simplified ?? (_simplified = Make(Simplified));
            }
        }

        static Font Make(string[] names)
        {
            try
            {
                // Unity picks the first installed family in the list. The size is 32.
                Font font = Font.CreateDynamicFontFromOSFont(names, 32);
                if (font != null)
                    Core.Log.Debug("Chinese text: using the Windows font " + string.Join(" / ", font.fontNames ?? names) + ".");
                return font;
            }
            catch (Exception e)
            {
                Core.Log.Debug("Chinese text: no Windows Chinese font (" + e.Message + ").");
                return null;
            }
        }

        // Periodic, scene-independent: menus and their font assets come and go.
        internal static void Tick()
        {
            try
            {
                if (!_tried)
                {
                    _tried = true;
                    MakeFallback();
                }
                // A rescan every 3 seconds catches font assets loaded after the last pass. A
                // failed build means no scanning at all.
                if (_fallback == null || Time.unscaledTime < _nextScan) return;

                _nextScan = Time.unscaledTime + 3f;
                foreach (TMP_FontAsset asset in Resources.FindObjectsOfTypeAll<TMP_FontAsset>())
                {
                    // Our own asset is skipped, since adding it to its own fallback table would
                    // make it refer to itself.
                    if (asset == null || asset == _fallback) continue;

                    List<TMP_FontAsset> table = asset.fallbackFontAssetTable;
                    if (table == null)
                    {
                        table = new List<TMP_FontAsset>();
                        asset.fallbackFontAssetTable = table;
                    }
                    // The Contains check keeps repeated scans from adding the fallback twice.
                    if (!table.Contains(_fallback)) table.Add(_fallback);
                }
            }
            catch (Exception e) { Core.Log.Debug("Chinese text fallback: " + e.Message); }
        }
    }
}

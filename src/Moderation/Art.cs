/*
 * Loads the phone's screen art from PNG and JPEG resources embedded in the assembly. Each one is
 * decoded into a texture the first time it is asked for, and the result is kept. A null is kept
 * too for anything absent or undecodable, so each name is tried only once. The static constructor
 * snapshots the assembly's resource names, and Embedded and Get check against that set. IconName
 * and WallpaperName turn phone tabs and wallpaper settings into names for Get. Sprite draws one
 * cell of the games atlas, using texture coordinates looked up in GameArtMap.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using LateJoinPlus.Core;
using UnityEngine;

namespace LateJoinPlus.Moderation
{
    /// Art for the in-game phone's screens. Every asset is embedded into the DLL as a manifest
    /// resource and decoded on first use into a HideAndDontSave Texture2D, then cached. A missing
    /// or corrupt resource is a soft case: Get() returns null and callers fall back to their drawn
    /// icons/background. Missing assets are logged once at static construction.
    internal static class Art
    {
        /// <summary>
        /// Keys are asset names. A null value marks an asset that is missing or failed to decode,
        /// so Get returns null at once without retrying.
        /// </summary>
        private static readonly Dictionary<string, Texture2D> Cache =
            new Dictionary<string, Texture2D>(StringComparer.Ordinal);
        /// <summary>
        /// Bound by reflection on the first decode to ImageConversion.LoadImage(Texture2D, byte[],
        /// bool), then reused for every later asset.
        /// </summary>
        private static Func<Texture2D, byte[], bool, bool> _loadImage;
        private static readonly HashSet<string> Resources;

        /// <summary>
        /// Used only for the startup log. Get accepts any name, including the games atlas
        /// "sprites-games", which this list does not include.
        /// </summary>
        private static readonly string[] Expected =
        {
            "icon-calls", "icon-messages", "icon-gamehub", "icon-settings", "icon-info",
            "icon-adminctrl", "icon-snake", "icon-blocks", "icon-hopper", "icon-bricks",
            "icon-raid", "icon-rally", "icon-loader", "icon-duel", "icon-merge",
            "icon-echo", "icon-flutter", "icon-catch", "wall-dusk", "wall-night",
            "wall-manor", "wall-plain"
        };

        private static string ResourceName(string name)
        {
            // Names starting "wall-" are JPEG and the rest are PNG, e.g. "wall-night" gives
            // "LateJoinPlus.Art.wall-night.jpg". Get repeats this rule inline, so both places must
            // change together.
            return "LateJoinPlus.Art." + name + (name.StartsWith("wall-", StringComparison.Ordinal) ? ".jpg" : ".png");
        }

        internal static bool Embedded(string name) => Resources.Contains(ResourceName(name));

        static Art()
        {
            // Must be filled before the loop below, because Embedded reads it.
            Resources = new HashSet<string>(
                typeof(Art).Assembly.GetManifestResourceNames(),
                StringComparer.Ordinal);
            var missing = new List<string>();
            foreach (string n in Expected)
                if (!Embedded(n)) missing.Add(n);
            if (missing.Count > 0)
                Log.Info("Phone art not embedded; using drawn fallback: " + string.Join(", ", missing) + ".");
        }

        /// The decoded screen art, or null when the asset is unavailable (caller draws).
        internal static Texture2D Get(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            // A cached null also returns here, so an unavailable asset never hits the assembly
            // again.
            if (Cache.TryGetValue(name, out Texture2D tex)) return tex;
            if (!Embedded(name))
            {
                // Remembering the miss keeps later calls for this name on the cache path above.
                Cache[name] = null;
                return null;
            }
            Texture2D t = null;
            try
            {
                string ext = name.StartsWith("wall-", StringComparison.Ordinal) ? ".jpg" : ".png";
                using (Stream s = typeof(Art).Assembly.GetManifestResourceStream("LateJoinPlus.Art." + name + ext))
                {
                    if (s == null) throw new FileNotFoundException();
                    using (var mem = new MemoryStream())
                    {
                        s.CopyTo(mem);
                        // A 2x2 placeholder; LoadImage resizes it to the decoded image, and its
                        // true argument leaves the texture non-readable.
                        t = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                        if (_loadImage == null)
                        {
                            MethodInfo im = Type.GetType("UnityEngine.ImageConversion, UnityEngine.ImageConversionModule", true)
                                .GetMethod("LoadImage", new[] { typeof(Texture2D), typeof(byte[]), typeof(bool) });
                            _loadImage = (Func<Texture2D, byte[], bool, bool>)Delegate.CreateDelegate(
                                typeof(Func<Texture2D, byte[], bool, bool>), im);
                        }
                        // A false result means the bytes could not be decoded. Throwing sends it
                        // to the catch, which destroys the texture and caches null.
                        if (!_loadImage(t, mem.ToArray(), true)) throw new InvalidDataException();
                    }
                }
                t.name = name;
                t.filterMode = FilterMode.Bilinear;
                t.wrapMode = TextureWrapMode.Clamp;
                // Keeps the texture out of the scene, so scene loads don't unload it; it lives as
                // long as the cache.
                t.hideFlags = HideFlags.HideAndDontSave;
            }
            catch (Exception e)
            {
                // Destroys the half-built texture so a failed decode leaves no stray object
                // behind.
                if (t != null) UnityEngine.Object.Destroy(t);
                t = null;
                Log.Warn("Phone art " + name + " is embedded but failed to load (" +
                         e.GetType().Name + "); using drawn fallback.");
            }
            Cache[name] = t;
            return t;
        }

        internal static string IconName(CallPhone.Tab app)
        {
            switch (app)
            {
                case CallPhone.Tab.Calls: return "icon-calls";
                case CallPhone.Tab.Messages: return "icon-messages";
                case CallPhone.Tab.GameHub: return "icon-gamehub";
                case CallPhone.Tab.Settings: return "icon-settings";
                case CallPhone.Tab.Info: return "icon-info";
                case CallPhone.Tab.AdminCtrl: return "icon-adminctrl";
                case CallPhone.Tab.Snake: return "icon-snake";
                case CallPhone.Tab.Blocks: return "icon-blocks";
                case CallPhone.Tab.Hopper: return "icon-hopper";
                case CallPhone.Tab.Bricks: return "icon-bricks";
                case CallPhone.Tab.Raid: return "icon-raid";
                case CallPhone.Tab.Rally: return "icon-rally";
                case CallPhone.Tab.Loader: return "icon-loader";
                case CallPhone.Tab.Duel: return "icon-duel";
                case CallPhone.Tab.Merge: return "icon-merge";
                case CallPhone.Tab.Echo: return "icon-echo";
                case CallPhone.Tab.Flutter: return "icon-flutter";
                case CallPhone.Tab.Catch: return "icon-catch";
            }
            // Tabs without a case have no icon. A null here makes Get return null, and the caller
            // draws instead.
            return null;
        }

        /// The atlas cells for the merge game's tier sprites, low to high.
        internal static readonly string[] MergeSprites =
        {
            "merge/tier0", "merge/tier1", "merge/tier2", "merge/tier3", "merge/tier4", "merge/tier5",
            "merge/tier6", "merge/tier7", "merge/tier8", "merge/tier9", "merge/tier10"
        };

        /// The catch game's treasure settings, low to high.
        internal static readonly string[] CatchSprites =
        {
            "catch/coin", "catch/cup", "catch/gem", "catch/ingot"
        };

        /// Echo's four panels.
        internal static readonly string[] EchoSprites =
        {
            "echo/up", "echo/right", "echo/down", "echo/left"
        };

        /// Draw one cell of the games atlas (sprites-games), aspect-locked and centred in rect.
        /// Returns false when the atlas or the cell's region is unavailable so the caller draws
        /// its primitive shapes instead.
        internal static bool Sprite(string name, Rect rect, Color tint, bool flipX = false, bool stretch = false)
        {
            if (!GameArtMap.Regions.TryGetValue(name, out Rect uv)) return false;
            // Starting at xMax with a negative width mirrors the cell, which is why the aspect
            // below uses Abs.
            if (flipX) uv = new Rect(uv.xMax, uv.y, -uv.width, uv.height);
            Texture2D atlas = Get("sprites-games");
            if (atlas == null) return false;
            // Outside Repaint nothing is drawn, but true still tells the caller not to draw its
            // fallback shapes.
            if (Event.current == null || Event.current.type != EventType.Repaint) return true;
            if (!stretch)
            {
                // The cell's own aspect, so a lens comes out round and a head comes out upright.
                float ar = Mathf.Abs(uv.width / uv.height) * atlas.width / atlas.height;
                // Example: a uv cell 0.1 wide by 0.2 high on a 1024x512 atlas gives ar = 0.5 × 2 =
                // 1. In a 200x100 rect, w = min(200, 100) = 100 and h = 100, a centred square.
                float w = Mathf.Min(rect.width, rect.height * ar), h = w / ar;
                rect = new Rect(rect.center.x - w / 2f, rect.center.y - h / 2f, w, h);
            }
            Color before = GUI.color;
            try
            {
                // The tint multiplies whatever GUI colour is current. The finally restores it so
                // an exception can't leave later GUI tinted.
                GUI.color = before * tint;
                GUI.DrawTextureWithTexCoords(rect, atlas, uv);
            }
            finally { GUI.color = before; }
            return true;
        }

        internal static string WallpaperName(ModConfig.PhoneWallpaper choice)
        {
            switch (choice)
            {
                case ModConfig.PhoneWallpaper.Night: return "wall-night";
                case ModConfig.PhoneWallpaper.Manor: return "wall-manor";
                case ModConfig.PhoneWallpaper.Plain: return "wall-plain";
            }
            // Dusk and any value without a case above both get the dusk wallpaper.
            return "wall-dusk";
        }
    }
}

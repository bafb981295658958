using System;
using System.Globalization;
using System.Linq;
using BepInEx.Configuration;

namespace LateJoinPlus.Core
{
    /// <summary>
    /// Text lookup and the display language. Code passes English text through here: T for text
    /// shown to this player, N for English that is sent to others or stored, Remote for such text
    /// received from a peer. This build ships no translation catalogue, so every text shows in its
    /// English.
    /// </summary>
    internal static class L
    {
        /// <summary>
        /// "auto" first, then the languages the code itself names; CjkFont keys on the two Chinese
        /// codes.
        /// </summary>
        internal static readonly (string Code, string Name)[] Languages =
        {
            ("auto", "Same as the game"),
            ("en", "English"),
            ("zh-CN", "简体中文"),
            ("zh-TW", "繁體中文"),
        };

        /// <summary>
        /// Null until Bind runs; the menu then shows no language picker.
        /// </summary>
        internal static ConfigEntry<string> Setting { get; private set; }

        internal static void Bind(ConfigFile cfg)
        {
            Setting = cfg.Bind("Display", "Language", "auto",
                "Language of LateJoinPlus's menu and panels: auto (the game's language), en, zh-CN or zh-TW.");
        }

        /// <summary>
        /// The chosen language's code. "auto", or a code not in Languages, follows the game's
        /// language, read as the UI culture the game runs under; any language but Chinese reads as
        /// English.
        /// </summary>
        internal static string Code
        {
            get
            {
                string chosen = Setting?.Value;
                if (chosen != "auto" && Languages.Any(l => l.Code == chosen)) return chosen;
                var game = CultureInfo.CurrentUICulture.Name;
                if (!game.StartsWith("zh", StringComparison.OrdinalIgnoreCase)) return "en";
                return game.Contains("Hant") || game.EndsWith("TW") || game.EndsWith("HK") || game.EndsWith("MO") ? "zh-TW" : "zh-CN";
            }
        }

        internal static string T(string english) => english;

        internal static string N(string english) => english;

        internal static string F(string format, params object[] args) => string.Format(T(format), args);

        // Formatted in English with the invariant culture, so every reader sees the same numbers.
        internal static string NF(string format, params object[] args) =>
            string.Format(CultureInfo.InvariantCulture, N(format), args);

        internal static string Remote(string text) => text ?? "";
    }
}

using System;
using System.Globalization;
using System.Linq;
using BepInEx.Logging;
using LateJoinPlus.Core;
using UnityEngine.StandIn;
using Xunit;

namespace LateJoinPlus.Tests
{
    // The rules of the text lookup (L), untrusted-text cleaning (SafeText) and the log queue (SafeLogging).
    public class CoreTextTests
    {
        [Fact]
        public void LShowsEnglishFormatsNumbersAndFollowsTheLanguageSetting()
        {
            World.Start();
            var culture = CultureInfo.CurrentCulture;
            var ui = CultureInfo.CurrentUICulture;
            try
            {
                CultureInfo.CurrentCulture = new CultureInfo("de-DE");
                Assert.Equal("Kick", L.T("Kick"));
                Assert.Equal("Kick", L.N("Kick"));
                // Shown text follows the player's culture; text sent to others reads the same everywhere.
                Assert.Equal("1,5 of 2", L.F("{0} of {1}", 1.5, 2));
                Assert.Equal("1.5 of 2", L.NF("{0} of {1}", 1.5, 2));
                Assert.Equal("", L.Remote(null));

                L.Setting.Value = "zh-TW";
                Assert.Equal("zh-TW", L.Code);
                // "auto" and unknown codes follow the game's language; anything but Chinese is English.
                foreach (var (setting, game, code) in new[] { ("auto", "zh-Hant-TW", "zh-TW"), ("auto", "zh-HK", "zh-TW"),
                             ("xx", "zh-CN", "zh-CN"), ("auto", "fr-FR", "en") })
                {
                    L.Setting.Value = setting;
                    CultureInfo.CurrentUICulture = new CultureInfo(game);
                    Assert.Equal(code, L.Code);
                }
            }
            finally
            {
                CultureInfo.CurrentCulture = culture;
                CultureInfo.CurrentUICulture = ui;
                L.Setting.Value = "auto";
            }
        }

        [Fact]
        public void SafeTextCleansNamesAndNeverSplitsACharacter()
        {
            Assert.Equal("Evil Name", SafeText.Name("<b>Evil\u0007Name</b>", 3, out int odd));
            Assert.Equal(1, odd);
            // Invisible characters and a lone surrogate half are dropped and counted.
            Assert.Equal("Ab", SafeText.Name("A\u200B\uD800b", 3, out odd));
            Assert.Equal(2, odd);
            Assert.Equal("#3", SafeText.Name(" <i></i> ", 3, out _));
            Assert.Equal("?", SafeText.Name(null, 0, out _));
            // A long name is cut to max with "…", backing off rather than halving the emoji.
            string cut = SafeText.Name(new string('a', 62) + "😀😀", 3, out _, 64);
            Assert.Equal(new string('a', 62) + "…", cut);
            Assert.Equal("ab", SafeText.Cut("ab😀", 3));

            Func<string, float> width = s => s.Length;
            Assert.Equal("abcdef", SafeText.Fit("abcdef", 6, width));
            Assert.Equal("abc…", SafeText.Fit("abcdef", 4, width));
            Assert.Equal("", SafeText.Fit("abcdef", 0, width));
        }

        [Fact]
        public void SafeLoggingWritesQueuedLinesInOrderAHundredAFrame()
        {
            World.Hosting();
            World.Frames(0.1f);
            var log = World.LogFrom();
            string[] Ours() => log().Where(l => l.StartsWith("[LateJoinPlus] queued ")).ToArray();
            for (int i = 0; i < 150; i++) Log.Info("queued " + i);
            Assert.Empty(Ours());
            Loop.Frame();
            Assert.Equal(Enumerable.Range(0, 100).Select(i => "[LateJoinPlus] queued " + i), Ours());
            SafeLogging.Flush(true);
            Assert.Equal(150, Ours().Length);
            Assert.Equal("[LateJoinPlus] queued 149", Ours().Last());

            // A source not attached yet drops the line; without the runner a line is written at once.
            SafeLogging.Enqueue(null, LogLevel.Info, "queued never");
            SafeLogging.RunnerExists = false;
            try { Log.Info("queued at once"); }
            finally { SafeLogging.RunnerExists = true; }
            Assert.Equal("[LateJoinPlus] queued at once", Ours().Last());
            SafeLogging.Flush(true);
            Assert.DoesNotContain("[LateJoinPlus] queued never", log());
        }
    }
}

using BepInEx.Bootstrap;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.IO;
using UnityEngine;
using LateJoinPlus.Core;
using static LateJoinPlus.Core.ModConfig;
using static LateJoinPlus.Moderation.Ui;

namespace LateJoinPlus.Moderation
{
    /// <summary>Main-menu pop-up shown when a mod that conflicts with LateJoinPlus is
    /// installed. RepoCasino spawns a shop room that players without it cannot load, so
    /// they are sent to the menu (InstantiateFailed); SharePermissions turns LateJoinPlus
    /// features off. Covers the case where the preloader did not catch it, so the
    /// problem and the fix can be explained.</summary>
    internal static class ConflictPopup
    {
        /// <summary>Turns a key from the conflict table into its English text, marked for
        /// the catalog with L.N. Unknown keys come back unchanged.</summary>
        internal static string TextKey(string key)
        {
            // Keys not listed here fall through and come back unchanged, so a new table key shows
            // as its raw key until a case is added.
            switch (key)
            {
                case "casino.what":
                    return L.N("Its casino room spawns in every shop, and players who don't have RepoCasino are sent back to the main menu. Choose one mod before playing.");
                case "casino.why":
                    return L.N("LateJoinPlus lets anyone join, mods or not, and the game throws out every player whose game is missing a room the host spawns. RepoCasino's room only exists for players who have it, so the two mods cannot run together.");
                case "casino.technical":
                    return L.N("Patches LevelGenerator.Start to spawn 'Module - Shop - Casino' through REPOLib; the game sends a player missing that prefab to the menu (MultiplayerPool.InstantiateFailed). Bug reports #24, #28.");
                case "sp.what":
                    return L.N("Both mods run moderation, calls and lobby protection. SharePermissions turns parts of LateJoinPlus off, the phone included.");
                case "restart":
                    return L.N("Pick one mod. The other stays installed but does not load. Save your choice, then start the game again from r2modman.");
                case "exclusive":
                    return L.N("This mod cannot run together with LateJoinPlus. Choose which mod to use.");
                case "loader":
                    return L.N("The preloader holds this mod back, or LateJoinPlus starts with all features off, including late joining.");
                case "sp.technical":
                    return L.N("SharePermissions changes LateJoinPlus runtime switches and removes its patches and call hooks. The preloader keeps SharePermissions from loading, or LateJoinPlus starts with all features off, including late joining.");
            }
            return key;
        }


        /// <summary>
        /// Filled once, when the main-menu check runs. Measure and Draw index it in step with
        /// modHeights, so it must not change while the pop-up is open.
        /// </summary>
        static readonly List<Found> Shown = new List<Found>();

        sealed class Found
        {
            public string Name;
            public Conflict Entry;
        }

        internal static bool IsOpen { get; private set; }
        private enum Action
        {
            None,
            KeepLateJoinPlus,
            KeepOther,
            Quit
        }

        /// <summary>
        /// Buttons only record a choice here. Tick carries it out once and resets it to None, so a
        /// click saves or quits a single time, outside the GUI event.
        /// </summary>
        static Action _pending = Action.None;
        static Conflict _pendingOther;
        static float _quitAt;   // >0: saved, closing at this time
        static bool _saveFailed;
        static bool _checked;
        static float _nextLook;

        internal const float ClosingSeconds = 4f;

        internal static Rect LastPanel;
        internal static float LastBottom;
        internal static float LastScale;

        internal static bool Required(string guid)
        {
            // Matches the GUID case-insensitively, unlike the Chainloader.PluginInfos lookups in
            // BlocksPlay and Look.
            return Conflicts.Any(e => string.Equals(e.Guid, guid, StringComparison.OrdinalIgnoreCase));
        }

        internal static string PackageVersion(BepInEx.PluginInfo info)
        {
            try
            {
                // Walk up from the DLL, at most three folders and not past "plugins", looking
                // for the Thunderstore manifest; otherwise fall back to the plugin's own version.
                string dir = Path.GetDirectoryName(info.Location);
                // Checks the DLL's own folder first. It stops after checking "plugins" itself or
                // after three folders. Example: plugins/Pack/Mod.dll checks plugins/Pack, then
                // plugins, then stops.
                for (int i = 0; i < 3 && !string.IsNullOrEmpty(dir); i++, dir = Path.GetDirectoryName(dir))
                {
                    string manifest = Path.Combine(dir, "manifest.json");
                    if (File.Exists(manifest))
                    {
                        Match m = Regex.Match(File.ReadAllText(manifest), "\"version_number\"\\s*:\\s*\"([^\"]+)\"");
                        if (m.Success) return m.Groups[1].Value;
                    }
                    if (string.Equals(Path.GetFileName(dir), "plugins", StringComparison.OrdinalIgnoreCase)) break;
                }
            }
            catch { }
            return info.Metadata.Version.ToString();
        }

        /// <summary>True while the pop-up is open, a conflicting mod is loaded, or an
        /// Ask-mode conflict has not been checked on the main menu yet.</summary>
        internal static bool BlocksPlay
        {
            get
            {
                if (IsOpen) return true;
                foreach (Conflict c in Conflicts)
                {
                    // A loaded conflicting mod blocks play even after a choice is saved, because
                    // the choice only applies on the next start.
                    if (Chainloader.PluginInfos.ContainsKey(c.Guid)) return true;
                    // An Ask-mode conflict is only checked once the game is far enough up to
                    // show the menu. Until that check has run, play is blocked, so nobody
                    // joins a map the pop-up may still close.
                    if (c.Mode == "Ask" && !_checked) return true;
                }
                return false;
            }
        }

        /// <summary>Every loaded conflicting mod, plus each Ask-mode entry. A loaded mod set
        /// to Keep LateJoinPlus means the preloader block did not hold, which gets logged.</summary>
        static List<Found> Look()
        {
            var found = new List<Found>();
            foreach (Conflict c in Conflicts)
            {
                BepInEx.PluginInfo info;
                if (Chainloader.PluginInfos.TryGetValue(c.Guid, out info))
                {
                    found.Add(new Found { Name = c.Name + " " + PackageVersion(info), Entry = c });
                    // Warns when either the table mode or the saved setting says Keep
                    // LateJoinPlus.
                    if ((c.Mode == "KeepLateJoinPlus" || c.Setting.Value == "KeepLateJoinPlus"))
                        Log.Warn(c.Name + " loaded despite Keep LateJoinPlus: the preloader block did not hold. Choose one mod and restart.");
                }
                else if (c.Mode == "Ask")
                {
                    // Ask mode lists the mod even when it did not load, so a choice gets made.
                    found.Add(new Found { Name = c.Name, Entry = c });
                }
            }
            return found;
        }

        internal static void Tick()
        {
            // Handled before the close timer and the IsOpen return, so a choice made while the
            // pop-up is open still runs.
            if (_pending != Action.None)
            {
                Action go = _pending;
                _pending = Action.None;
                if (go == Action.Quit) Quit();
                else SaveChoice(go == Action.KeepOther);
            }

            if (_quitAt > 0f && Time.realtimeSinceStartup >= _quitAt)
            {
                Application.Quit();
            }

            if (IsOpen)
            {
                // Runs every tick while the pop-up is up and returns early, so the menu check
                // below never runs again while it is open.
                GameCursor.Free(0.2f);
                return;
            }

            // Look twice a second until the main menu is the current level and active.
            if (_checked || Time.unscaledTime < _nextLook) return;
            _nextLook = Time.unscaledTime + 0.5f;
            try
            {
                RunManager runManager = RunManager.instance;
                MenuPageMain mainMenu = runManager != null && runManager.levelCurrent != null
                    && runManager.levelCurrent == runManager.levelMainMenu
                    ? MenuPageMain.instance : null;
                // Not on the main menu yet: _checked stays false, so the check is tried again in
                // half a second.
                if (mainMenu == null || !mainMenu.gameObject.activeInHierarchy) return;

                // Set before Look, so the check runs at most once per session. If nothing is
                // found, the pop-up never opens and the Ask-mode block in BlocksPlay is lifted.
                _checked = true;
                Shown.Clear();
                Shown.AddRange(Look());
                if (Shown.Count > 0)
                {
                    IsOpen = true;
                    Log.Info("[Conflicts] Asked what to do about: " + string.Join(", ", Shown.Select(f => f.Name)) + ".");
                }
            }
            catch (Exception e)
            {
                // No answer (game not ready, API change): stop looking instead of failing
                // again every half second.
                _checked = true;
                Log.Warn("[Conflicts] The mod conflict check failed, so no choice was shown: " + e.GetType().Name + ": " + e.Message);
            }
        }

        /// <summary>Closes the game. Saves nothing: the choice only gets saved by the
        /// Keep buttons.</summary>
        static void Quit()
        {
            Log.Info("[Conflicts] Quit chosen with conflicting mods: " + string.Join(", ", Shown.Select(f => f.Name)) + ".");
            Application.Quit();
        }

        /// <summary>Records the choice and schedules the game to close. The mods cannot be
        /// loaded or removed while the game runs, so the change applies on the next start
        /// from r2modman: the game stays on this pop-up for a few seconds, then closes.</summary>
        static void SaveChoice(bool keepOther)
        {
            // Keep other saves only the clicked mod's entry. Keep LateJoinPlus saves every shown
            // entry at once.
            Conflict[] chosen = keepOther ? new[] { _pendingOther } : Shown.Select(f => f.Entry).ToArray();
            // With no entries, or no clicked mod, this returns without setting _saveFailed. The
            // pop-up stays open with its buttons live.
            if (chosen.Length == 0 || chosen.Any(e => e == null)) return;
            if (SaveConflicts(chosen, keepOther))
            {
                _quitAt = Time.realtimeSinceStartup + ClosingSeconds;
            }
            else
            {
                _saveFailed = true;
            }
        }

        internal static string ClosingText(float quitAt)
        {
            return L.F("Saved. The game closes in {0}... Your choice applies the next time you start it from r2modman.",
                Mathf.Max(1, Mathf.CeilToInt(quitAt - Time.realtimeSinceStartup)));
        }

        static float S { get { return Ui.S; } }

        const float W = 860f;
        const float Pad = 26f;

        /// <summary>Panel height in game pixels, plus each mod's own height. The panel holds
        /// one block per mod, so its height has to come from the text at this width.</summary>
        static float Measure(out float[] modHeights)
        {
            // Heights are in unscaled panel units. ParagraphHeight takes and returns screen
            // pixels, hence the width times S and the result divided by S.
            float width = W - Pad * 2f;
            // 70 is Pad 26 plus the 44-unit title row used by Draw.
            float h = 70f;
            h += Ui.ParagraphHeight(Intro(), 15f, width * S) / S + 12f;
            int n = Shown.Count;
            modHeights = new float[n];
            for (int i = 0; i < n; i++)
            {
                // 14 units of inner margin on each side. Draw places the text at x = 40, which is
                // Pad plus 14.
                float w = width - 28f;
                // Mirrors the steps in Draw: 12 top gap plus 24 name row, text gaps, 46 button row
                // and 12 bottom gap. A step added to Draw must be added here too, or the blocks
                // overlap.
                modHeights[i] = 36f + Ui.ParagraphHeight(What(Shown[i]), 14f, w * S) / S + 6f
                    + WhyHeight(Shown[i], w) + Ui.ParagraphHeight(Technical(Shown[i]), 12f, w * S) / S + 12f + 46f + 12f;
                h += modHeights[i] + 10f;
            }
            h += Ui.ParagraphHeight(Note(), 13f, width * S) / S + 18f;
            h += Pad;
            return h;
        }

        static string Intro()
        {
            return Shown.Count == 1
                ? L.T("This mod doesn't work with LateJoinPlus:")
                : L.T("These mods don't work with LateJoinPlus:");
        }

        static string Note()
        {
            if (_quitAt > 0f) return ClosingText(_quitAt);
            if (_saveFailed) return L.T("Could not save the choice. Check the config file and try again.");
            return L.T("Choose one mod. Both stay installed. This game will close.");
        }

        static string What(Found f)
        {
            // The table holds a key; TextKey gives its English text and L.T translates it.
            return L.T(TextKey(f.Entry.What));
        }

        static string Technical(Found f)
        {
            return L.T("Technical:") + " " + L.T(TextKey(f.Entry.Technical));
        }

        static string Why(Found f)
        {
            return string.IsNullOrEmpty(f.Entry.Why) ? null
                : "<color=#f2c94c>" + L.T("Why it can't work:") + "</color> " + L.T(TextKey(f.Entry.Why));
        }

        static float WhyHeight(Found f, float width)
        {
            string text = Why(f);
            return text == null ? 0f : Ui.ParagraphHeight(text, 13f, width * S) / S + 6f;
        }

        internal static void Draw()
        {
            if (!IsOpen || Event.current == null) return;
            Color orig = GUI.color;
            Matrix4x4 origMatrix = GUI.matrix;
            int origDepth = GUI.depth;
            // Identity matrix so Screen.width and Screen.height map straight to GUI pixels. The
            // original matrix is restored in finally.
            GUI.matrix = Matrix4x4.identity;
            GUI.color = Color.white;
            // A lower depth draws on top, keeping the pop-up over the menu's own GUI.
            GUI.depth = -110;

            try
            {
            // Clearing Override first makes the first measure use the normal scale.
            Ui.Override = 0f;
            float H = Measure(out _);
            // The scale fits the panel with 12 px to spare on each side. Example: an 800 px wide
            // screen gives (800 - 24) / 860 ≈ 0.90.
            float scale = Mathf.Min(new[] { Ui.S, (Screen.width - 24f) / W, (Screen.height - 24f) / H });
            Ui.Override = scale < Ui.S ? scale : 0f;
            // Measured again at the applied scale, because wrapping and the line count change with
            // it.
            H = Measure(out float[] modHeights);
            float left = Mathf.Round((Screen.width - W * S) / 2f);
            float top = Mathf.Round((Screen.height - H * S) / 2f);

            // Converts panel units to screen pixels, relative to the centred panel.
            Rect R(float x, float y, float pw, float ph) { return new Rect(left + x * S, top + y * S, pw * S, ph * S); }

            // Full-screen dim behind the panel, so the pop-up is the only thing to notice.
            Ui.Line(new Rect(0f, 0f, Screen.width, Screen.height), new Color(0f, 0f, 0f, 0.55f));

            Rect panel = R(0f, 0f, W, H);
            Ui.Panel(panel, new Color(0.06f, 0.05f, 0.04f, 0.97f), Ui.Alpha(Orange, 0.75f), 14f, 2f);

            float width = W - Pad * 2f;
            float y = Pad;
            Ui.Label(R(Pad, y, width, 34f), L.T("Mod conflict").ToUpperInvariant(), Pad, Orange, TextAnchor.MiddleLeft, true);
            Ui.Label(R(Pad, y, width, 34f), "LateJoinPlus", 13f, Muted, TextAnchor.MiddleRight);
            y += 44f;

            float introH = Ui.ParagraphHeight(Intro(), 15f, width * S) / S;
            Ui.Paragraph(R(Pad, y, width, introH + 4f), Intro(), 15f, Text);
            y += introH + 12f;

            for (int i = 0; i < modHeights.Length; i++)
            {
                Found f = Shown[i];
                Ui.Panel(R(Pad, y, width, modHeights[i]), new Color(1f, 1f, 1f, 0.04f), Ui.Alpha(Orange, 0.30f), 10f, 1f);
                float iw = width - 28f;
                float iy = y + 12f;
                Ui.Label(R(40f, iy, iw, 24f), Ui.Fit(f.Name, 17f, iw * S, true), 17f, Yellow, TextAnchor.MiddleLeft, true);
                iy += 24f;

                float whatH = Ui.ParagraphHeight(What(f), 14f, iw * S) / S;
                Ui.Paragraph(R(40f, iy, iw, whatH + 4f), What(f), 14f, Text);
                iy += whatH + 6f;

                string why = Why(f);
                if (why != null)
                {
                    // WhyHeight includes the 6-unit gap, so the gap is taken off to get the text
                    // height.
                    float whyH = WhyHeight(f, iw) - 6f;
                    Ui.Paragraph(R(40f, iy, iw, whyH + 4f), why, 13f, Text);
                    iy += whyH + 6f;
                }

                float techH = Ui.ParagraphHeight(Technical(f), 12f, iw * S) / S;
                Ui.Paragraph(R(40f, iy, iw, techH + 4f), Technical(f), 12f, Muted);
                iy += techH + 12f;

                float gap = 12f;
                float bw = (iw - gap * 2f) / 3f;
                // Once the choice is saved and closing has started, every button is disabled.
                bool live = _quitAt == 0f;
                // Each button id carries the entry key, so rows for different mods keep separate
                // button state.
                if (Ui.Button(R(40f, iy, bw, 46f), L.T("Keep LateJoinPlus"), Yellow, 15f, false, live, "conflict:ljp:" + f.Entry.Key))
                {
                    _pending = Action.KeepLateJoinPlus;
                }
                if (Ui.Button(R(40f + bw + gap, iy, bw, 46f), L.F("Keep {0}", f.Entry.Name), Text, 15f, false, live, "conflict:other:" + f.Entry.Key))
                {
                    _pendingOther = f.Entry;
                    _pending = Action.KeepOther;
                }
                if (Ui.Button(R(40f + (bw + gap) * 2f, iy, bw, 46f), L.T("Quit game").ToUpperInvariant(), Red, 15f, false, live, "conflict:quit:" + f.Entry.Key))
                {
                    _pending = Action.Quit;
                }
                y += modHeights[i] + 10f;
            }

            float noteH = Ui.ParagraphHeight(Note(), 13f, width * S) / S;
            Ui.Paragraph(R(Pad, y, width, noteH + 4f), Note(), 13f, _quitAt > 0f ? Yellow : Muted);
            y += noteH + 18f;

            LastPanel = panel;
            LastBottom = top + y * S;
            LastScale = S;
            // Runs after the buttons have had the event, so clicks do not reach the menu behind
            // the pop-up.
            if (Event.current.type == EventType.MouseDown) Event.current.Use();
            GameCursor.Draw();
            }
            catch (Exception e)
            {
                Log.Debug("Conflict pop-up: " + e.Message);
            }
            finally
            {
                // Reset even after an exception, so the shrink does not leak into other UI and GUI
                // state is restored.
                Ui.Override = 0f;
                GUI.color = orig;
                GUI.matrix = origMatrix;
                GUI.depth = origDepth;
            }
        }
    }

    internal static class CapsInfo
    {
        /// <summary>
        /// Default leaves out Admin, StartRun, StartSetting and AdminMenu.
        /// </summary>
        internal const Caps All     = Caps.Kick | Caps.Ban | Caps.BlockList | Caps.Notes | Caps.Calls | Caps.RunControl | Caps.Admin | Caps.StartRun | Caps.StartSetting | Caps.AdminMenu;
        internal const Caps Default = Caps.Kick | Caps.Ban | Caps.BlockList | Caps.Notes | Caps.Calls | Caps.RunControl;

        internal static readonly (Caps Bit, string Name, string Detail)[] List = {
            (Caps.Kick,       "Kicking",       "Remove a player (they can rejoin)."),
            (Caps.Ban,        "Banning",       "Ban a player from this lobby."),
            (Caps.BlockList,  "Block List",    "Ban and block from all your lobbies, or unblock."),
            (Caps.Notes,      "Notes",         "Add and delete notes on players."),
            (Caps.Calls,      "Calls",         "Ring players and bring them into a private call."),
            (Caps.RunControl,  "Run control",  "Start the run, call off the countdown, send everyone back to the lobby."),
            (Caps.Admin,       "Admin",        "Use the Admin page: heal, revive, teleport, spawn, upgrades, money and levels. The host's game carries it out."),
            (Caps.StartSetting, "Start setting", "Change Only Staff Start on the Admin page."),
            (Caps.StartRun,   "Truck & extract", "Start the truck, press the shop checkout and the extraction button (BigFriendlyButton) when the host lets only moderators do it (Lobby Guard > OnlyStaffStart)."),
            (Caps.AdminMenu,  "Admin Menu",    "Use RepoAdminMenu's own menu when the host has it; the host's game carries out its actions."),
        };

        internal static string Short(Caps caps)
        {
            // Only bits inside All count, so unknown bits neither prevent "all" nor appear in the
            // list.
            if ((caps & All) == All) return "all permissions";
            if ((caps & All) == 0) return "no permissions";
            // Partial sets are named in List order, not in bit order.
            return string.Join(", ", List.Where(c => (caps & c.Bit) != 0).Select(c => c.Name));
        }

        /// <summary>Short(), with the names drawn from the catalog through L.T so a localized
        /// grant screen says "all permissions" and "no permissions" in the game's language.</summary>
        internal static string Shown(Caps caps)
        {
            if ((caps & All) == All) return L.T("all permissions");
            if ((caps & All) == 0) return L.T("no permissions");
            return string.Join(", ", List.Where(c => (caps & c.Bit) != 0).Select(c => L.T(c.Name)));
        }
    }
}

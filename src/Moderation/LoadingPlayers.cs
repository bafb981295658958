/*
 * Draws a players panel over the loading screen with Unity's immediate-mode GUI, and handles
 * clicks on its buttons. Draw first checks Wanted. It then has Rows sort each player into a rank
 * for the current wait phase, packs the rows and the wait timers into a View, and hands that to
 * Layout. Layout runs the same geometry on Repaint, to paint, and on a left MouseDown, to
 * hit-test, so clicks land on the rectangles that were painted. The per-player kick/ban/block
 * buttons and the retry/lobby pair share one two-click confirmation slot (_armedActor, _armedHow,
 * _armedUntil). The cached styles, the smoothed voice levels and the last panel edges persist
 * between calls.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using HarmonyLib;
using LateJoinPlus.Core;
using LateJoinPlus.Guard;
using LateJoinPlus.Menu;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace LateJoinPlus.Moderation
{
    // The players panel drawn over the loading screen for the host and for moderators
    // who may kick, ban or block: who the level is waiting on, how far each player has
    // got, their voice volume, and buttons to remove them.
    internal static class LoadingPlayers
    {
        /// <summary>
        /// Reads the avatar's levelAnimationCompleted field. Once a generated level is up, Rows
        /// uses it to tell a ready player from one who is still settling in.
        /// </summary>
        static readonly HarmonyLib.AccessTools.FieldRef<PlayerAvatar, bool> AnimationDone
            = HarmonyLib.AccessTools.FieldRefAccess<PlayerAvatar, bool>("levelAnimationCompleted");
        static readonly Color Cyan = new Color(0.37f, 0.84f, 1f);
        static readonly Color Gold = new Color(1f, 0.85f, 0.29f);
        static readonly Color Amber = new Color(1f, 0.67f, 0.2f);
        static readonly Color Green = new Color(0.37f, 0.88f, 0.48f);
        static readonly Color SoftGreen = new Color(0.55f, 0.8f, 0.6f);
        static readonly Color Grey = new Color(0.62f, 0.66f, 0.7f);
        static readonly Color Red = new Color(1f, 0.42f, 0.42f);
        static readonly Color DarkRed = new Color(0.6f, 0.1f, 0.1f);
        /// <summary>
        /// Stays -1 until Styles first runs. Text offsets its shadow by at least one pixel, so the
        /// unset value still gives a one-pixel shadow.
        /// </summary>
        static float _scale = -1f;
        /// <summary>
        /// The voice level last displayed for each actor number. Smoothed keeps it so a meter falls
        /// gradually instead of flickering.
        /// </summary>
        static readonly Dictionary<int, float> ShownLevel = new Dictionary<int, float>();
        /// <summary>
        /// Starting at -10 keeps Showing false until the first repaint.
        /// </summary>
        internal static float DrawnAt = -10f;
        /// <summary>
        /// True for a quarter second after the last repaint of the panel. A panel painted at 12.00
        /// s still counts as showing at 12.20 s but not at 12.30 s.
        /// </summary>
        internal static bool Showing => Time.unscaledTime - DrawnAt < 0.25f;
        /// <summary>
        /// Holds the peak and decays it by 2 per second, never dropping below the live level. A
        /// missing entry reads as 0. Example: shown 0.8, live 0 and a 0.1 s frame gives max(0, 0.8
        /// - 0.2) = 0.6.
        /// </summary>
        static float Smoothed(int actor, float level)
        {
            float shown;
            ShownLevel.TryGetValue(actor, out shown);
            shown = Mathf.Max(level, shown - Time.unscaledDeltaTime * 2f);
            ShownLevel[actor] = shown;
            return shown;
        }

        // The edges of the last drawn panel.
        internal static float PanelRight;
        static float PanelBottom;

        /// <summary>
        /// Built lazily by Styles and shared by every draw call. Text changes their colour for a
        /// moment and then puts it back.
        /// </summary>
        static GUIStyle _title, _row, _small, _smallRight, _button;
        static Texture2D _white;

        /// <summary>
        /// Every condition must hold: the config switch exists and is on, we are in a room, the hub
        /// is enabled, and the loading UI is active. After that, the host always qualifies, and a
        /// moderator qualifies only in moderator view with at least one of the kick, ban or
        /// block-list capabilities.
        /// </summary>
        static bool Wanted()
        {
            if (ModConfig.LoadingScreenPlayers == null || !ModConfig.LoadingScreenPlayers.Value
                || !PhotonNetwork.InRoom || !Hub.Enabled)
                return false;

            LoadingUI loading = LoadingUI.instance;
            if (loading == null || !loading.gameObject.activeInHierarchy)
                return false;

            return PhotonNetwork.IsMasterClient
                || (Hub.ModeratorView && (Hub.May(Caps.Kick) || Hub.May(Caps.Ban) || Hub.May(Caps.BlockList)));
        }

        /// <summary>
        /// Whether the panel was painted while wanted, so the hidden branch releases the cursor
        /// once rather than on every event.
        /// </summary>
        static bool _shown;
        static bool _logged;
        /// <summary>
        /// Zero means nothing is armed. RetryArmed marks the retry/lobby pair instead of a player.
        /// _armedHow names which button of the row or pair is waiting for its second click.
        /// </summary>
        static int _armedActor;
        static string _armedHow;
        static float _armedUntil;
        const int RetryArmed = -1;
        /// <summary>
        /// How long an armed button waits for its confirming click before it disarms.
        /// </summary>
        const float ConfirmSeconds = 3f;

        /// <summary>
        /// Takes the current IMGUI event and does nothing without one.
        /// </summary>
        internal static void Draw()
        {
            Event e = Event.current;
            if (e == null) return;

            bool wanted;
            // Any exception while deciding counts as not wanted, so the panel hides rather than
            // throwing in the GUI pass.
            try { wanted = Wanted(); }
            catch { wanted = false; }

            if (!wanted)
            {
                // Put the cursor back once the panel is no longer shown.
                if (_shown && e.type == EventType.Repaint)
                {
                    // The reset happens on a Repaint only, so it runs once. Clearing _logged lets
                    // the next showing log again, and clearing _armedActor drops any pending
                    // confirmation.
                    _shown = false;
                    _logged = false;
                    _armedActor = 0;
                    GameCursor.Release();
                }
                return;
            }

            // Only Repaint and a left MouseDown are handled, so a click registers on the
            // frame it lands.
            bool repaint = e.type == EventType.Repaint;
            bool click = e.type == EventType.MouseDown && e.button == 0;
            // Layout, key and mouse-up events return here untouched and stay with the game.
            if (!repaint && !click) return;

            try
            {
                if (repaint)
                {
                    _shown = true;
                    // Freeing the cursor on each repaint keeps it free for as long as the panel is
                    // painted. GameCursor.Release in the hidden branch undoes this.
                    GameCursor.Free(0.1f);
                }

                int results, loading, ready;
                // Rows are rebuilt on every handled event, so a click hit-tests against row
                // positions computed from the current room state.
                List<Row> rows = Rows(out results, out loading, out ready);
                if (repaint && !_logged)
                {
                    // Once per stretch the panel is up.
                    _logged = true;
                    ModLog.Moderators("Loading screen: " + rows.Count + " player(s) ("
                        + results + " on the results screen, " + loading + " loading, "
                        + ready + " ready); the players panel is up.");
                }
                bool host = PhotonNetwork.IsMasterClient;
                Room room = PhotonNetwork.CurrentRoom;
                // Several values are zeroed by role or phase. Only the host gets results-wait time
                // and the Stuck and Retry flags, so other moderators never see those buttons.
                // BuildTook is 0 while players are loading the level, so the note shows the load
                // wait instead.
                View view = new View
                {
                    Rows = rows,
                    Results = results,
                    Loading = loading,
                    Ready = ready,
                    Host = host,
                    MaxPlayers = room != null ? room.MaxPlayers : 0,
                    ResultsWait = host ? LevelUnstick.WaitedSeconds : 0f,
                    LoadWait = LevelUnstick.LoadingLevel ? LevelUnstick.LoadWaitedSeconds : 0f,
                    BuildTook = LevelUnstick.LoadingLevel ? 0 : LevelBuild.TookSeconds,
                    BuildStalled = LevelBuild.StalledSeconds,
                    BuildNames = LevelBuild.HoldingNames,
                    Warn = LevelUnstick.WarnSeconds,
                    Stuck = host && LevelUnstick.Stuck,
                    Retry = host && LevelBuild.RetryOffered
                };

                bool used;
                // The mouse position is passed only for a click. On Repaint it is null, so no
                // button reports a press while painting.
                Layout(view, repaint, click ? (Vector2?)e.mousePosition : null, out used);

                if (repaint) GameCursor.Draw();
                // Only swallow what was used.
                if (used) e.Use();
            }
            catch (System.Exception ex) { Log.Debug("Loading screen panel: " + ex.Message); }
        }

        /// <summary>
        /// One line of the panel, filled by Rows and read by Layout. The volume control also writes
        /// Volume back after a click.
        /// </summary>
        internal sealed class Row
        {
            internal int Actor;
            internal string Name;
            internal string Tags;
            internal bool Host;
            internal bool You;
            internal string Status;
            internal Color StatusColour;
            /// <summary>
            /// The values are 0 for the results screen, 1 for loading or holding, 2 for loaded and
            /// 3 for done or ready. Rank 0 counts as results, 1 as loading and anything else as
            /// ready.
            /// </summary>
            internal int Rank;           // sort: whoever the level is waiting on first
            internal int Volume = -1;    // -1: you cannot set this one (yourself, or no ID)
            internal bool CanRemove;
            internal bool CanBlock;
            internal string SteamId;
            /// <summary>
            /// The smoothed voice level. It is compared against 0.06 and 0.01 and clamped to 0..1
            /// when drawn.
            /// </summary>
            internal float Level;
            /// <summary>
            /// Sorting puts -1 after every real percentage by treating it as 101. Rows at 40%, 100%
            /// and -1 with equal rank come out in that order.
            /// </summary>
            internal int Percent = -1;   // -1: no real figure for this person
        }

        // Everything one pass of Layout draws.
        internal sealed class View
        {
            internal List<Row> Rows;
            internal int Results, Loading, Ready;
            internal bool Host;
            internal int MaxPlayers;
            internal float ResultsWait, LoadWait;
            internal int BuildTook, BuildStalled;
            /// <summary>
            /// Defaults to empty so Layout can test Length without a null check.
            /// </summary>
            internal string BuildNames = "";
            internal float Warn;
            internal bool Stuck, Retry;

            // Drawn without hover highlights and without taking clicks.
            internal bool Preview;
        }

        // Every player in the room with a status that depends on what the level is
        // waiting for: results screens (host only), players loading the level, avatars
        // settling into a generated level, or each player's build progress.
        static List<Row> Rows(out int results, out int loading, out int ready)
        {
            results = 0;
            loading = 0;
            ready = 0;
            // Maps owner actor numbers to avatars. A later avatar with the same owner replaces an
            // earlier one.
            Dictionary<int, PlayerAvatar> avatars = new Dictionary<int, PlayerAvatar>();
            // A null player list is treated as empty.
            foreach (PlayerAvatar avatar in SemiFunc.PlayerGetList() ?? new List<PlayerAvatar>())
            {
                if (avatar == null || avatar.photonView == null) continue;
                avatars[avatar.photonView.OwnerActorNr] = avatar;
            }

            // The phases are exclusive and checked in order: the host waiting on results screens,
            // players loading the level, a generated level waiting on avatars, and then per-player
            // build progress.
            bool waiting = PhotonNetwork.IsMasterClient && LevelUnstick.WaitedSeconds > 0f;
            HashSet<int> onResults = new HashSet<int>();
            if (waiting)
                foreach (PlayerAvatar a in LevelUnstick.Waiting())
                    if (a != null && a.photonView != null) onResults.Add(a.photonView.OwnerActorNr);

            bool loadingLevel = !waiting && LevelUnstick.LoadingLevel;
            // The still-loading set is fetched only in the loading phase; otherwise it stays
            // empty.
            HashSet<int> stillLoading = loadingLevel ? LevelUnstick.StillLoading() : new HashSet<int>();
            bool exitGameWait = !waiting && !loadingLevel
                && LevelGenerator.Instance != null && LevelGenerator.Instance.Generated;

            float warn = LevelUnstick.WarnSeconds;
            // Truncated to whole seconds, so 4.9 s waited shows as 4.
            int loadedFor = (int)LevelUnstick.LoadWaitedSeconds;
            bool mayBlock = Hub.May(Caps.BlockList);

            var rows = new List<Row>();
            foreach (Photon.Realtime.Player p in PhotonNetwork.PlayerList)
            {
                int actor = p.ActorNumber;
                // A nickname that trims to null shows as "?".
                string name = Guard.Guard.Trim(p.NickName) ?? "?";
                Row row = new Row
                {
                    Actor = actor,
                    Name = name.Length > 18 ? name.Substring(0, 17) + "…" : name,
                    Host = p.IsMasterClient,
                    You = p.IsLocal
                };

                List<string> tags = new List<string>();
                // The host never gets the MOD tag; its own HOST tag is added in Layout.
                if (!p.IsMasterClient && Hub.IsModerator(actor))
                    tags.Add("<color=#5ed6ff>" + L.T("MOD") + "</color>");
                string modKind = PlayerInfo.LateJoinMod(actor);
                // Shortened so it fits on this screen.
                if (modKind != null) tags.Add(PlayerInfo.ShortMod(modKind));
                if (PlayerInfo.HasGameTools(actor)) tags.Add("GT");
                // Joined with two spaces, and empty when there are no tags. Layout checks the
                // length before adding the tag span.
                row.Tags = string.Join("  ", tags);

                PlayerAvatar avatar;
                avatars.TryGetValue(actor, out avatar);
                // Null when this player has no build-progress entry.
                LevelBuild.Entry progress = LevelBuild.Get(actor);

                if (waiting)
                {
                    // Turns red once the wait reaches the warning threshold. With warn 30, a
                    // player at 29 s is amber and at 30 s is red.
                    if (onResults.Contains(actor))
                        Set(row, L.N("results screen"),
                            LevelUnstick.WaitedSeconds >= warn ? Red : Amber, 0);
                    else
                        Set(row, L.N("done"), Green, 3);
                }
                else if (loadingLevel)
                {
                    // The seconds appear from 3 s on, so a short load reads just "loading".
                    if (stillLoading.Contains(actor))
                        Set(row, loadedFor >= 3 ? L.F("loading {0} s", loadedFor) : "loading",
                            loadedFor >= warn ? Red : Amber, 1);
                    else
                        Set(row, L.N("loaded"), SoftGreen, 2);
                    // Both loaded and still-loading players show their build percentage when one
                    // exists.
                    row.Percent = progress != null ? progress.Percent : -1;
                }
                else if (exitGameWait)
                {
                    // In this phase, the avatar's finished level animation is the sign of
                    // readiness. A player without an avatar can't be ready.
                    if (avatar != null && AnimationDone(avatar))
                        Set(row, L.N("ready"), Green, 3);
                    else if (LevelBuild.Stalled)
                        Set(row, L.F("no answer {0} s", LevelBuild.StalledSeconds), Red, 1);
                    else
                        Set(row, L.N("loaded"), SoftGreen, 2);
                    // Everyone has finished building here, so the bar reads full.
                    row.Percent = 100;
                }
                else if (progress != null)
                    ApplyProgress(row, progress, LevelBuild.Stalled);
                else
                    Set(row, "loading", Grey, 1);

                // The three counts add up to the number of rows.
                if (row.Rank == 0) results++;
                else if (row.Rank == 1) loading++;
                else ready++;

                // Nobody can remove themselves. The reason CanTarget gives back is discarded.
                bool remove = !p.IsLocal && Hub.CanTarget(actor, out var _);
                row.CanRemove = remove;
                // Blocking also needs the block-list capability and a valid Steam ID for the
                // player.
                row.CanBlock = remove && mayBlock && Guard.Guard.IsSteamId(Guard.Guard.SteamIdOf(actor));
                string sid = Guard.Guard.SteamIdOf(actor);
                // Volume and voice level are filled only for other players with a valid Steam ID.
                // Everyone else keeps Volume -1 and gets no control.
                if (!p.IsLocal && Guard.Guard.IsSteamId(sid))
                {
                    row.SteamId = sid;
                    row.Volume = PlayerVolume.Percent(sid);
                    // Only these actors get smoothing entries, so the decay runs only for rows
                    // that show a meter.
                    row.Level = Smoothed(actor, CallVoice.Level(actor));
                }

                rows.Add(row);
            }

            // The host first, then whoever the level is waiting on, then the least
            // progress first, then by name.
            return rows.OrderBy(r => r.Host ? 0 : 1).ThenBy(r => r.Rank)
                .ThenBy(r => r.Percent < 0 ? 101 : r.Percent).ThenBy(r => r.Name,
                    System.StringComparer.OrdinalIgnoreCase).ToList();
        }

        // What one player's progress line should say.
        static void ApplyProgress(Row row, LevelBuild.Entry progress, bool stalled)
        {
            // A stall turns red only for players who are holding the build up. Holders, and the
            // host, show their current step in amber, and the rest show waiting. All of them get
            // rank 1 and count as loading.
            if (progress.Holding && stalled)
                Set(row, L.F("no answer {0} s", progress.Silent), Red, 1);
            else if (progress.Holding || row.Host)
                Set(row, progress.Step, Amber, 1);
            else
                Set(row, L.N("waiting"), SoftGreen, 1);
            row.Percent = progress.Percent;
        }

        /// <summary>
        /// Sets the three fields that together decide a row's label, colour and place in the sort.
        /// </summary>
        static void Set(Row row, string status, Color colour, int rank)
        {
            row.Status = status;
            row.StatusColour = colour;
            row.Rank = rank;
        }

        // The game's own font, scaled with the screen. Rebuilt only when the scale or the
        // resolved font changes.
        static void Styles(float s)
        {
            // Font sizes scale by s and also by the game font's own scale when that font is
            // present. Example: size 17 at s = 2 with a font scale of 1 gives 34.
            GUIStyle Make(int size, FontStyle style, TextAnchor anchor) =>
                new GUIStyle(GUI.skin.label)
                {
                    font = Ui.GameFont,
                    fontSize = Mathf.RoundToInt(size * s
                        * (Ui.GameFont != null ? Ui.GameFontScale : 1f)),
                    fontStyle = style,
                    alignment = anchor,
                    richText = true,
                    wordWrap = false,
                    clipping = TextClipping.Overflow,
                    normal = { textColor = Color.white }
                };
            // The styles are kept while the scale moves by less than 0.01 and the resolved font is
            // the same. A change of resolution or font rebuilds all five.
            if (_row != null && Mathf.Abs(s - _scale) < 0.01f && _row.font == Ui.GameFont) return;
            _scale = s;
            _title = Make(22, FontStyle.Bold, TextAnchor.MiddleLeft);
            _row = Make(17, FontStyle.Normal, TextAnchor.MiddleLeft);
            _small = Make(13, FontStyle.Normal, TextAnchor.MiddleLeft);
            _smallRight = Make(14, FontStyle.Normal, TextAnchor.MiddleRight);
            _button = Make(15, FontStyle.Bold, TextAnchor.MiddleCenter);
        }

        // One pass: drawing on Repaint, otherwise hit-testing the click.
        static void Layout(View view, bool repaint, Vector2? clickAt, out bool used)
        {
            // Both the paint pass and the click pass go through every step below. Only drawing is
            // skipped on a click, so each rectangle has the same position in both.
            List<Row> rows = view.Rows; used = false;
            // Scale with the screen, up to a cap.
            float s = Mathf.Clamp(Screen.height / 1080f, 1f, 2.5f);
            Styles(s);
            // The GUI colour and matrix are reset for drawing and put back in the finally block,
            // even if drawing throws.
            Color guiColour = GUI.color;
            Matrix4x4 guiMatrix = GUI.matrix;
            GUI.matrix = Matrix4x4.identity;
            GUI.color = Color.white;
            try
            {
                bool host = view.Host;
                float resultsWait = view.ResultsWait;
                float loadWait = view.LoadWait;
                float warn = view.Warn;
                bool stuck = view.Stuck;
                // A preview never takes clicks.
                if (view.Preview) clickAt = null;

                float pad = 20f * s; float top = 80f * s; float panelW = 925f * s;
                float rowPad = 14f * s; float header = 42f * s;
                // Room is made for the note line when any wait is running or a stall has reached
                // the warning threshold.
                float extra = resultsWait > 0f || loadWait > 0f || view.BuildTook > 0 || view.BuildStalled >= warn ? 26f * s : 0f;
                float buttons = stuck || view.Retry ? 44f * s : 0f;
                float colheads = 24f * s; float footer = 24f * s;
                // Rows share the height left below the fixed parts, clamped between 24·s and 34·s.
                // Example at s = 1 on 1080 pixels with no note or buttons: 1080 − 80 − 150 − 42 −
                // 24 − 24 = 760. With 10 rows that gives 76, clamped to 34; with 40 rows it gives
                // 19, raised to 24.
                float rowH = Mathf.Clamp(
                    (Screen.height - top - 150f * s - header - extra - buttons - colheads - footer) / Mathf.Max(1, rows.Count),
                    24f * s, 34f * s);
                float panelH = header + extra + buttons + colheads + rows.Count * rowH + footer + 6f * s;

                if (repaint)
                {
                    // The edges and DrawnAt change only when the panel is actually painted. A
                    // click pass leaves them as they were.
                    PanelBottom = top + panelH;
                    PanelRight = pad + panelW;
                    DrawnAt = Time.unscaledTime;
                }
                // The live mouse position is used only for hover highlights; clicks use clickAt.
                Vector2 mouse = Event.current.mousePosition;
                if (repaint)
                {
                    Ui.Panel(new Rect(pad, top, panelW, panelH), Ui.Fill,
                        Ui.Alpha(Ui.Yellow, 0.55f), 14f, 1.5f);
                    Ui.Line(new Rect(pad + rowPad, top + header - Mathf.Max(1f, s),
                        panelW - rowPad * 2f, Mathf.Max(1f, s)), Ui.Alpha(Ui.Yellow, 0.25f));
                    Ui.Label(new Rect(pad + rowPad, top, panelW, header),
                        L.T("PLAYERS") + "  <color=#f5efe5>" + rows.Count + (view.MaxPlayers > 0 ? "/" + view.MaxPlayers : "") + "</color>", 24f, Ui.Yellow,
                        TextAnchor.MiddleLeft, false, true);
                    // The results count appears only for the host, the only role that waits on
                    // results screens.
                    string head = "<color=#5ee07a>●</color> " + L.F("{0} ready", view.Ready)
                        + "    <color=#ffab33>●</color> " + L.F("{0} loading", view.Loading)
                        + (host ? "    <color=#ff6b6b>●</color> " + L.F("{0} results", view.Results) : "");
                    Text(new Rect(pad, top, panelW - rowPad, header), head, _smallRight, Color.white);
                }

                // y works as a cursor down the panel. Every section advances it the same way in
                // both passes.
                float y = top + header;
                // A note line only while something is being waited for.
                if (extra > 0)
                {
                    if (repaint)
                    {
                        // The colour follows whichever wait is active. A stall message further
                        // down is always forced red.
                        bool red = (resultsWait > 0f ? resultsWait : loadWait) >= warn;
                        string note;
                        if (resultsWait > 0f)
                            note = L.F("Waiting {0} s for results screens · warning at {1} s",
                                (int)resultsWait, (int)warn);
                        else if (loadWait > 0f)
                            note = L.F("Waiting {0} s for players to load the level · warning at {1} s",
                                (int)loadWait, (int)warn);
                        else if (view.BuildStalled >= warn && view.BuildNames.Length > 0)
                        {
                            note = L.F("No progress for {0} s, waiting for {1}. Kick them to go on.",
                                view.BuildStalled, view.BuildNames);
                            red = true;
                        }
                        else
                            note = L.F("Building the level for {0} s · warning after {1} s without progress",
                                view.BuildTook, (int)warn);
                        Text(new Rect(pad + rowPad, y, panelW - rowPad * 2f, extra), note, _small, red ? Amber : Grey);
                    }
                    y += extra;
                }

                if (stuck)
                {
                    // Continue takes effect on a single click, unlike the retry and lobby buttons.
                    if (Button(new Rect(pad + rowPad, y + 6 * s, panelW - rowPad * 2f, buttons - 10 * s),
                        L.T("Continue without them"), Ui.Yellow, repaint, clickAt, mouse, null, view.Preview))
                    { LevelUnstick.Continue("pressed on the loading screen"); used = true; }
                    y += buttons;
                }
                else if (view.Retry)
                {
                    // The whole level has to be rebuilt, which every player goes through,
                    // so nothing is committed on one click: the first one arms for three
                    // seconds and asks again in words.
                    float half = (panelW - rowPad * 2f - 8 * s) / 2f;
                    string[] two = { "retry", "lobby" };
                    foreach (string which in two)
                    {
                        bool retry = which == "retry";
                        // Arming one of the pair shows only that button as armed. A click on the
                        // other button re-arms it instead of committing.
                        bool armed = _armedActor == RetryArmed && _armedHow == which;
                        string wording = retry
                            ? (armed ? L.T("Sure? This level is rebuilt for everyone") : L.T("Retry loading"))
                            : (armed ? L.T("Sure? The run is saved, everyone goes to the lobby") : L.T("Back to the lobby"));
                        Rect cell = new Rect(pad + rowPad + (retry ? 0f : half + 8 * s), y + 6 * s, half, buttons - 10 * s);
                        if (Button(cell, wording, retry ? Ui.Yellow : Ui.Orange, repaint, clickAt, mouse, armed ? DarkRed : (Color?)null, view.Preview))
                        {
                            used = true;
                            // The first click arms for ConfirmSeconds. A click on the same button
                            // before the expiry check clears it carries out the action and
                            // disarms.
                            if (!armed)
                            {
                                _armedActor = RetryArmed;
                                _armedHow = which;
                                _armedUntil = Time.unscaledTime + ConfirmSeconds;
                            }
                            else
                            {
                                _armedActor = 0;
                                if (retry) LevelBuild.Retry("pressed on the loading screen");
                                else LevelBuild.BackToLobby("pressed on the loading screen");
                            }
                        }
                    }
                    y += buttons;
                }

                // These column offsets (250, 405, 520, 705, times s) match the cell positions used
                // in each row below.
                if (repaint)
                {
                    Text(new Rect(pad + rowPad, y, 240 * s, colheads), L.T("PLAYER"), _small, Grey);
                    Text(new Rect(pad + rowPad + 250 * s, y, 150 * s, colheads), L.T("STATUS"), _small, Grey);
                    Text(new Rect(pad + rowPad + 405 * s, y, 105 * s, colheads), L.T("PROGRESS"), _small, Grey);
                    Text(new Rect(pad + rowPad + 520 * s, y, 172 * s, colheads), L.T("VOLUME"), _small, Grey);
                    Text(new Rect(pad + rowPad + 705 * s, y, 200 * s, colheads), L.T("REMOVE (CLICK TWICE)"), _small, Grey);
                }
                y += colheads;

                // Evaluated once for all rows.
                float now = Time.unscaledTime;
                // Expiry is checked only once per pass, after the retry buttons have run. Any
                // armed button, row or retry, is dropped once three seconds have passed.
                if (_armedActor != 0 && now >= _armedUntil) _armedActor = 0;
                // A pixel size for the rich-text size tags, since those take absolute sizes rather
                // than the style's.
                int smallFont = Mathf.RoundToInt(12f * s * (Ui.GameFont != null ? Ui.GameFontScale : 1f));

                for (int i = 0; i < rows.Count; i++)
                {
                    Row row = rows[i];
                    // Inset a little from the panel edge and kept two pixels short of rowH, so
                    // rows don't touch.
                    Rect r = new Rect(pad + 8 * s, y + s, panelW - 16 * s, rowH - 2 * s);
                    if (repaint)
                    {
                        bool hover = r.Contains(mouse) && !view.Preview;
                        // Even rows get a faint stripe and odd rows none. Hovering a row tints it
                        // gold instead.
                        Ui.Panel(r, hover ? new Color(1f, 0.82f, 0.13f, 0.10f) : new Color(1f, 1f, 1f, i % 2 == 0 ? 0.04f : 0f), null, 7f, 1.5f);
                        string line = row.Name
                            + (row.Host ? "  <size=" + smallFont + "><color=#ffd94a>" + L.T("HOST") + "</color></size>" : "")
                            + (row.You ? "  <size=" + smallFont + "><color=#9aa4ad>" + L.T("you") + "</color></size>" : "")
                            + (row.Tags.Length > 0 ? "  <size=" + smallFont + "><color=#9aa4ad>" + row.Tags + "</color></size>" : "");
                        Text(new Rect(pad + rowPad, y, 246 * s, rowH), line, _row, Color.white);
                        Text(new Rect(pad + rowPad + 250 * s, y, 150 * s, rowH), "● " + L.T(row.Status), _row, row.StatusColour);
                        // The bar appears only when a real percentage is known.
                        if (row.Percent >= 0)
                        {
                            float progressH = Mathf.Min(rowH - 8 * s, 22 * s);
                            ProgressBar(new Rect(pad + rowPad + 405 * s,
                                y + (rowH - progressH) / 2f, 92 * s, progressH), row, s);
                        }
                    }

                    // The same volume control the voice panel has.
                    if (row.Volume >= 0)
                    {
                        float barH = Mathf.Min(rowH - 8 * s, 22 * s);
                        if (VolumeControl(new Rect(pad + rowPad + 520 * s,
                            y + (rowH - barH) / 2f, 172 * s, barH), row, repaint, clickAt, mouse, view.Preview, s))
                            used = true;
                    }

                    if (row.CanRemove)
                    {
                        float bx = pad + rowPad + 705 * s;
                        float bh = Mathf.Min(rowH - 6 * s, 26 * s);
                        // Three buttons at 62·s or two at 94·s, with 6·s gaps, fit the column:
                        // 3·62 + 2·6 = 198 and 2·94 + 6 = 194 at s = 1.
                        float bw = row.CanBlock ? 62 * s : 94 * s;
                        string[] actions = row.CanBlock ? new[] { "kick", "ban", "block" } : new[] { "kick", "ban" };

                        foreach (string how in actions)
                        {
                            // Only one button in the whole panel can be armed at a time. Arming a
                            // different one replaces the old arm.
                            bool here = _armedActor == row.Actor && _armedHow == how;
                            string word = here ? L.T("Sure?") : (how == "kick" ? L.T("Kick") : how == "ban" ? L.T("Ban") : L.T("Block"));
                            Rect cell = new Rect(bx, y + (rowH - bh) / 2f, bw, bh);

                            if (Button(cell, word, how == "kick" ? Ui.Orange : Ui.Red, repaint, clickAt, mouse, here ? DarkRed : (Color?)null, view.Preview))
                            {
                                used = true;
                                if (here)
                                {
                                    _armedActor = 0;
                                    // The explanation, when returned, is shown as a notice;
                                    // otherwise a plain "Done." is shown for five seconds.
                                    Hub.Remove(row.Actor, how, 0, out string explained);
                                    StatusOverlay.ShowNotice(explained != null ? L.Remote(explained) : L.T("Done."), 5f);
                                }
                                else
                                {
                                    _armedActor = row.Actor;
                                    _armedHow = how;
                                    _armedUntil = now + ConfirmSeconds;
                                }
                            }
                            bx += bw + 6 * s;
                        }
                    }
                    y += rowH;
                }
                if (repaint)
                    Text(new Rect(pad + rowPad, y + 2 * s, panelW - rowPad * 2f, footer),
                        "LJ+ · " + L.T("your mouse is free while this shows · Display > Loading Screen Players turns it off"),
                        _small, Grey);
            }
            finally { GUI.color = guiColour; GUI.matrix = guiMatrix; }
        }

        // Minus, a bar to click on, and plus, in steps of 25% from 0 to 200%.
        static bool VolumeControl(Rect r, Row row, bool repaint, Vector2? clickAt, Vector2 mouse, bool preview, float s)
        {
            // Square minus and plus buttons the height of the row sit at each end, and the bar
            // fills the width between them.
            float h = r.height;
            Rect minus = new Rect(r.x, r.y, h, h);
            Rect plus = new Rect(r.xMax - h, r.y, h, h);
            Rect bar = new Rect(minus.xMax + 4 * s, r.y, r.width - 2 * h - 8 * s, h);
            if (repaint)
            {
                foreach ((Rect cell, string t) in new[] { (minus, "<"), (plus, ">") })
                {
                    bool hover = cell.Contains(mouse) && !preview;
                    Ui.Panel(cell, hover ? Ui.Alpha(Ui.Yellow, 0.25f) : new Color(0.08f, 0.08f, 0.09f, 0.9f),
                        Ui.Alpha(Ui.Yellow, 0.75f), 5f, 1f);
                    Text(cell, t, _button, Ui.Yellow);
                }

                // Above 0.06 the player counts as speaking. The bar border turns green and
                // thickens, and the dot to the left lights up.
                bool speaking = row.Level > 0.06f;
                Ui.Panel(bar, new Color(0.08f, 0.08f, 0.1f, 0.9f),
                    speaking ? Ui.Alpha(Ui.Green, 0.95f) : Ui.Alpha(Ui.Yellow, 0.5f), 5f, speaking ? 2f : 1f);

                float dot = 9 * s;
                Ui.Panel(new Rect(r.x - dot - 6 * s, r.y + (h - dot) / 2f, dot, dot),
                    speaking ? Ui.Green : new Color(1f, 1f, 1f, 0.12f), null, 5f);

                float pad = 2 * s;
                // The 0..200% range maps onto the whole bar, so 100% fills half of it, where the
                // mark is drawn.
                float fill = Mathf.Clamp01(row.Volume / 200f);
                if (fill > 0f)
                    Ui.Panel(new Rect(bar.x + pad, bar.y + pad,
                        (bar.width - pad * 2) * fill, bar.height - pad * 2), Ui.Alpha(Ui.Orange, 0.85f), null, 4f);
                // A mark at 100%, the middle of the range.
                Ui.Line(new Rect(bar.x + bar.width * 0.5f, bar.y + pad,
                    Mathf.Max(1f, s), bar.height - pad * 2), new Color(1f, 1f, 1f, 0.3f));

                // The live voice level is drawn as a translucent overlay across the same bar,
                // clamped to its width.
                if (row.Level > 0.01f)
                    Ui.Panel(new Rect(bar.x + pad, bar.y + pad,
                        (bar.width - pad * 2) * Mathf.Clamp01(row.Level), bar.height - pad * 2),
                        new Color(0.6f, 1f, 0.65f, 0.45f), null, 4f);

                Text(bar, row.Volume + "%", _button, Color.white);
            }

            if (preview || clickAt == null) return false;
            Vector2 c = clickAt.Value;

            int next;
            // The arrows step by 25. A click on the bar snaps to the nearest of nine steps: 40% of
            // the way along gives round(0.4·8) = 3, which is 75%.
            if (minus.Contains(c)) next = row.Volume - 25;
            else if (plus.Contains(c)) next = row.Volume + 25;
            else if (bar.Contains(c))
                next = Mathf.RoundToInt(Mathf.Clamp01((c.x - bar.x) / bar.width) * 8f) * 25;
            else return false;

            // Clamped so the arrows can't go past either end. Pressing minus at 0 stays at 0, and
            // plus at 200 stays at 200.
            next = Mathf.Clamp(next, 0, 200);
            // The new value goes out as a percentage string such as "75%". Setting it on the row
            // as well shows it on the next repaint, since rows are rebuilt from PlayerVolume then.
            PlayerVolume.Set(row.Actor, row.SteamId, next.ToString() + "%");
            row.Volume = next;
            return true;
        }

        // One player's progress as a bar with the number on it.
        static void ProgressBar(Rect r, Row row, float s)
        {
            // The border and fill take the row's status colour, so the bar matches the status
            // text.
            Ui.Panel(r, new Color(0.08f, 0.08f, 0.1f, 0.9f), Ui.Alpha(row.StatusColour, 0.6f), 5f, 1f);
            float pad = 2 * s;
            float fill = Mathf.Clamp01(row.Percent / 100f);
            if (fill > 0f)
                Ui.Panel(new Rect(r.x + pad, r.y + pad,
                    (r.width - pad * 2) * fill, r.height - pad * 2),
                    Ui.Alpha(row.StatusColour, 0.75f), null, 4f);
            Text(r, row.Percent + "%", _button, Color.white);
        }

        /// <summary>
        /// A non-null fill replaces the hover shading; armed buttons pass dark red. A press counts
        /// only outside Repaint, when a click position lies inside the rectangle.
        /// </summary>
        static bool Button(Rect r, string label, Color colour, bool repaint, Vector2? clickAt, Vector2 mouse, Color? fill, bool preview = false)
        {
            if (repaint)
            {
                bool hover = r.Contains(mouse) && !preview;
                Ui.Panel(r,
                    fill ?? (hover
                        ? new Color(colour.r * 0.35f, colour.g * 0.35f, colour.b * 0.35f, 0.95f)
                        : new Color(colour.r * 0.12f, colour.g * 0.12f, colour.b * 0.12f, 0.9f)),
                    Ui.Alpha(colour, 0.9f), 7f);
                // An idle button shows its label in its own colour. A filled or hovered one shows
                // white.
                Text(r, label, _button, (fill == null && !hover) ? colour : Color.white);
            }
            return !repaint && clickAt.HasValue && r.Contains(clickAt.Value);
        }

        /// <summary>
        /// Creates a 1×1 white texture on first use and tints it through GUI.color, then resets the
        /// colour to white.
        /// </summary>
        static void Fill(Rect r, Color c)
        {
            if (_white == null) { _white = new Texture2D(1, 1); _white.SetPixel(0, 0, Color.white); _white.Apply(); }
            GUI.color = c; GUI.DrawTexture(r, _white); GUI.color = Color.white;
        }

        static void Text(Rect r, string text, GUIStyle style, Color colour)
        {
            // The shadow copy has its colour tags removed so the whole shadow stays dark. Size
            // tags are kept, so it lines up with the text.
            string plain = Regex.Replace(text, "</?color[^>]*>", "");
            // The shadow offset grows with the screen scale but is never less than one pixel.
            float shade = Mathf.Max(1f, _scale);
            // Styles are shared, so the caller's colour is put back after both labels are drawn.
            Color restore = style.normal.textColor;
            style.normal.textColor = new Color(0f, 0f, 0f, 0.75f);
            GUI.Label(new Rect(r.x + shade, r.y + shade, r.width, r.height), plain, style);
            style.normal.textColor = colour;
            GUI.Label(r, text, style);
            style.normal.textColor = restore;
        }
    }
}

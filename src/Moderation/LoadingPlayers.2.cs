/*
 * Draws a player list over the loading screen and handles its clicks through Unity's
 * immediate-mode GUI. Draw runs for every GUI event, acts only on repaints and left clicks, and
 * builds a View from the lobby, the avatars and LevelUnstick's timers. Layout draws and hit-tests
 * that View, so both passes use the same rectangles. Static fields carry state between events: the
 * cursor and log flags, the armed remove button and its expiry, the smoothed voice levels and the
 * cached styles. DrawnAt and PanelRight are set during repaint and read by other code through
 * Showing and PanelRight.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using LateJoinPlus.Core;
using LateJoinPlus.Guard;
using LateJoinPlus.Menu;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace LateJoinPlus.Moderation;

/// <summary>
/// The players panel on the loading screen.
///
/// While the loading screen is up this puts the whole party on it: who has finished loading,
/// who is still loading, who is sitting on the results screen keeping the others waiting,
/// who the host is, each player's voice volume, and the remove buttons for the host and
/// moderators. The cursor is freed while it shows and hidden again once it is gone; the
/// button to continue without the stuck players sits above the list.
///
/// `Showing` tells the rest of the mod that the panel is currently on screen.
/// </summary>
internal static class LoadingPlayers
{
    /// <summary>
    /// How long an armed remove button waits for its second click before it disarms; the check runs
    /// in Layout on every event.
    /// </summary>
    private const float ConfirmSeconds = 3f;

    /// <summary>
    /// Harmony field reference that reads PlayerAvatar's private levelAnimationCompleted flag; Rows
    /// uses it to tell "ready" from "loaded" once the level is built.
    /// </summary>
    private static readonly AccessTools.FieldRef<PlayerAvatar, bool> AnimationDone =
        AccessTools.FieldRefAccess<PlayerAvatar, bool>("levelAnimationCompleted");

    private static readonly Color Cyan = new(0.37f, 0.84f, 1f);
    private static readonly Color Gold = new(1f, 0.85f, 0.29f);
    private static readonly Color Amber = new(1f, 0.67f, 0.2f);
    private static readonly Color Green = new(0.37f, 0.88f, 0.48f);
    private static readonly Color SoftGreen = new(0.55f, 0.8f, 0.6f);
    private static readonly Color Grey = new(0.62f, 0.66f, 0.7f);
    private static readonly Color Red = new(1f, 0.42f, 0.42f);
    private static readonly Color DarkRed = new(0.6f, 0.1f, 0.1f);
    /// <summary>
    /// Text-style scale from the last build; -1 makes sure the first call to Styles builds them.
    /// </summary>
    private static float _scale = -1f;
    /// <summary>
    /// Set on each repaint that shows the panel, so the first repaint after it goes away hides the
    /// cursor once.
    /// </summary>
    private static bool _shown;
    /// <summary>
    /// Makes the moderator log line about the panel appear only once each time the panel comes up.
    /// </summary>
    private static bool _logged;

    // Two clicks to remove somebody, the same as everywhere else in the mod.
    private static int _armedActor;
    /// <summary>
    /// With _armedActor, names the one armed button; an actor of 0 means none is armed.
    /// </summary>
    private static string? _armedHow;
    private static float _armedUntil;

    // The right edge of the panel, in screen pixels, as of the last repaint.
    internal static float PanelRight;

    /// <summary>The voice level each player's dot is showing, keyed by actor.</summary>
    private static readonly Dictionary<int, float> ShownLevel = new();

    internal sealed class Row
    {
        internal int Actor;
        internal string Name = "";
        internal string Tags = "";
        internal bool Host;
        internal bool You;
        internal string Status = "";
        internal Color StatusColour;
        internal int Rank; // 0 = on the results screen, 1 = loading, 2 = loaded, 3 = ready
        internal bool CanRemove;
        internal bool CanBlock;
        internal string SteamId = "";
        internal float Level;

        /// <summary>How loud this player is heard: -1 = no control (yourself, or no Steam id), otherwise 0-200.</summary>
        internal int Volume = -1;
    }

    /// <summary>Everything the panel needs that is read off the game and the lobby once per event.</summary>
    internal sealed class View
    {
        internal List<Row> Rows = null!;
        internal int Results, Loading, Ready;
        internal bool Host;
        internal int MaxPlayers;
        internal float ResultsWait, LoadWait, Warn;
        internal bool Stuck;
        internal bool Preview;
    }

    /// <summary>
    /// The voice level to show beside a player: it rises at once to a louder reading and
    /// falls back by at most two units per second, so the dot does not flicker.
    /// </summary>
    private static float Smoothed(int actor, float level)
    {
        // A missing actor reads as 0, so a new player's dot starts from their current level.
        ShownLevel.TryGetValue(actor, out var shown);
        // Example: shown 0.8, new reading 0.1 and a 0.1 s frame give max(0.1, 0.6) = 0.6, so the
        // dot fades over several frames instead of dropping at once.
        shown = Mathf.Max(level, shown - Time.unscaledDeltaTime * 2f);
        ShownLevel[actor] = shown;
        return shown;
    }

    /// <summary>True while the panel has been drawn within the last quarter of a second.</summary>
    internal static bool Showing => Time.unscaledTime - DrawnAt < 0.25f;

    /// <summary>
    /// Starts far in the past so Showing is false until Layout's first repaint sets it to the
    /// current unscaled time.
    /// </summary>
    internal static float DrawnAt = -10f;

    /// <summary>
    /// Decides whether the panel belongs on screen. Draw treats any exception thrown here as "no".
    /// </summary>
    private static bool Wanted()
    {
        // The config toggle, a Photon room and the hub all have to be on; otherwise the panel
        // never draws.
        if (ModConfig.LoadingScreenPlayers?.Value != true || !PhotonNetwork.InRoom || !Hub.Enabled)
        {
            return false;
        }

        var loading = LoadingUI.instance;
        if (!loading || !loading.gameObject.activeInHierarchy)
        {
            return false;
        }

        // The host always sees it. Others need the moderator view and at least one of kick, ban or
        // block-list rights, the only actions the panel offers.
        return PhotonNetwork.IsMasterClient || (Hub.ModeratorView && (Hub.May(Caps.Kick) || Hub.May(Caps.Ban) || Hub.May(Caps.BlockList)));
    }

    /// <summary>
    /// Entry point for each GUI event. It returns early when there is no event, the panel is
    /// unwanted, or the event is neither a repaint nor a left mouse press.
    /// </summary>
    internal static void Draw()
    {
        var current = Event.current;
        if (current == null)
        {
            return;
        }

        bool wanted;
        try { wanted = Wanted(); }
        catch { wanted = false; }

        if (!wanted)
        {
            // The panel is gone: hide the cursor again on the first repaint.
            if (_shown && current.type == EventType.Repaint)
            {
                // Resetting _logged and the armed button here means the next showing logs again
                // and starts with no button armed.
                _shown = false;
                _logged = false;
                _armedActor = 0;
                Cursor.visible = false;
            }

            return;
        }

        var repaint = current.type == EventType.Repaint;
        // Only the left button counts; other buttons and mouse-up pass through to the game's UI.
        var mouseDown = current.type == EventType.MouseDown && current.button == 0;
        if (!repaint && !mouseDown)
        {
            return;
        }

        try
        {
            if (repaint)
            {
                _shown = true;
                // Keep the cursor free while this list is on screen.
                SemiFunc.CursorUnlock(0.1f);
                Cursor.visible = true;
            }

            // Rows is rebuilt on clicks as well as on repaints, so the click pass hit-tests the
            // same rows, in the same order, as the frame on screen.
            var rows = Rows(out var results, out var loading, out var ready);

            if (repaint && !_logged)
            {
                _logged = true;
                ModLog.Moderators($"Loading screen: {rows.Count} player(s) ({results} on the results screen, {loading} loading, {ready} ready); the players panel is up.");
            }

            var host = PhotonNetwork.IsMasterClient;
            var room = PhotonNetwork.CurrentRoom;
            var view = new View
            {
                Rows = rows,
                Results = results,
                Loading = loading,
                Ready = ready,
                Host = host,
                MaxPlayers = room?.MaxPlayers ?? 0,
                ResultsWait = host ? LevelUnstick.WaitedSeconds : 0f,
                LoadWait = LevelUnstick.LoadingLevel ? LevelUnstick.LoadWaitedSeconds : 0f,
                Warn = LevelUnstick.WarnSeconds,
                Stuck = host && LevelUnstick.Stuck,
            };

            // Layout gets the mouse position only for a press. A null position turns every hit
            // test in it off, so a repaint cannot trigger a button.
            Layout(view, repaint, mouseDown ? current.mousePosition : null, out var used);
            if (used)
            {
                // Consuming the press stops it from also reaching whatever is drawn under the
                // panel.
                current.Use();
            }
        }
        catch (Exception ex)
        {
            // A failure in one event is only logged at debug level, so the next event tries again
            // instead of breaking the GUI loop.
            Log.Debug($"Loading screen panel: {ex.Message}");
        }
    }

    /// <summary>
    /// One row per player in the lobby, the host first, then the players on the results
    /// screen (they are the ones holding everyone else there), then whoever is still loading,
    /// then whoever has finished.
    /// </summary>
    private static List<Row> Rows(out int results, out int loading, out int ready)
    {
        // The three counts are rank buckets: rank 0 goes to results, rank 1 to loading, and ranks
        // 2 and 3 both go to ready.
        results = 0;
        loading = 0;
        ready = 0;

        var avatars = new Dictionary<int, PlayerAvatar>();
        // Maps Photon actor numbers to avatars. Players with no avatar yet get no entry, and
        // TryGetValue later leaves them null.
        foreach (var avatar in SemiFunc.PlayerGetList() ?? [])
        {
            if (avatar && avatar.photonView != null)
            {
                avatars[avatar.photonView.OwnerActorNr] = avatar;
            }
        }

        // Master client only: who is actually on a results screen, and who the host is waiting on.
        var waiting = PhotonNetwork.IsMasterClient && LevelUnstick.WaitedSeconds > 0f;
        var onResults = new HashSet<int>();
        if (waiting)
        {
            // Only the actors LevelUnstick reports as waiting go into the set; every other player
            // counts as done.
            foreach (var avatar in LevelUnstick.Waiting())
            {
                if (avatar && avatar.photonView != null)
                {
                    onResults.Add(avatar.photonView.OwnerActorNr);
                }
            }
        }

        // No results screen but the level is still being loaded: ask who is still loading.
        var sentToServer = !waiting && LevelUnstick.LoadingLevel;
        // Each status branch excludes the ones before it. Results-screen waiting wins over level
        // loading, and level loading wins over the built-level check.
        var stillLoading = sentToServer ? LevelUnstick.StillLoading() : [];

        // The level is built: whoever has not yet finished their level-in animation is not ready.
        var noPanel = !waiting && !sentToServer
            && LevelGenerator.Instance != null && LevelGenerator.Instance.Generated;

        var warn = LevelUnstick.WarnSeconds;
        // Truncated to whole seconds for display; 4.9 s shows as 4.
        var loadWait = (int)LevelUnstick.LoadWaitedSeconds;
        // Read once for the whole loop rather than once per player.
        var canBlock = Hub.May(Caps.BlockList);
        var rows = new List<Row>();
        foreach (var photonPlayer in PhotonNetwork.PlayerList)
        {
            var actor = photonPlayer.ActorNumber;
            // A missing or empty name, going by the null fallback, is shown as "?".
            var name = Guard.Guard.Trim(photonPlayer.NickName) ?? "?";

            var row = new Row
            {
                Actor = actor,
                Name = name.Length > 18 ? name[..17] + "…" : name,
                Host = photonPlayer.IsMasterClient,
                You = photonPlayer.IsLocal,
            };

            var tags = new List<string>();
            // The host gets the HOST badge in Layout, so the MOD tag is left off for the host.
            if (!photonPlayer.IsMasterClient && Hub.IsModerator(actor))
            {
                tags.Add($"<color=#5ed6ff>{L.T("MOD")}</color>");
            }

            var mod = PlayerInfo.LateJoinMod(actor);
            if (mod != null)
            {
                tags.Add(PlayerInfo.ShortMod(mod));
            }

            if (PlayerInfo.HasGameTools(actor))
            {
                tags.Add("GT");
            }

            row.Tags = string.Join("  ", tags);

            avatars.TryGetValue(actor, out var avatar);
            if (waiting)
            {
                if (onResults.Contains(actor))
                {
                    // The status turns red once the host has waited the warning time; before that
                    // it is amber.
                    Set(row, L.N("results screen"), LevelUnstick.WaitedSeconds >= warn ? Red : Amber, 0);
                }
                else
                {
                    Set(row, L.N("done"), Green, 3);
                }
            }
            else if (sentToServer)
            {
                if (stillLoading.Contains(actor))
                {
                    // The seconds are shown only from 3 s on. With a 10 s warning, 2 s reads
                    // "loading" in amber and 12 s reads "loading 12 s" in red.
                    Set(row, loadWait >= 3 ? L.F("loading {0} s", loadWait) : "loading", loadWait >= warn ? Red : Amber, 1);
                }
                else
                {
                    Set(row, L.N("loaded"), SoftGreen, 2);
                }
            }
            else if (noPanel)
            {
                // A player with no avatar can't have finished the animation, so they stay "loaded"
                // (rank 2).
                if (avatar && AnimationDone(avatar))
                {
                    Set(row, L.N("ready"), Green, 3);
                }
                else
                {
                    Set(row, L.N("loaded"), SoftGreen, 2);
                }
            }
            else
            {
                // None of the three states apply, for example before the level is generated, so
                // everyone shows a grey "loading" at rank 1.
                Set(row, "loading", Grey, 1);
            }

            switch (row.Rank)
            {
                case 0: results++; break;
                case 1: loading++; break;
                default: ready++; break;
            }

            // The out value from CanTarget is discarded; only whether this client may target the
            // actor matters here.
            row.CanRemove = !photonPlayer.IsLocal && Hub.CanTarget(actor, out _);
            // Blocking also needs a valid Steam id for the target as well as the block-list right.
            row.CanBlock = row.CanRemove && canBlock && Guard.Guard.IsSteamId(Guard.Guard.SteamIdOf(actor));

            // A volume control for everyone else with a Steam id; none for this machine itself.
            var steamId = Guard.Guard.SteamIdOf(actor);
            if (!photonPlayer.IsLocal && Guard.Guard.IsSteamId(steamId))
            {
                row.SteamId = steamId;
                row.Volume = PlayerVolume.Percent(steamId);
                // The voice level is smoothed only for rows that have a volume bar; other players'
                // dots are never drawn.
                row.Level = Smoothed(actor, CallVoice.Level(actor));
            }

            rows.Add(row);
        }

        // Sorted host first, then by rank (results, loading, loaded, ready), then by name ignoring
        // case.
        return [.. rows.OrderBy(r => r.Host ? 0 : 1).ThenBy(r => r.Rank).ThenBy(r => r.Name, StringComparer.OrdinalIgnoreCase)];
    }

    /// <summary>
    /// Writes the three status fields together so the text, colour and rank never disagree.
    /// </summary>
    private static void Set(Row row, string status, Color colour, int rank)
    {
        row.Status = status;
        row.StatusColour = colour;
        row.Rank = rank;
    }

    private static void Styles(float s)
    {
        // Font sizes are given for 1080p and scaled by s. When the game font is in use they are
        // also scaled by its own factor.
        GUIStyle Make(int size, FontStyle style, TextAnchor anchor)
        {
            return new GUIStyle(GUI.skin.label)
            {
                font = Ui.GameFont,
                fontSize = Mathf.RoundToInt(size * s * (Ui.GameFont != null ? Ui.GameFontScale : 1f)),
                fontStyle = style,
                alignment = anchor,
                richText = true,
                wordWrap = false,
                clipping = TextClipping.Overflow,
                normal = { textColor = Color.white },
            };
        }

        // Styles are rebuilt only when the scale moves by at least 0.01 or the game font changes,
        // so repeated events reuse the same GUIStyle objects.
        if (_row != null && Mathf.Abs(s - _scale) < 0.01f && _row.font == Ui.GameFont)
        {
            return;
        }

        _scale = s;
        _title = Make(22, FontStyle.Bold, TextAnchor.MiddleLeft);
        _row = Make(17, FontStyle.Normal, TextAnchor.MiddleLeft);
        _small = Make(13, FontStyle.Normal, TextAnchor.MiddleLeft);
        _smallRight = Make(14, FontStyle.Normal, TextAnchor.MiddleRight);
        _button = Make(15, FontStyle.Bold, TextAnchor.MiddleCenter);
    }

    private static GUIStyle? _title, _row, _small, _smallRight, _button;
    private static Texture2D? _white;

    /// <summary>
    /// Draws the panel on a repaint and handles a click on a press, walking the same geometry both
    /// times. It sets used when a button or the volume bar took the click.
    /// </summary>
    private static void Layout(View v, bool repaint, Vector2? clickAt, out bool used)
    {
        var rows = v.Rows;
        used = false;

        // Scale comes from screen height over 1080, between 1 and 2.5. At 1440 px it is about
        // 1.33; at 720 px it stays at 1.
        var s = Mathf.Clamp(Screen.height / 1080f, 1f, 2.5f);
        Styles(s);

        // The GUI colour and matrix are changed below; the finally block puts back whatever the
        // caller had.
        var oldColour = GUI.color;
        var oldMatrix = GUI.matrix;

        // Draw in plain screen space and with an untinted colour, whatever was left behind.
        GUI.matrix = Matrix4x4.identity;
        GUI.color = Color.white;

        try
        {
            var host = v.Host;
            var resultsWait = v.ResultsWait;
            var loadWait = v.LoadWait;
            var warn = v.Warn;
            var stuck = v.Stuck;
            var preview = v.Preview;
            if (preview)
            {
                // A preview draws the panel but ignores clicks. Hover highlights are also turned
                // off by passing preview to the helpers.
                clickAt = null;
            }

            var pad = 20f * s;
            var top = 80f * s;
            var width = 800f * s;
            var rowGap = 14f * s;
            var titleH = 42f * s;
            // The wait line shows while either timer is running; both being zero removes it from
            // the height.
            var waitH = resultsWait > 0f || loadWait > 0f ? 26f * s : 0f;
            var stuckH = stuck ? 44f * s : 0f;

            // The column labels above the rows and the hint below them.
            var legend = 24f * s;
            var footer = 24f * s;

            // Rows shrink so the whole list fits on the screen.
            var roomForRows = Screen.height - top - 150f * s - titleH - waitH - stuckH - legend - footer;
            // Each row's height is clamped to 24–34 scaled px, and Max avoids a zero divisor. With
            // 760 px and 8 players, 95 px clamps to 34; very large lobbies bottom out at 24 and
            // can run past the screen.
            var rowH = Mathf.Clamp(roomForRows / Mathf.Max(1, rows.Count), 24f * s, 34f * s);
            var bodyH = titleH + waitH + stuckH + legend + rows.Count * rowH + footer + 6f * s;

            if (repaint)
            {
                // PanelRight and DrawnAt are updated only on repaints, the frames that put the
                // panel on screen.
                PanelRight = pad + width;
                DrawnAt = Time.unscaledTime;
            }

            var mouse = Event.current.mousePosition;

            if (repaint)
            {
                Ui.Panel(new Rect(pad, top, width, bodyH), Ui.Fill, Ui.Alpha(Ui.Yellow, 0.55f), 14f, 1.5f);
                Ui.Line(new Rect(pad + rowGap, top + titleH - Mathf.Max(1f, s), width - rowGap * 2, Mathf.Max(1f, s)), Ui.Alpha(Ui.Yellow, 0.25f));

                var title = new Rect(pad + rowGap, top, width, titleH);
                Ui.Label(title, $"{L.T("PLAYERS")}  <color=#f5efe5>{rows.Count}{(v.MaxPlayers > 0 ? "/" + v.MaxPlayers : "")}</color>", 24f, Ui.Yellow, TextAnchor.MiddleLeft, false);
                // The results count is added only for the host, since results-screen waiting is
                // tracked only on the master client.
                var tally = $"<color=#5ee07a>●</color> {L.F("{0} ready", v.Ready)}    <color=#ffab33>●</color> {L.F("{0} loading", v.Loading)}" + (host ? $"    <color=#ff6b6b>●</color> {L.F("{0} results", v.Results)}" : "");
                Text(new Rect(pad, top, width - rowGap, titleH), tally, _smallRight!, Color.white);
            }

            var y = top + titleH;

            if (waitH > 0f)
            {
                if (repaint)
                {
                    var reason = resultsWait > 0f
                        ? L.F("Waiting {0} s for results screens · warning at {1} s", (int)resultsWait, (int)warn)
                        : L.F("Waiting {0} s for players to load the level · warning at {1} s", (int)loadWait, (int)warn);
                    // The line turns amber once the running timer reaches the warning time, and
                    // stays grey before that.
                    Text(new Rect(pad + rowGap, y, width - rowGap * 2, waitH), reason, _small!, (resultsWait > 0f ? resultsWait : loadWait) >= warn ? Amber : Grey);
                }

                y += waitH;
            }

            if (stuckH > 0f)
            {
                // The continue button is drawn only while LevelUnstick reports the host as stuck.
                // Stuck is false for non-hosts, so only the host ever gets it.
                if (Button(new Rect(pad + rowGap, y + 6f * s, width - rowGap * 2, stuckH - 10f * s), L.T("Continue without them"), Ui.Yellow, repaint, clickAt, mouse, null, preview: preview))
                {
                    LevelUnstick.Continue("pressed on the loading screen");
                    used = true;
                }

                y += stuckH;
            }

            if (repaint)
            {
                Text(new Rect(pad + rowGap, y, 240f * s, legend), L.T("PLAYER"), _small!, Grey);
                Text(new Rect(pad + rowGap + 250f * s, y, 140f * s, legend), L.T("STATUS"), _small!, Grey);
                Text(new Rect(pad + rowGap + 395f * s, y, 172f * s, legend), L.T("VOLUME"), _small!, Grey);
                Text(new Rect(pad + rowGap + 580f * s, y, 200f * s, legend), L.T("REMOVE (CLICK TWICE)"), _small!, Grey);
            }

            y += legend;

            var now = Time.unscaledTime;
            // An armed button expires here on any event once its 3 s run out, and then shows its
            // normal label again.
            if (_armedActor != 0 && now >= _armedUntil)
            {
                _armedActor = 0;
            }

            // Badge size for HOST, you and the tags, scaled like the fonts in Styles.
            var narrow = Mathf.RoundToInt(12f * s * (Ui.GameFont != null ? Ui.GameFontScale : 1f));
            for (var i = 0; i < rows.Count; i++)
            {
                var row = rows[i];
                var line = new Rect(pad + 8f * s, y + 1f * s, width - 16f * s, rowH - 2f * s);

                if (repaint)
                {
                    var hovered = line.Contains(mouse) && !preview;
                    // Hover takes priority over the zebra tint, which lights only even-numbered
                    // rows, and only faintly.
                    Ui.Panel(line, hovered ? new Color(1f, 0.82f, 0.13f, 0.10f) : new Color(1f, 1f, 1f, i % 2 == 0 ? 0.04f : 0f), null, 7f, 1.5f);

                    var name = row.Name
                               + (row.Host ? $"  <size={narrow}><color=#ffd94a>{L.T("HOST")}</color></size>" : "")
                               + (row.You ? $"  <size={narrow}><color=#9aa4ad>{L.T("you")}</color></size>" : "")
                               + (row.Tags.Length > 0 ? $"  <size={narrow}><color=#9aa4ad>{row.Tags}</color></size>" : "");

                    Text(new Rect(pad + rowGap, y, 246f * s, rowH), name, _row!, Color.white);
                    // The stored status is an English key, so it is translated here at draw time.
                    Text(new Rect(pad + rowGap + 250f * s, y, 140f * s, rowH), $"● {L.T(row.Status)}", _row!, row.StatusColour);
                }

                // A volume of -1 means no control (this client or no Steam id), so no bar is drawn
                // or hit-tested.
                if (row.Volume >= 0)
                {
                    var barH = Mathf.Min(rowH - 8f * s, 22f * s);
                    if (VolumeControl(new Rect(pad + rowGap + 395f * s, y + (rowH - barH) / 2f, 172f * s, barH), row, repaint, clickAt, mouse, v.Preview, s))
                    {
                        used = true;
                    }
                }

                if (row.CanRemove)
                {
                    var bx = pad + rowGap + 580f * s;
                    var barH = Mathf.Min(rowH - 6f * s, 26f * s);
                    // Three buttons of 62 plus two 6 px gaps take 198 px; two of 94 plus one gap
                    // take 194. Either way they fit the 200 px column.
                    var barW = row.CanBlock ? 62f * s : 94f * s;
                    var actions = row.CanBlock ? new[] { "kick", "ban", "block" } : new[] { "kick", "ban" };
                    foreach (var how in actions)
                    {
                        // A button is armed only for the actor and action of the first click.
                        // Pressing a different action or row re-arms that one instead of
                        // confirming.
                        var armed = _armedActor == row.Actor && _armedHow == how;
                        var label = armed ? L.T("Sure?") : how == "kick" ? L.T("Kick") : how == "ban" ? L.T("Ban") : L.T("Block");
                        if (Button(new Rect(bx, y + (rowH - barH) / 2f, barW, barH), label, how == "kick" ? Ui.Orange : Ui.Red, repaint, clickAt, mouse, fill: armed ? DarkRed : null, preview: v.Preview))
                        {
                            used = true;
                            if (armed)
                            {
                                // Disarmed before the removal call, so one press can never confirm
                                // twice.
                                _armedActor = 0;
                                // Any error Hub.Remove reports is shown to the user as a notice
                                // for 5 s; otherwise the notice reads "Done.".
                                Hub.Remove(row.Actor, how, 0, out var error);
                                StatusOverlay.ShowNotice(error != null ? L.Remote(error) : L.T("Done."), 5f);
                            }
                            else
                            {
                                _armedActor = row.Actor;
                                _armedHow = how;
                                // The window is measured from this click, in unscaled time, so the
                                // game's time scale doesn't change it.
                                _armedUntil = now + ConfirmSeconds;
                            }
                        }

                        bx += barW + 6f * s;
                    }
                }

                y += rowH;
            }

            if (repaint)
            {
                Text(new Rect(pad + rowGap, y + 2f * s, width - rowGap * 2, footer), $"LJ+ · {L.T("your mouse is free while this shows · Display > Loading Screen Players turns it off")}", _small!, Grey);
            }
        }
        finally
        {
            // Runs even when drawing throws, so a failure inside cannot leave the GUI colour or
            // matrix changed for later drawing.
            GUI.color = oldColour;
            GUI.matrix = oldMatrix;
        }
    }

    /// <summary>
    /// The per-row volume bar. `&lt;`/`&gt;` step by 25; a click on the bar itself snaps to the
    /// nearest step of 25 between 0 and 200. True when the volume was changed.
    /// </summary>
    private static bool VolumeControl(Rect r, Row row, bool repaint, Vector2? clickAt, Vector2 mouse, bool preview, float s)
    {
        var h = r.height;
        // The step buttons are squares as tall as the bar and sit at its two ends; the bar fills
        // the space between, with 4-unit gaps.
        var dec = new Rect(r.x, r.y, h, h);
        var inc = new Rect(r.xMax - h, r.y, h, h);
        var bar = new Rect(dec.xMax + 4f * s, r.y, r.width - 2f * h - 8f * s, h);

        if (repaint)
        {
            foreach (var (rect, label) in new[] { (dec, "<"), (inc, ">") })
            {
                var hovered = rect.Contains(mouse) && !preview;
                Ui.Panel(rect, hovered ? Ui.Alpha(Ui.Yellow, 0.25f) : new Color(0.08f, 0.08f, 0.09f, 0.9f), Ui.Alpha(Ui.Yellow, 0.75f), 5f, 1f);
                Text(rect, label, _button!, Ui.Yellow);
            }

            // Above 0.06 counts as speaking and lights the border and the dot. The faint level
            // fill starts lower, above 0.01.
            var speaking = row.Level > 0.06f;
            Ui.Panel(bar, new Color(0.08f, 0.08f, 0.1f, 0.9f), speaking ? Ui.Alpha(Ui.Green, 0.95f) : Ui.Alpha(Ui.Yellow, 0.5f), 5f, speaking ? 2f : 1f);

            // The dot left of the bar lights up green while the player is speaking.
            var dot = 9f * s;
            Ui.Panel(new Rect(r.x - dot - 6f * s, r.y + (h - dot) / 2f, dot, dot), speaking ? Ui.Green : new Color(1f, 1f, 1f, 0.12f), null, 5f, 1.5f);

            var pad = 2f * s;
            // 200% fills the whole bar and 100% reaches the middle mark.
            var fill = Mathf.Clamp01(row.Volume / 200f);
            if (fill > 0f)
            {
                Ui.Panel(new Rect(bar.x + pad, bar.y + pad, (bar.width - pad * 2f) * fill, bar.height - pad * 2f), Ui.Alpha(Ui.Orange, 0.85f), null, 4f, 1.5f);
            }

            // A mark at the middle of the bar, where 100% sits.
            Ui.Line(new Rect(bar.x + bar.width * 0.5f, bar.y + pad, Mathf.Max(1f, s), bar.height - pad * 2f), new Color(1f, 1f, 1f, 0.3f));

            if (row.Level > 0.01f)
            {
                Ui.Panel(new Rect(bar.x + pad, bar.y + pad, (bar.width - pad * 2f) * Mathf.Clamp01(row.Level), bar.height - pad * 2f), new Color(0.6f, 1f, 0.65f, 0.45f), null, 4f, 1.5f);
            }

            // The percentage is drawn last, so it sits on top of both fills.
            Text(bar, $"{row.Volume}%", _button!, Color.white);
        }

        if (preview || clickAt == null)
        {
            return false;
        }

        var at = clickAt.Value;
        int next;
        if (dec.Contains(at))
        {
            // Steps may go out of range here; the clamp below holds the result at 0–200.
            next = row.Volume - 25;
        }
        else if (inc.Contains(at))
        {
            next = row.Volume + 25;
        }
        else if (bar.Contains(at))
        {
            // The click's position across the bar is turned into eighths and rounded. A click 40%
            // across gives 3.2 → 3 → 75%, and the right end gives 200%.
            next = Mathf.RoundToInt(Mathf.Clamp01((at.x - bar.x) / bar.width) * 8f) * 25;
        }
        else
        {
            return false;
        }

        next = Mathf.Clamp(next, 0, 200);
        // The new value goes out as a percent string. Writing it back into the row also makes the
        // same event and later draws show it straight away.
        PlayerVolume.Set(row.Actor, row.SteamId, next + "%");
        row.Volume = next;
        return true;
    }

    /// <summary>True when the button is clicked (never on a repaint); the caller has to consume the event.</summary>
    private static bool Button(Rect r, string label, Color colour, bool repaint, Vector2? clickAt, Vector2 mouse, Color? fill, bool preview = false)
    {
        // A repaint only draws the button and can never report a click, so drawing and clicking
        // happen in separate events.
        if (repaint)
        {
            var hovered = r.Contains(mouse) && !preview;
            Ui.Panel(
                r,
                fill ?? (hovered ? new Color(colour.r * 0.35f, colour.g * 0.35f, colour.b * 0.35f, 0.95f) : new Color(colour.r * 0.12f, colour.g * 0.12f, colour.b * 0.12f, 0.9f)),
                Ui.Alpha(colour, 0.9f),
                7f,
                1.5f);
            // White text marks an armed (filled) or hovered button; otherwise the text takes the
            // button's colour.
            Text(r, label, _button!, fill.HasValue || hovered ? Color.white : colour);
            return false;
        }

        // Only the press position is tested, not the current mouse, so the hit matches the
        // rectangle just drawn.
        return clickAt.HasValue && r.Contains(clickAt.Value);
    }

    private static void Fill(Rect r, Color c)
    {
        if (_white == null)
        {
            _white = new Texture2D(1, 1);
            _white.SetPixel(0, 0, Color.white);
            _white.Apply();
        }

        GUI.color = c;
        GUI.DrawTexture(r, _white);
        GUI.color = Color.white;
    }

    private static void Text(Rect r, string text, GUIStyle style, Color colour)
    {
        // Colour tags are stripped for the shadow so rich-text colours can't override its black.
        // Size tags stay, so the shadow keeps the same layout.
        var plain = System.Text.RegularExpressions.Regex.Replace(text, @"</?color[^>]*>", "");
        // The shadow offset grows with the UI scale but is never under one pixel.
        var thickness = Mathf.Max(1f, _scale);
        var old = style.normal.textColor;

        style.normal.textColor = new Color(0f, 0f, 0f, 0.75f);
        GUI.Label(new Rect(r.x + thickness, r.y + thickness, r.width, r.height), plain, style);

        style.normal.textColor = colour;
        GUI.Label(r, text, style);

        // The style objects are shared by every call, so the colour is put back after each use.
        style.normal.textColor = old;
    }
}

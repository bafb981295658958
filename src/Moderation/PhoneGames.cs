/*
 * Runs a set of small arcade games on the phone screen. A catalogue builds one instance per tab;
 * Tick feeds each frame's input to the game on the shown tab, and Draw lays out its header,
 * playfield, pause banner and help text. Every game derives from Game, which holds the shared
 * score and run-state flags and routes starting and ending through Start and End, so play counts
 * and best scores are handled in one place. Bests and play counts belong to the first round's
 * games only. They are read lazily from a store file on first need and written back when a play
 * starts or a best is beaten.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LateJoinPlus.Core;
using UnityEngine;

namespace LateJoinPlus.Moderation
{
    // Little arcade games for the phone, drawn with the phone's own primitives.
    internal static class PhoneGames
    {
        // One table of the games, so the order on the grid and the rounds started by Fresh stay
        // one decision.
        private static readonly (CallPhone.Tab Id, Func<Game> Create)[] Catalog = new[]
        {
            (CallPhone.Tab.Snake, (Func<Game>)(() => new SnakeGame())),
            (CallPhone.Tab.Blocks, (Func<Game>)(() => new BlocksGame())),
            (CallPhone.Tab.Hopper, (Func<Game>)(() => new HopGame())),
            (CallPhone.Tab.Bricks, (Func<Game>)(() => new BricksGame())),
            (CallPhone.Tab.Raid, (Func<Game>)(() => new RaidGame())),
            (CallPhone.Tab.Rally, (Func<Game>)(() => new RallyGame())),
            (CallPhone.Tab.Loader, (Func<Game>)(() => new LoaderGame())),
            (CallPhone.Tab.Duel, (Func<Game>)(() => new DuelGame())),
            (CallPhone.Tab.Merge, (Func<Game>)(() => new MergeGame())),
            (CallPhone.Tab.Echo, (Func<Game>)(() => new EchoGame())),
            (CallPhone.Tab.Flutter, (Func<Game>)(() => new FlutterGame())),
            (CallPhone.Tab.Catch, (Func<Game>)(() => new CatchGame()))
        };
        /// <summary>
        /// Tab ids in catalogue order. BestOf and MostPlayed use an index into this array to reach
        /// the matching entry of Real, so both arrays must keep the same length and order.
        /// </summary>
        internal static readonly CallPhone.Tab[] Tabs = Catalog.Select(c => c.Id).ToArray();

        // The round the player is in.
        private static Dictionary<CallPhone.Tab, Game> _live = Fresh();

        /// <summary>
        /// Enumerates the games of whichever round is currently swapped in.
        /// </summary>
        private static IEnumerable<Game> All => _live.Values;

        /// <summary>
        /// Looks up the game for a tab in the current round. A tab the round has no entry for
        /// yields null, which Tick, Draw and Leave treat as nothing to do.
        /// </summary>
        internal static Game Of(CallPhone.Tab tab) => _live.TryGetValue(tab, out var game) ? game : null;

        /// <summary>
        /// Typed shortcuts into the current round. The cast yields null when the tab is absent, and
        /// throws if a swapped-in round maps the tab to another game type.
        /// </summary>
        internal static SnakeGame Snake => (SnakeGame)Of(CallPhone.Tab.Snake);
        internal static BlocksGame Blocks => (BlocksGame)Of(CallPhone.Tab.Blocks);
        internal static HopGame Hop => (HopGame)Of(CallPhone.Tab.Hopper);
        internal static BricksGame Bricks => (BricksGame)Of(CallPhone.Tab.Bricks);

        // -- Records ------------------------------------------------------------------------

        // The bests and the play counts of the real games, one row per game.
        private const string BestFile = "phone-games.txt";
        /// <summary>
        /// Set before the first read, so LoadBests runs at most once even when that read fails and
        /// is only logged.
        /// </summary>
        private static bool _loaded;

        // A round that was never played: every game fresh.
        internal static Dictionary<CallPhone.Tab, Game> Fresh()
        {
            // Each call runs every catalogue factory again, so two rounds built by Fresh never
            // share a game object.
            var games = new Dictionary<CallPhone.Tab, Game>();
            foreach (var (tab, create) in Catalog) games[tab] = create();
            return games;
        }

        // Swap the round onto the phone and hand back the one that was on it.
        internal static Dictionary<CallPhone.Tab, Game> SwapIn(Dictionary<CallPhone.Tab, Game> games)
        {
            // A plain reference exchange. The caller keeps the old dictionary and can pass it back
            // later to restore that round's games with their in-progress state.
            var old = _live;
            _live = games;
            return old;
        }

        // The games of the first round: the ones whose bests and play counts are kept.
        private static readonly Game[] Real = Tabs.Select(t => _live[t]).ToArray();

        /// <summary>
        /// Reads the best from Real, the first round's instances, so after a SwapIn the result
        /// still reflects the record-keeping games. A tab that is not in the catalogue returns 0.
        /// </summary>
        internal static int BestOf(CallPhone.Tab tab)
        {
            LoadBests();
            int index = Array.IndexOf(Tabs, tab);
            return index < 0 ? 0 : Real[index].Best;
        }

        // The games played most, ties kept in catalogue order.
        internal static CallPhone.Tab[] MostPlayed(int count)
        {
            LoadBests();
            // Pairs each tab with its catalogue index so ThenBy can order ties by it. Example:
            // plays of 5, 2, 5 for the first three tabs give tab 0, then tab 2, then tab 1. A
            // count larger than the catalogue returns every tab, and a count of zero returns none.
            return Tabs.Select((t, i) => (Tab: t, Index: i))
                .OrderByDescending(x => Real[x.Index].Plays)
                .ThenBy(x => x.Index)
                .Take(count)
                .Select(x => x.Tab)
                .ToArray();
        }

        /// <summary>
        /// Counts one play for a record-keeping game and saves at once. Games of a swapped-in round
        /// fail the Real check and leave the file untouched.
        /// </summary>
        private static void Played(Game g)
        {
            if (!Real.Contains(g)) return;
            // Loading before the increment matters. Without it, the save below could write this
            // session's small count over a larger count stored in the file.
            LoadBests();
            g.Plays++;
            SaveBests();
        }

        /// <summary>
        /// Raw key state for one key code. Down is true only on the frame the key went down; Held
        /// is true on every frame it stays down.
        /// </summary>
        internal static bool Down(KeyCode key) => Input.GetKeyDown(key);
        internal static bool Held(KeyCode key) => Input.GetKey(key);

        /// <summary>
        /// A pad counts as pressed this frame if any key code PhoneKeys maps to it went down, so
        /// several keys can drive the same action.
        /// </summary>
        internal static bool Down(Pad pad)
        {
            foreach (var key in PhoneKeys.Of(pad))
                if (Down(key)) return true;
            return false;
        }

        /// <summary>
        /// Held counterpart of Down(Pad): true while any bound key is down.
        /// </summary>
        internal static bool Held(Pad pad)
        {
            foreach (var key in PhoneKeys.Of(pad))
                if (Held(key)) return true;
            return false;
        }

        /// <summary>
        /// Per-frame entry point for the shown game. Any exception is handed to PhoneErrors.Report
        /// instead of leaving this method.
        /// </summary>
        internal static void Tick(CallPhone.Tab tab)
        {
            try { TickGame(tab); }
            catch (Exception e) { PhoneErrors.Report("PhoneGames.Tick", e); }
        }

        /// <summary>
        /// While a game is stopped, only Ok or Action act on it, and they start or resume it. While
        /// it runs, Ok goes to Enter (a pause by default, a hard drop in Blocks, a serve in
        /// Bricks), Action goes to the game's Action, and otherwise the game advances one frame.
        /// </summary>
        private static void TickGame(CallPhone.Tab tab)
        {
            var game = Of(tab);
            if (game is null) return;
            // Makes sure stored bests are merged in before any Start or End compares against them.
            LoadBests();
            if (!game.Running)
            {
                // Start chooses between a fresh round and a resume. The return keeps the same
                // frame from also running Update, where the game's own input checks would see the
                // start key still down.
                if (Down(Pad.Ok) || Down(Pad.Action)) game.Start();
                return;
            }
            if (Down(Pad.Ok))
            {
                // Ok is used up by Enter, and this frame's update is skipped.
                game.Enter();
                return;
            }
            if (Down(Pad.Action))
            {
                game.Action();
                // An Action can end the round; for example, a Blocks hard drop can spawn a piece
                // with no room. The check stops Update from running on a round that has already
                // ended.
                if (!game.Running) return;
            }
            // Frame time is unscaled, so the game world's time scale does not affect the phone
            // games. It is capped at 0.1 s so a long hitch advances a game by at most a tenth of a
            // second; several games clamp it again inside Update.
            game.Update(Mathf.Min(Time.unscaledDeltaTime, 0.1f));
        }

        /// <summary>
        /// Leaving a tab pauses its game without ending it. Started stays set, so the next Start
        /// resumes rather than resets.
        /// </summary>
        internal static void Leave(CallPhone.Tab tab)
        {
            var game = Of(tab);
            if (game != null) game.Running = false;
        }

        /// <summary>
        /// Reads rows of type name, best and an optional play count. Each record-keeping game is
        /// raised to at least the stored values, so values earned before the first load are never
        /// lowered. Rows that are short or name no catalogued game are skipped, and a null read
        /// counts as no rows.
        /// </summary>
        private static void LoadBests()
        {
            if (_loaded) return;
            _loaded = true;
            try
            {
                foreach (var row in Store.Read(BestFile) ?? new List<string[]>())
                {
                    if (row.Length < 2) continue;
                    // Rows are matched by the runtime type name, so a renamed game class no longer
                    // finds its saved row.
                    var game = Real.FirstOrDefault(x => x.GetType().Name == row[0]);
                    if (game == null) continue;
                    // Math.Max merges instead of overwriting. Example: an in-memory best of 120
                    // against a stored 90 keeps 120.
                    game.Best = Math.Max(game.Best, Store.ToInt(row[1]));
                    if (row.Length >= 3) game.Plays = Math.Max(game.Plays, Store.ToInt(row[2]));
                }
            }
            catch (Exception e)
            {
                // A failed read is only logged. _loaded is already true, so the read is not tried
                // again this session.
                Log.Debug("Phone games: couldn't read the best scores: " + e.Message);
            }
        }

        /// <summary>
        /// Rewrites the whole file from Real, one line per game with type name, best and plays, in
        /// the column order LoadBests reads back.
        /// </summary>
        private static void SaveBests()
        {
            try
            {
                Store.Write(BestFile, Real.Select(g => Store.Line(g.GetType().Name, g.Best, g.Plays)),
                    "Best scores in the phone's games (LateJoinPlus).");
            }
            catch (Exception e)
            {
                Log.Debug("Phone games: couldn't save the best scores: " + e.Message);
            }
        }

        // -- Drawing helpers ----------------------------------------------------------------

        private static float S => Ui.S;

        /// <summary>
        /// Blends a colour toward black by fraction k: 0 leaves it unchanged, 1 gives black.
        /// </summary>
        internal static Color Darker(Color c, float k) => Color.Lerp(c, Color.black, k);
        /// <summary>
        /// Lighter blends toward white the same way. Bevel uses both for its shaded edges.
        /// </summary>
        internal static Color Lighter(Color c, float k) => Color.Lerp(c, Color.white, k);

        /// <summary>
        /// Maps grid coordinates to a pixel rect inside field, shrinking each side by inset as a
        /// fraction of the cell. x and y are floats, so fractional positions work, as Hop uses for
        /// its drifting frog. Example: a 140 px wide field with 14 columns has 10 px cells, so
        /// inset 0.1 puts cell x = 2 at 21 px from the left edge, 8 px wide.
        /// </summary>
        internal static Rect CellRect(Rect field, int cols, int rows, float x, float y, float inset = 0f)
        {
            float cw = field.width / cols;
            float ch = field.height / rows;
            return new Rect(field.x + x * cw + cw * inset, field.y + y * ch + ch * inset,
                cw * (1f - inset * 2f), ch * (1f - inset * 2f));
        }

        /// <summary>
        /// Draws a raised tile from four overlapping fills. They are a dark full rect, a light rect
        /// cut short on the right and bottom, the base colour inset on every side, and a faint
        /// white band over the top 30 percent of that inset. Each fill covers part of the one
        /// before, so their order sets the shading.
        /// </summary>
        internal static void Bevel(Rect r, Color c)
        {
            // Edge thickness is 16 percent of the shorter side, rounded, and at least 1 px.
            // Example: a 20 by 30 px rect gives round(3.2) = 3 px.
            float edge = Mathf.Max(1f, Mathf.Round(Mathf.Min(r.width, r.height) * 0.16f));
            Ui.Line(r, Darker(c, 0.5f));
            Ui.Line(new Rect(r.x, r.y, r.width - edge, r.height - edge), Lighter(c, 0.45f));
            Ui.Line(new Rect(r.x + edge, r.y + edge, r.width - edge * 2f, r.height - edge * 2f), c);
            Ui.Line(new Rect(r.x + edge, r.y + edge, r.width - edge * 2f, Mathf.Max(1f, (r.height - edge * 2f) * 0.3f)), new Color(1f, 1f, 1f, 0.12f));
        }

        /// <summary>
        /// Draws a disc and, unless shine is off, a smaller white glint in its upper left. The
        /// glint's opacity follows the colour's alpha, so a fading ball's glint fades with it.
        /// </summary>
        internal static void Ball(Rect r, Color c, bool shine = true)
        {
            CallPhone.Disc(r, c);
            if (shine)
            {
                float glint = r.width * 0.32f;
                CallPhone.Disc(new Rect(r.x + r.width * 0.2f, r.y + r.height * 0.16f, glint, glint), new Color(1f, 1f, 1f, 0.55f * c.a));
            }
        }

        /// <summary>
        /// Draws only the interior lines, 1 to cols - 1 and 1 to rows - 1, at whole-pixel
        /// positions. The outer edge is left to whatever frames the field.
        /// </summary>
        private static void GridLines(Rect field, int cols, int rows, float alpha)
        {
            var colour = new Color(1f, 1f, 1f, alpha);
            // Line width follows the UI scale but never drops below one pixel.
            float w = Mathf.Max(1f, S * 0.75f);
            for (int x = 1; x < cols; x++)
                Ui.Line(new Rect(Mathf.Round(field.x + field.width * x / cols), field.y, w, field.height), colour);
            for (int y = 1; y < rows; y++)
                Ui.Line(new Rect(field.x, Mathf.Round(field.y + field.height * y / rows), field.width, w), colour);
        }

        /// <summary>
        /// Drawing entry point for the shown game. Exceptions go to PhoneErrors.Report, as they do
        /// in Tick.
        /// </summary>
        internal static void Draw(CallPhone.Tab tab, Rect r)
        {
            try { DrawGame(tab, r); }
            catch (Exception e) { PhoneErrors.Report("PhoneGames.Draw", e); }
        }

        /// <summary>
        /// Lays the tab out from top to bottom. First come the score line and status, which Blocks
        /// skips, then the playfield fitted to the game's aspect in the space left, then the help
        /// paragraph at the bottom. A game that is not running gets a dimmed field and a centred
        /// banner.
        /// </summary>
        private static void DrawGame(CallPhone.Tab tab, Rect r)
        {
            var game = Of(tab);
            if (game is null) return;
            LoadBests();
            // Until its first Start a game only holds what its constructor set. Reset gives it a
            // real board to show, and Prepared keeps that from repeating every frame.
            if (!game.Started && !game.Prepared)
            {
                // Attract mode, until the first real round starts it.
                game.Reset();
                game.Prepared = true;
            }
            // Blocks draws score, best, lines and level in its own side column, so the shared
            // header lines are left out for it.
            bool blocks = game is BlocksGame;

            float y = 2 * S;
            if (!blocks)
            {
                // Best shows the larger of the stored best and the current score, so a round
                // beating the record shows it before End stores it.
                Ui.Label(new Rect(r.x, r.y + y, r.width, 20 * S), L.F("Score {0}   Best {1}", game.Score, Mathf.Max(game.Best, game.Score)), 12, Ui.Text, TextAnchor.MiddleRight, false, true);
                y += 20 * S;
            }
            string status = game.Status;
            if (status != null && !blocks) { Ui.Label(new Rect(r.x, r.y + y, r.width, 18 * S), status, 11, Ui.Muted, TextAnchor.MiddleRight, false, true); y += 18 * S; }

            // The footer is sized to the wrapped help text plus a margin, so long help does not
            // run into the field.
            float footH = Ui.ParagraphHeight(game.Help, 11, r.width) + 8 * S;
            var panel = new Rect(r.x, r.y + y, r.width, r.height - y - footH);
            // The field takes the largest size with the game's aspect that fits the panel less 6
            // scaled px. Example at S = 1 for a 300 by 400 panel and Snake's 14/16 = 0.875: width
            // = min(294, 394 x 0.875 = 344.75) = 294 and height = 294 / 0.875 = 336.
            float fieldW = Mathf.Min(panel.width - 6 * S, (panel.height - 6 * S) * game.Aspect);
            float fieldH = fieldW / game.Aspect;
            // Position and size are rounded to whole pixels, so grid lines and cell edges inside
            // land on pixel boundaries.
            var field = new Rect(Mathf.Round(panel.center.x - fieldW / 2f), Mathf.Round(panel.y + (panel.height - fieldH) / 2f),
                Mathf.Round(fieldW), Mathf.Round(fieldH));

            float border = 3 * S;
            // The frame is drawn first and reaches 3 scaled px past the field on each side; the
            // game then covers its middle, leaving only the border visible.
            Ui.Panel(new Rect(field.x - border, field.y - border, field.width + border * 2f, field.height + border * 2f), new Color(0.13f, 0.12f, 0.11f), new Color(1f, 1f, 1f, 0.14f), 6, 1);
            game.Draw(field);
            if (!game.Running)
            {
                // The banner follows three states. Over shows game over, started but stopped shows
                // paused, and never started shows the game's name.
                string banner = game.Over ? L.T("Game over") : game.Started ? L.T("Paused") : game.Name;
                string hint = game.Over ? L.T("Enter to play again") : game.Started ? L.T("Enter to go on") : L.T("Enter to start");
                Ui.Line(field, new Color(0f, 0f, 0f, 0.5f));
                bool newBest = game.Over && game.NewBest;
                // The box is as wide as the wider of banner and hint plus 36 scaled px, but at
                // most the field width less 16 scaled px.
                float boxW = Mathf.Min(field.width - 16 * S, Mathf.Max(Ui.Width(banner.ToUpperInvariant(), 20, true), Ui.Width(hint, 13, false)) + 36 * S);
                float boxH = (newBest ? 96 : 76) * S;   // the new best gets a line of its own
                var bannerBox = new Rect(field.center.x - boxW / 2f, field.center.y - boxH / 2f, boxW, boxH);
                Ui.Panel(bannerBox, new Color(0.06f, 0.05f, 0.04f, 0.94f), Ui.Alpha(Ui.Yellow, 0.55f), 10, 1.5f);
                Ui.Label(new Rect(bannerBox.x, bannerBox.y + 8 * S, bannerBox.width, 30 * S), Ui.Fit(banner.ToUpperInvariant(), 20, bannerBox.width - 12 * S, true), 20, Ui.Yellow, TextAnchor.MiddleCenter, true, true);
                Ui.Label(new Rect(bannerBox.x, bannerBox.y + 42 * S, bannerBox.width, 22 * S), Ui.Fit(hint, 13, bannerBox.width - 12 * S, false), 13, Ui.Text, TextAnchor.MiddleCenter, false, true);
                if (newBest)
                    Ui.Label(new Rect(bannerBox.x, bannerBox.y + 66 * S, bannerBox.width, 20 * S), Ui.Fit(L.T("New best!"), 13, bannerBox.width - 12 * S, true),
                        13, Ui.Green, TextAnchor.MiddleCenter, true, true);
            }
            // The help text fills the footer reserved above, starting 6 scaled px below its top.
            Ui.Paragraph(new Rect(r.x, r.yMax - footH + 6 * S, r.width, footH), game.Help, 11, Ui.Muted, TextAnchor.UpperLeft);
        }

        /// <summary>
        /// Converts a rect in field units to pixels, clipping it to the field first; 0 to 1 spans
        /// the field's width on x and its height on y. A rect wholly outside comes back with zero
        /// width or height. Example: x = -0.1 with w = 0.3 clips to 0 to 0.2 of the width. The
        /// units stretch with the field, so a square needs h = w x Aspect, which is how Raid draws
        /// its stars.
        /// </summary>
        private static Rect ArcadeRect(Rect field, float x, float y, float w, float h)
        {
            float left = Mathf.Clamp01(x);
            float top = Mathf.Clamp01(y);
            float right = Mathf.Clamp01(x + w);
            float bottom = Mathf.Clamp01(y + h);
            return new Rect(field.x + left * field.width, field.y + top * field.height,
                Mathf.Max(0f, right - left) * field.width, Mathf.Max(0f, bottom - top) * field.height);
        }
        /// <summary>
        /// Fills a unit rect, skipping it when clipping left nothing.
        /// </summary>
        private static void ArcadeInk(Rect field, float x, float y, float w, float h, Color colour)
        {
            var r = ArcadeRect(field, x, y, w, h);
            if (r.width > 0f && r.height > 0f) Ui.Line(r, colour);
        }
        /// <summary>
        /// Same clipping rule as ArcadeInk, but draws a ball into whatever part of the rect is
        /// left.
        /// </summary>
        private static void ArcadeBall(Rect field, float x, float y, float w, float h, Color colour, bool shine = true)
        {
            var r = ArcadeRect(field, x, y, w, h);
            if (r.width > 0f && r.height > 0f) Ball(r, colour, shine);
        }

        // Sweeps a moving point against a box, so narrow walls stay solid on a slow frame.
        private static bool ClassicSweep(float x0, float y0, float x1, float y1, float left, float top, float right, float bottom)
        {
            // Treats the move as a segment from (x0, y0) at t = 0 to (x1, y1) at t = 1, and
            // narrows the window [enter, exit] axis by axis. The segment touches the box if a
            // window remains. Example: x moving from 0 to 1 against 0.4 to 0.6, with y inside its
            // range, leaves enter 0.4 and exit 0.6. That is a hit even though neither end point
            // lies inside.
            float enter = 0f, exit = 1f;
            return ClassicSweepAxis(x0, x1 - x0, left, right, ref enter, ref exit) &&
                   ClassicSweepAxis(y0, y1 - y0, top, bottom, ref enter, ref exit);
        }
        /// <summary>
        /// For one axis, finds the fractions a and b where the segment crosses min and max, then
        /// keeps the later entry and the earlier exit. With no movement on the axis it is a plain
        /// inside test, and the window is left as it was.
        /// </summary>
        private static bool ClassicSweepAxis(float start, float delta, float min, float max, ref float enter, ref float exit)
        {
            // Avoids dividing by zero; the boundaries count as inside.
            if (delta == 0f) return start >= min && start <= max;
            float a = (min - start) / delta, b = (max - start) / delta;
            enter = Mathf.Max(enter, Mathf.Min(a, b));
            exit = Mathf.Min(exit, Mathf.Max(a, b));
            return enter <= exit;
        }

        // -- The game ----------------------------------------------------------------------

        internal abstract class Game
        {
            /// <summary>
            /// Score of the current round; End compares it with Best.
            /// </summary>
            internal int Score;
            /// <summary>
            /// Best score on record; only record-keeping games load and save it.
            /// </summary>
            internal int Best;
            /// <summary>
            /// True while the game advances each frame. A pause, Leave and End clear it.
            /// </summary>
            internal bool Running;
            /// <summary>
            /// Set by End. The next Start then begins a fresh round instead of resuming.
            /// </summary>
            internal bool Over;
            /// <summary>
            /// Set by the first Start. Together with Over it decides between a reset and a resume.
            /// </summary>
            internal bool Started;
            /// <summary>
            /// Set once by DrawGame after its one Reset before the first round.
            /// </summary>
            internal bool Prepared;
            /// <summary>
            /// Set when End raised Best. It drives the extra banner line, and Start clears it.
            /// </summary>
            internal bool NewBest;
            /// <summary>
            /// Rounds started, counted by Played and kept in the file.
            /// </summary>
            internal int Plays;

            internal abstract string Name { get; }
            internal abstract string Help { get; }
            /// <summary>
            /// Puts the board into its starting state. Start calls it for each new round, and
            /// DrawGame calls it once before the first.
            /// </summary>
            internal abstract void Reset();
            /// <summary>
            /// Advances one frame while running. dt is unscaled and at most 0.1 s.
            /// </summary>
            internal abstract void Update(float dt);
            /// <summary>
            /// Draws into a pixel rect whose shape DrawGame has matched to Aspect.
            /// </summary>
            internal abstract void Draw(Rect field);
            /// <summary>
            /// Field width divided by field height, which DrawGame uses to size the field.
            /// </summary>
            internal abstract float Aspect { get; }

            /// <summary>
            /// Default for Ok while running: pause. Overrides can give Ok a game action instead.
            /// </summary>
            internal virtual void Enter() { Running = false; }
            /// <summary>
            /// Does nothing by default, so Action is then only a start key.
            /// </summary>
            internal virtual void Action() { }
            /// <summary>
            /// The pad a bot would press this frame, or null for none; the base game has none.
            /// </summary>
            internal virtual Pad? Bot() => null;
            /// <summary>
            /// The bot time in seconds a game reports: 30 here, changed by some overrides.
            /// </summary>
            internal virtual float BotSeconds => 30f;
            /// <summary>
            /// Default bot check: any positive score passes, described by the score.
            /// </summary>
            internal virtual bool BotPassed(out string how)
            {
                how = "score " + Score;
                return Score > 0;
            }
            /// <summary>
            /// Hook for putting a game into a hand-set mid-round state; empty by default.
            /// </summary>
            internal virtual void SetUpShowcase() { }
            /// <summary>
            /// Optional second header line; null hides it.
            /// </summary>
            internal virtual string Status => null;

            /// <summary>
            /// Resets and counts a play only when the last round is over or none has started;
            /// otherwise it only resumes. The flags are set after Reset, so the new round begins
            /// with Over and NewBest cleared whatever Reset did.
            /// </summary>
            internal void Start()
            {
                if (Over || !Started)
                {
                    Reset();
                    Started = true;
                    Over = false;
                    NewBest = false;
                    // Played saves the count at once, so a round is counted even if it is never
                    // finished.
                    Played(this);
                }
                Running = true;
            }

            /// <summary>
            /// Stops the round and marks it over. Only record-keeping games then compare and save a
            /// best, and the file is written only when the score beats it. Example: Best 120 with
            /// Score 150 sets Best to 150 and NewBest; a Score of 120 changes nothing, as a tie is
            /// not a new best.
            /// </summary>
            internal void End()
            {
                Running = false;
                Over = true;
                if (!Real.Contains(this)) return;
                // Loads first so the comparison is against the stored best, and the save below
                // cannot write over a higher stored value.
                LoadBests();
                if (Score > Best)
                {
                    Best = Score;
                    NewBest = true;
                    SaveBests();
                }
            }
        }

        // A held key that fires once, then again after a delay and on a steady beat.
        internal sealed class Repeat
        {
            /// <summary>
            /// Unscaled time at which the held key next fires.
            /// </summary>
            private float _next;
            /// <summary>
            /// While set, the key is ignored until it has been let go once.
            /// </summary>
            private bool _waitForRelease;

            /// <summary>
            /// Called when a new piece or level appears, so a key still held from before does not
            /// act on it.
            /// </summary>
            internal void WaitForRelease() { _waitForRelease = true; }

            /// <summary>
            /// Returns true on the press frame, then after first seconds of holding, then every
            /// every seconds. Example with the defaults: a press at 0.0 fires, and holding fires
            /// again at the first frames at or past 0.17, 0.225, 0.28 and so on.
            /// </summary>
            internal bool Fire(Pad key, float first = 0.17f, float every = 0.055f)
            {
                if (_waitForRelease)
                {
                    // Still held from before: the key is ignored and no repeat is armed.
                    if (Held(key)) return false;
                    _waitForRelease = false;
                }
                if (Down(key))
                {
                    _next = Time.unscaledTime + first;
                    return true;
                }
                if (Held(key) && Time.unscaledTime >= _next)
                {
                    _next = Time.unscaledTime + every;
                    return true;
                }
                return false;
            }
        }

        // -- Snake --------------------------------------------------------------------------
        internal sealed class SnakeGame : Game
        {
            /// <summary>
            /// The board is 14 columns by 16 rows, and Aspect is built from the same pair.
            /// </summary>
            internal const int Cols = 14;
            internal const int Rows = 16;
            private static readonly Color HeadColour = new Color(0.62f, 0.95f, 0.42f);
            private static readonly Color TailColour = new Color(0.12f, 0.45f, 0.2f);
            /// <summary>
            /// Cells from the head at index 0 to the tail at the end.
            /// </summary>
            internal readonly List<Vector2Int> Body = new List<Vector2Int>();
            /// <summary>
            /// Direction of the last step; each step moves the head by it.
            /// </summary>
            internal Vector2Int Dir = Vector2Int.right;
            /// <summary>
            /// Set to (-1, -1) when no free cell was left, and Draw then shows no food.
            /// </summary>
            internal Vector2Int Food;
            /// <summary>
            /// Queued direction changes, at most two, applied one per step. Two quick presses
            /// between steps therefore make a tight turn instead of one press being lost.
            /// </summary>
            private readonly Queue<Vector2Int> _turns = new Queue<Vector2Int>();
            private readonly System.Random _rng = new System.Random();
            /// <summary>
            /// Time gathered toward the next step.
            /// </summary>
            private float _wait;

            internal override string Name => L.T("Snake");
            internal override string Help => L.T("Arrows steer. Eat the dots, miss the walls and yourself. Enter pauses.");
            internal override float Aspect => (float)Cols / Rows;
            /// <summary>
            /// Step time falls by 3 ms per body cell from 0.16 s to a floor of 0.07 s. The starting
            /// 3 cells give 0.151 s, and 30 cells reach the floor.
            /// </summary>
            internal float StepSeconds => Mathf.Max(0.07f, 0.16f - Body.Count * 0.003f);

            internal override void Reset()
            {
                Body.Clear();
                // Starts three cells long on row 8, head at column 5 and tail at column 3, facing
                // right.
                for (int i = 0; i < 3; i++) Body.Add(new Vector2Int(5 - i, 8));
                Dir = Vector2Int.right;
                _turns.Clear();
                Score = 0;
                _wait = 0f;
                PlaceFood();
            }

            /// <summary>
            /// Lists every cell not under the body and picks one at random, so food never appears
            /// inside the snake. A full board leaves no free cell and puts Food off the board.
            /// </summary>
            internal void PlaceFood()
            {
                var free = new List<Vector2Int>();
                for (int x = 0; x < Cols; x++)
                    for (int y = 0; y < Rows; y++)
                    {
                        var cell = new Vector2Int(x, y);
                        if (!Body.Contains(cell)) free.Add(cell);
                    }
                Food = free.Count > 0 ? free[_rng.Next(free.Count)] : new Vector2Int(-1, -1);
            }

            /// <summary>
            /// Compares with the last queued turn, or Dir when none is queued, and drops a repeat
            /// or a reversal. Example: moving right, Up then Left are both queued; Up then Down
            /// keeps only Up, since Down reverses it.
            /// </summary>
            internal void Turn(Vector2Int d)
            {
                var last = _turns.Count > 0 ? _turns.Last() : Dir;
                if (d != last && d != -last && _turns.Count < 2) _turns.Enqueue(d);
            }

            /// <summary>
            /// Reads at most one arrow per frame, the first pressed of Up, Down, Left, Right, then
            /// runs as many steps as the gathered time covers.
            /// </summary>
            internal override void Update(float dt)
            {
                if (Down(Pad.Up)) Turn(new Vector2Int(0, -1));
                else if (Down(Pad.Down)) Turn(new Vector2Int(0, 1));
                else if (Down(Pad.Left)) Turn(Vector2Int.left);
                else if (Down(Pad.Right)) Turn(Vector2Int.right);
                _wait += dt;
                // Running is checked because a step can end the round. The loop also covers a long
                // frame that needs two steps.
                while (Running && _wait >= StepSeconds)
                {
                    _wait -= StepSeconds;
                    Step();
                }
            }

            /// <summary>
            /// Applies one queued turn, moves the head, checks the walls and the body, then grows
            /// or drops the tail.
            /// </summary>
            internal void Step()
            {
                if (_turns.Count > 0) Dir = _turns.Dequeue();
                var head = Body[0] + Dir;
                bool eats = head == Food;
                // The tail moves out of the way unless the snake grows this step.
                if (head.x < 0 || head.y < 0 || head.x >= Cols || head.y >= Rows ||
                    Body.Take(eats ? Body.Count : Body.Count - 1).Contains(head))
                {
                    // A crash ends the round before the body changes, so the final board shows the
                    // snake as it was just before it.
                    End();
                    return;
                }
                // The new head goes in front; when eating, the tail stays, which grows the snake
                // by one cell.
                Body.Insert(0, head);
                if (eats)
                {
                    // Ten points per food, so the score is ten times the cells grown.
                    Score += 10;
                    PlaceFood();
                    return;
                }
                // Dropping the tail keeps the length the same on an ordinary step.
                Body.RemoveAt(Body.Count - 1);
            }

            /// <summary>
            /// Draws a faint checkerboard, then the food, then body parts from tail to head so each
            /// part covers the joint behind it, and finally eyes facing Dir.
            /// </summary>
            internal override void Draw(Rect field)
            {
                Ui.Line(field, new Color(0.04f, 0.08f, 0.04f));
                for (int x = 0; x < Cols; x++)
                    for (int y = 0; y < Rows; y++)
                        if ((x + y) % 2 == 0) Ui.Line(CellRect(field, Cols, Rows, x, y), new Color(1f, 1f, 1f, 0.025f));

                float cell = field.width / Cols;
                if (Food.x >= 0)
                {
                    // The inset swings 0.025 either side of 0.14 of a cell at five radians a
                    // second, so the food pulses.
                    float inset = 0.14f + Mathf.Sin(Time.unscaledTime * 5f) * 0.025f;
                    var food = CellRect(field, Cols, Rows, Food.x, Food.y, inset);
                    // When Art.Sprite reports it drew nothing, a ball with a stalk and leaf is
                    // drawn instead.
                    if (!Art.Sprite("snake/food", food, Color.white, false, false))
                    {
                        Ball(food, new Color(0.92f, 0.22f, 0.2f));
                        Ui.Line(new Rect(food.center.x - cell * 0.04f, food.y - cell * 0.1f, Mathf.Max(1f, cell * 0.08f), cell * 0.16f), new Color(0.45f, 0.3f, 0.15f));
                        Ui.Panel(new Rect(food.center.x + cell * 0.02f, food.y - cell * 0.1f, cell * 0.2f, cell * 0.12f), new Color(0.4f, 0.8f, 0.35f), default, 99, 1.5f);
                    }
                }

                const float segmentInset = 0.1f;
                int count = Body.Count;
                for (int i = count - 1; i >= 0; i--)
                {
                    // t runs from 0 at the head to 1 at the tail and picks the colour between the
                    // two ends.
                    float t = count > 1 ? (float)i / (count - 1) : 0f;
                    var colour = Color.Lerp(HeadColour, TailColour, t);
                    var part = CellRect(field, Cols, Rows, Body[i].x, Body[i].y, segmentInset);
                    if (i > 0)
                    {
                        // The joint to the next part, so the body reads as one piece.
                        var next = CellRect(field, Cols, Rows, Body[i - 1].x, Body[i - 1].y, segmentInset);
                        // The joint covers the bounding box of this part and its neighbour toward
                        // the head, filling the gap the insets leave between cells.
                        Ui.Panel(Rect.MinMaxRect(Mathf.Min(part.xMin, next.xMin), Mathf.Min(part.yMin, next.yMin),
                            Mathf.Max(part.xMax, next.xMax), Mathf.Max(part.yMax, next.yMax)), colour, default, 5, 1.5f);
                    }
                    // The sprite tint fades toward a muted green along the body, as the fallback
                    // colours do.
                    if (!Art.Sprite("snake/body", part, Color.Lerp(Color.white, new Color(0.65f, 0.8f, 0.65f), t), false, true))
                        Ui.Panel(part, colour, default, 5, 1.5f);
                }

                if (count > 0)
                {
                    var head = CellRect(field, Cols, Rows, Body[0].x, Body[0].y, segmentInset);
                    var forward = new Vector2(Dir.x, Dir.y);
                    // side is forward turned a quarter turn. The eyes sit on both sides of the
                    // centre, pushed ahead along forward, and the pupils lean further ahead.
                    // Example: Dir right gives forward (1, 0) and side (0, 1).
                    var side = new Vector2(-forward.y, forward.x);
                    float eye = head.width * 0.26f;
                    for (int s = -1; s <= 1; s += 2)
                    {
                        Vector2 at = head.center + forward * head.width * 0.16f + side * s * head.width * 0.2f;
                        Ui.Panel(new Rect(at.x - eye / 2f, at.y - eye / 2f, eye, eye), Color.white, default, 99, 1.5f);
                        float pupil = eye * 0.5f;
                        Vector2 p = at + forward * eye * 0.18f;
                        Ui.Panel(new Rect(p.x - pupil / 2f, p.y - pupil / 2f, pupil, pupil), new Color(0.05f, 0.05f, 0.05f), default, 99, 1.5f);
                    }
                }
            }
        }

        // -- Blocks -------------------------------------------------------------------------
        internal sealed class BlocksGame : Game
        {
            /// <summary>
            /// The board is 10 columns by 18 rows.
            /// </summary>
            internal const int Cols = 10;
            internal const int Rows = 18;
            /// <summary>
            /// Each shape is four x, y pairs inside a square of its Box size; Spawn reads them two
            /// at a time.
            /// </summary>
            private static readonly int[][] Shapes =
            {
                new[] { 0, 1, 1, 1, 2, 1, 3, 1 }, new[] { 0, 0, 1, 0, 0, 1, 1, 1 }, new[] { 1, 0, 0, 1, 1, 1, 2, 1 },
                new[] { 1, 0, 2, 0, 0, 1, 1, 1 }, new[] { 0, 0, 1, 0, 1, 1, 2, 1 }, new[] { 0, 0, 0, 1, 1, 1, 2, 1 },
                new[] { 2, 0, 0, 1, 1, 1, 2, 1 }
            };
            /// <summary>
            /// Side of the square each shape turns in, by shape index. Size 2 is not turned.
            /// </summary>
            private static readonly int[] Box = { 4, 2, 3, 3, 3, 3, 3 };
            /// <summary>
            /// One colour per shape index. Grid stores the index plus one so that 0 can mean empty.
            /// </summary>
            internal static readonly Color[] Colours =
            {
                new Color(0.3f, 0.82f, 0.95f), new Color(0.98f, 0.8f, 0.15f), new Color(0.68f, 0.4f, 0.95f),
                new Color(0.4f, 0.85f, 0.4f), new Color(0.95f, 0.32f, 0.3f), new Color(0.35f, 0.5f, 0.98f),
                new Color(1f, 0.58f, 0.18f)
            };

            /// <summary>
            /// Locked cells by [x, y]: 0 is empty, anything else is a shape index plus one.
            /// </summary>
            internal readonly int[,] Grid = new int[Cols, Rows];
            /// <summary>
            /// Cells of the falling piece, relative to At.
            /// </summary>
            internal Vector2Int[] Cells = new Vector2Int[4];
            /// <summary>
            /// Shape index of the falling piece.
            /// </summary>
            internal int Piece;
            /// <summary>
            /// Shape index shown in the preview and spawned next.
            /// </summary>
            internal int Next;
            /// <summary>
            /// Top-left of the piece's box on the board.
            /// </summary>
            internal Vector2Int At;
            /// <summary>
            /// Rows cleared this round; it sets Level.
            /// </summary>
            internal int Lines;
            /// <summary>
            /// Counts spawns. Reset does not clear it, so it runs on across rounds.
            /// </summary>
            internal int Spawned;
            /// <summary>
            /// Time since the piece last fell, compared with Gravity.
            /// </summary>
            private float _wait;
            private readonly System.Random _rng = new System.Random();
            /// <summary>
            /// Separate repeaters let left, right and down each keep their own hold timing.
            /// </summary>
            private readonly Repeat _left = new Repeat();
            private readonly Repeat _right = new Repeat();
            private readonly Repeat _down = new Repeat();

            internal override string Name => L.T("Blocks");
            internal override string Help => L.T("Left and right move, Up turns, Down drops faster, Enter drops it all the way. Fill a row to clear it.");
            // The board plus the side column with the next piece and the readouts.
            internal override float Aspect => 0.81111115f;
            /// <summary>
            /// Level rises every ten cleared lines from 0; the readouts show it plus one.
            /// </summary>
            internal int Level => Lines / 10;
            /// <summary>
            /// Fall interval drops 0.05 s per level from 0.6 s and floors at 0.08 s from level 11
            /// on, shown as 12.
            /// </summary>
            private float Gravity => Mathf.Max(0.08f, 0.6f - Level * 0.05f);
            internal int BoxSize => Box[Piece];
            /// <summary>
            /// The shared header skips this for Blocks, but the line stays available to other
            /// callers.
            /// </summary>
            internal override string Status => L.F("Lines {0}   Level {1}", Lines, Level + 1);

            /// <summary>
            /// Clears the board and draws a Next before Spawn, because Spawn turns Next into the
            /// falling piece and draws a new Next.
            /// </summary>
            internal override void Reset()
            {
                Array.Clear(Grid, 0, Grid.Length);
                Score = 0;
                Lines = 0;
                _wait = 0f;
                Next = _rng.Next(Shapes.Length);
                Spawn();
            }

            /// <summary>
            /// Returns the cells turned a quarter turn inside their box: (x, y) becomes (n - 1 - y,
            /// x). Example with n = 4: the cells (0..3, 1) become (2, 0..3), a row turned into a
            /// column. Size-2 pieces come back unchanged.
            /// </summary>
            internal Vector2Int[] Turned(Vector2Int[] cells)
            {
                if (Box[Piece] != 2)
                    return cells.Select(c => new Vector2Int(Box[Piece] - 1 - c.y, c.x)).ToArray();
                return cells;
            }

            /// <summary>
            /// Makes Next the falling piece at the top, centred by its box, then picks a new Next
            /// and resets the fall timer. The Down repeater waits for release, so a soft drop held
            /// for the last piece does not carry on. If the new piece overlaps locked cells at
            /// once, the round ends.
            /// </summary>
            internal void Spawn()
            {
                Spawned++;
                Piece = Next;
                Next = _rng.Next(Shapes.Length);
                int[] shape = Shapes[Piece];
                Cells = new Vector2Int[4];
                for (int i = 0; i < 4; i++) Cells[i] = new Vector2Int(shape[i * 2], shape[i * 2 + 1]);
                // Centred by box size with integer division: a box of 4 or 3 starts at column 3, a
                // box of 2 at column 4.
                At = new Vector2Int((Cols - Box[Piece]) / 2, 0);
                _wait = 0f;
                _down.WaitForRelease();
                if (!Fits(Cells, At)) End();
            }

            /// <summary>
            /// True when every cell lands inside the board on an empty square. Moves, turns,
            /// spawning and the landing preview all use it.
            /// </summary>
            internal bool Fits(Vector2Int[] cells, Vector2Int at)
            {
                foreach (var c in cells)
                {
                    int x = c.x + at.x;
                    int y = c.y + at.y;
                    if (x < 0 || x >= Cols || y < 0 || y >= Rows || Grid[x, y] != 0) return false;
                }
                return true;
            }

            /// <summary>
            /// Moves only if the piece fits at the new place, and reports whether it moved. Update
            /// and Enter treat a failed downward move as landing.
            /// </summary>
            internal bool Move(int dx, int dy)
            {
                var to = new Vector2Int(At.x + dx, At.y + dy);
                if (!Fits(Cells, to)) return false;
                At = to;
                return true;
            }

            /// <summary>
            /// Turns the piece, then tries it in place and at each kick in order, taking the first
            /// that fits. If none fits, the piece stays as it was. The order is no shift, one left,
            /// one right, two left, two right, one up.
            /// </summary>
            internal void Rotate()
            {
                int n = Box[Piece];
                if (n == 2) return;
                // The same quarter turn as Turned.
                var turned = Cells.Select(c => new Vector2Int(n - 1 - c.y, c.x)).ToArray();
                var kicks = new[]
                {
                    new Vector2Int(0, 0), new Vector2Int(-1, 0), new Vector2Int(1, 0),
                    new Vector2Int(-2, 0), new Vector2Int(2, 0), new Vector2Int(0, -1)
                };
                foreach (var kick in kicks)
                {
                    var at = At + kick;
                    if (Fits(turned, at))
                    {
                        Cells = turned;
                        At = at;
                        return;
                    }
                }
            }

            /// <summary>
            /// Writes the piece into the grid, clears full rows from the bottom up, scores them and
            /// spawns the next piece.
            /// </summary>
            internal void Lock()
            {
                foreach (var c in Cells) Grid[c.x + At.x, c.y + At.y] = Piece + 1;
                int cleared = 0;
                for (int y = Rows - 1; y >= 0; y--)
                {
                    bool full = true;
                    for (int x = 0; x < Cols && full; x++) full = Grid[x, y] != 0;
                    if (!full) continue;
                    cleared++;
                    // Every row above moves down by one, and the top row empties.
                    for (int row = y; row > 0; row--)
                        for (int x = 0; x < Cols; x++) Grid[x, row] = Grid[x, row - 1];
                    for (int x = 0; x < Cols; x++) Grid[x, 0] = 0;
                    y++;   // the row that fell into place is checked again
                }
                // Points by number of cleared rows: 0, 100, 300, 500 or 800 for 0 to 4 rows, times
                // the level before these rows are added. Example: two rows at 9 lines (level 0)
                // score 300 and bring Lines to 11, level 1.
                Score += new[] { 0, 100, 300, 500, 800 }[cleared] * (Level + 1);
                Lines += cleared;
                Spawn();
            }

            /// <summary>
            /// Ok hard-drops: two points per row fallen, then an immediate Lock. Ok therefore does
            /// not pause Blocks.
            /// </summary>
            internal override void Enter()
            {
                while (Move(0, 1)) Score += 2;
                Lock();
            }

            /// <summary>
            /// Action does the same hard drop.
            /// </summary>
            internal override void Action() { Enter(); }

            /// <summary>
            /// Handles turning, sideways moves and soft drop, then gravity. A soft drop that cannot
            /// move locks at once and returns, so gravity does not also act on the newly spawned
            /// piece this frame.
            /// </summary>
            internal override void Update(float dt)
            {
                if (Down(Pad.Up)) Rotate();
                if (_left.Fire(Pad.Left)) Move(-1, 0);
                if (_right.Fire(Pad.Right)) Move(1, 0);
                // Soft drop repeats faster than the sideways keys: 0.05 s before the first repeat,
                // then every 0.04 s.
                if (_down.Fire(Pad.Down, 0.05f, 0.04f))
                {
                    if (Move(0, 1))
                    {
                        // One point per soft-dropped row. The gravity timer restarts, so the piece
                        // does not fall a second time straight after.
                        Score++;
                        _wait = 0f;
                    }
                    else
                    {
                        Lock();
                        return;
                    }
                }
                _wait += dt;
                if (_wait >= Gravity)
                {
                    // The timer resets instead of being reduced, so even a long frame causes at
                    // most one fall.
                    _wait = 0f;
                    if (!Move(0, 1)) Lock();
                }
            }

            /// <summary>
            /// Cell size comes from the height. The board is 10 such cells wide and the rest of the
            /// width is the side column; with Aspect 0.81111115 that column is 0.8111 x 18 - 10 =
            /// 4.6 cells wide.
            /// </summary>
            internal override void Draw(Rect field)
            {
                float cell = field.height / Rows;
                var board = new Rect(field.x, field.y, Mathf.Round(cell * Cols), field.height);
                Ui.Line(field, new Color(0.035f, 0.035f, 0.05f));
                Ui.Line(board, new Color(0.05f, 0.05f, 0.075f));
                GridLines(board, Cols, Rows, 0.045f);

                for (int x = 0; x < Cols; x++)
                    for (int y = 0; y < Rows; y++)
                    {
                        if (Grid[x, y] == 0) continue;
                        var r = CellRect(board, Cols, Rows, x, y, 0.03f);
                        var c = Colours[Grid[x, y] - 1];
                        if (!Art.Sprite("blocks/mino", r, c, false, true)) Bevel(r, c);
                    }

                // After the round ends, the piece and its ghost are hidden, since the last spawned
                // piece may overlap locked cells.
                if (!Over)
                {
                    // Where the piece would land.
                    var ghost = At;
                    while (Fits(Cells, new Vector2Int(ghost.x, ghost.y + 1))) ghost.y++;
                    // The ghost is skipped when the piece already rests where it would land.
                    if (ghost != At)
                        foreach (var c in Cells)
                        {
                            var r = CellRect(board, Cols, Rows, c.x + ghost.x, c.y + ghost.y, 0.08f);
                            if (!Art.Sprite("blocks/ghost", r, Ui.Alpha(Colours[Piece], 0.55f), false, false))
                                Ui.Panel(r, Ui.Alpha(Colours[Piece], 0.08f), Ui.Alpha(Colours[Piece], 0.55f), 3, 1);
                        }
                    foreach (var c in Cells)
                    {
                        var r = CellRect(board, Cols, Rows, c.x + At.x, c.y + At.y, 0.03f);
                        if (!Art.Sprite("blocks/mino", r, Colours[Piece], false, true)) Bevel(r, Colours[Piece]);
                    }
                }

                Ui.Line(new Rect(board.xMax, field.y, Mathf.Max(1f, S), field.height), new Color(1f, 1f, 1f, 0.18f));
                float sideX = board.xMax + cell * 0.45f;
                float sideW = field.xMax - sideX - cell * 0.3f;
                Ui.Label(new Rect(sideX, field.y + cell * 0.3f, sideW, cell), L.T("Next").ToUpperInvariant(), 10, Ui.Muted, TextAnchor.MiddleCenter, false, true);
                var preview = new Rect(sideX, field.y + cell * 1.4f, sideW, cell * 3f);
                Ui.Panel(preview, new Color(1f, 1f, 1f, 0.04f), new Color(1f, 1f, 1f, 0.12f), 4, 1);

                int[] shape = Shapes[Next];
                int box = Box[Next];
                // Preview cells fit the box plus some margin into the preview width, capped at 0.8
                // of a board cell.
                float size = Mathf.Min(preview.width / (box + 0.6f), cell * 0.8f);
                // Start values beyond any shape coordinate in each direction, so the first cell
                // sets all four bounds.
                int minX = 9, maxX = 0, minY = 9, maxY = 0;
                for (int i = 0; i < 4; i++)
                {
                    minX = Math.Min(minX, shape[i * 2]);
                    maxX = Math.Max(maxX, shape[i * 2]);
                    minY = Math.Min(minY, shape[i * 2 + 1]);
                    maxY = Math.Max(maxY, shape[i * 2 + 1]);
                }
                // Centres the shape's own bounding box rather than its turning box, so each shape
                // sits in the middle of the preview.
                float ox = preview.center.x - (maxX - minX + 1) * size / 2f;
                float oy = preview.center.y - (maxY - minY + 1) * size / 2f;
                for (int i = 0; i < 4; i++)
                {
                    var r = new Rect(ox + (shape[i * 2] - minX) * size + 1f, oy + (shape[i * 2 + 1] - minY) * size + 1f, size - 2f, size - 2f);
                    if (!Art.Sprite("blocks/mino", r, Colours[Next], false, true)) Bevel(r, Colours[Next]);
                }

                float top = preview.yMax + 14f * S;
                // Four readout rows share the height left below the preview, each at most 48
                // scaled px.
                float rowH = Mathf.Min(48f * S, (field.yMax - top - 6f * S) / 4f);
                Readout(new Rect(sideX, top, sideW, rowH), L.T("Score"), Score);
                Readout(new Rect(sideX, top + rowH, sideW, rowH), L.T("Best"), Mathf.Max(Best, Score));
                Readout(new Rect(sideX, top + rowH * 2f, sideW, rowH), L.T("Lines"), Lines);
                Readout(new Rect(sideX, top + rowH * 3f, sideW, rowH), L.T("Level"), Level + 1);
            }

            /// <summary>
            /// A small muted title over a larger bold value, both fitted to the column width.
            /// </summary>
            private static void Readout(Rect r, string title, int value)
            {
                Ui.Label(new Rect(r.x, r.y, r.width, 16f * S), Ui.Fit(title.ToUpperInvariant(), 11, r.width, false), 11, Ui.Muted, TextAnchor.MiddleCenter, false, true);
                Ui.Label(new Rect(r.x, r.y + 16f * S, r.width, r.height - 16f * S), Ui.Fit(value.ToString(), 16, r.width, true), 16, Ui.Text, TextAnchor.MiddleCenter, true, true);
            }
        }

        // -- Road Hop -----------------------------------------------------------------------
        internal sealed class HopGame : Game
        {
            /// <summary>
            /// 11 columns by 12 rows. Row 0 is the finish, 1 to 4 the river, 5 and 11 grass, and 6
            /// to 10 the road, as MakeLanes and DrawInside lay them out.
            /// </summary>
            internal const int Cols = 11;
            internal const int Rows = 12;
            private static readonly Color[] CarColours =
            {
                new Color(0.9f, 0.25f, 0.22f), new Color(0.25f, 0.5f, 0.95f), new Color(0.98f, 0.78f, 0.2f),
                new Color(0.7f, 0.35f, 0.9f), new Color(0.95f, 0.55f, 0.2f)
            };
            private static readonly Color Grass = new Color(0.16f, 0.36f, 0.16f);
            private static readonly Color Water = new Color(0.1f, 0.25f, 0.45f);
            private static readonly Color Road = new Color(0.13f, 0.13f, 0.14f);

            /// <summary>
            /// One lane per river or road row; rows without a lane are safe ground.
            /// </summary>
            internal readonly List<Lane> Lanes = new List<Lane>();
            /// <summary>
            /// The frog's column as a float, since a log carries it between whole columns.
            /// </summary>
            internal float FrogX;
            /// <summary>
            /// 0 at the top, Rows - 1 at the start.
            /// </summary>
            internal int FrogRow;
            internal int Lives;
            /// <summary>
            /// Finished crossings; each makes the lanes 15 percent of base speed faster.
            /// </summary>
            internal int Round;
            /// <summary>
            /// Highest row reached in this life, as the smallest row number; each new one scores
            /// 10.
            /// </summary>
            private int _best;
            /// <summary>
            /// Unscaled time until which the red hurt tint shows.
            /// </summary>
            private float _hurtUntil;

            internal override string Name => L.T("Road Hop");
            internal override string Help => L.T("Arrows hop. Cross the road, ride the logs over the river, reach the top. Enter pauses.");
            internal override float Aspect => (float)Cols / Rows;
            internal override string Status => L.F("Lives {0}   Round {1}", Lives, Round + 1);

            internal override void Reset()
            {
                Score = 0;
                Lives = 3;
                Round = 0;
                MakeLanes();
                Home();
            }

            /// <summary>
            /// Rebuilds the nine lanes for the current round. Speeds scale by 1 + 0.15 per round,
            /// so the second round runs at 1.15 times the base. Each lane's objects are spread
            /// evenly over its loop, starting just off the left edge.
            /// </summary>
            internal void MakeLanes()
            {
                Lanes.Clear();
                float faster = 1f + Round * 0.15f;
                int colour = 0;

                void AddLane(int row, bool river, float speed, float length, int count)
                {
                    var lane = new Lane { Row = row, River = river, Speed = speed * faster, Length = length };
                    // Colours cycle through the palette in lane order. River lanes also take a
                    // colour, though logs are drawn without it.
                    lane.Colour = CarColours[colour++ % CarColours.Length];
                    // Spacing over the loop length keeps the gaps even after objects wrap.
                    // Example: length 3 and count 3 give a loop of 18 and spacing 6, so the
                    // objects start at -5, 1 and 7.
                    float spacing = Loop(lane) / count;
                    for (int i = 0; i < count; i++) lane.Xs.Add(i * spacing - 2f - length);
                    Lanes.Add(lane);
                }

                // Positive speed moves right and negative moves left. River lanes are rows 1 to 4,
                // road lanes rows 6 to 10.
                AddLane(1, true, 1.4f, 3f, 3);
                AddLane(2, true, -1.1f, 4f, 2);
                AddLane(3, true, 1.8f, 2f, 3);
                AddLane(4, true, -1.3f, 3f, 3);
                AddLane(6, false, -2.2f, 1f, 3);
                AddLane(7, false, 1.6f, 2f, 2);
                AddLane(8, false, -1.2f, 1f, 4);
                AddLane(9, false, 2.6f, 1f, 2);
                AddLane(10, false, -1.5f, 2f, 3);
            }

            /// <summary>
            /// Puts the frog on the start row at column 5 and resets _best, so climbing scores
            /// again in the new life or round.
            /// </summary>
            internal void Home()
            {
                FrogX = 5f;
                FrogRow = Rows - 1;
                _best = FrogRow;
            }

            /// <summary>
            /// Costs a life and shows a brief red tint. At zero lives the round ends with the frog
            /// where it was; otherwise it goes home. The lanes keep moving and are not rebuilt.
            /// </summary>
            private void Lose()
            {
                Lives--;
                _hurtUntil = Time.unscaledTime + 0.35f;
                if (Lives <= 0)
                {
                    End();
                    return;
                }
                Home();
            }

            /// <summary>
            /// A lane's wrap length is 15 columns plus one object length. Advance keeps each object
            /// between -2 - length and 13, a span of exactly one loop.
            /// </summary>
            private static float Loop(Lane lane) => 15f + lane.Length;

            /// <summary>
            /// Moves one row or column. The row is clamped at the board edges, and a sideways hop
            /// first snaps FrogX to the nearest whole column.
            /// </summary>
            internal void Hop(int dx, int dy)
            {
                FrogRow = Mathf.Clamp(FrogRow + dy, 0, Rows - 1);
                bool onRiver = Lanes.Any(l => l.River && l.Row == FrogRow);
                // On the river a vertical hop keeps the drift the log gave the frog.
                FrogX = dx == 0 && onRiver ? FrogX : Mathf.Clamp(Mathf.Round(FrogX) + dx, 0f, Cols - 1);
                // Only a row higher than any reached in this life scores.
                if (FrogRow < _best)
                {
                    _best = FrogRow;
                    Score += 10;
                }
                // Reaching row 0 scores 50, counts a round, rebuilds faster lanes and sends the
                // frog home with its lives unchanged.
                if (FrogRow == 0)
                {
                    Score += 50;
                    Round++;
                    MakeLanes();
                    Home();
                }
            }

            /// <summary>
            /// True if the frog's centre, x + 0.5, lies strictly inside some object on the lane,
            /// with pad trimmed from both ends. Example: a log at 2 of length 3 with pad 0.15
            /// covers centres 2.15 to 4.85, so FrogX 1.7 (centre 2.2) is on it.
            /// </summary>
            internal static bool OnSpan(Lane lane, float x, float pad) =>
                lane.Xs.Any(o => x + 0.5f > o + pad && x + 0.5f < o + lane.Length - pad);

            /// <summary>
            /// At most one hop per frame, then the lanes and the frog's safety are updated.
            /// </summary>
            internal override void Update(float dt)
            {
                if (Down(Pad.Up)) Hop(0, -1);
                else if (Down(Pad.Down)) Hop(0, 1);
                else if (Down(Pad.Left)) Hop(-1, 0);
                else if (Down(Pad.Right)) Hop(1, 0);
                Advance(dt);
            }

            /// <summary>
            /// Moves every object by speed x dt and wraps it within its loop, then checks the
            /// frog's row. On the river the frog must stand on a log and drifts with it; on the
            /// road it must not overlap a car. Rows without a lane are safe.
            /// </summary>
            internal void Advance(float dt)
            {
                foreach (var lane in Lanes)
                {
                    float loop = Loop(lane);
                    for (int i = 0; i < lane.Xs.Count; i++)
                    {
                        float x = lane.Xs[i] + lane.Speed * dt;
                        // Wrapping by a whole loop leaves the spacing between objects unchanged.
                        // Example: at length 3 (loop 18), an object reaching 13.2 moves to -4.8.
                        if (x > 13f) x -= loop;
                        if (x < -2f - lane.Length) x += loop;
                        lane.Xs[i] = x;
                    }
                }

                var here = Lanes.FirstOrDefault(l => l.Row == FrogRow);
                if (here == null) return;
                if (here.River)
                {
                    // A log must reach 0.15 past the frog's centre at both ends to hold it. A car
                    // hits when its span, less 0.1 at each end, covers the centre.
                    if (!OnSpan(here, FrogX, 0.15f))
                    {
                        Lose();
                        return;
                    }
                    // The log carries the frog; drifting past -0.4 or 10.4 at the sides costs a
                    // life.
                    FrogX += here.Speed * dt;
                    if (FrogX < -0.4f || FrogX > 10.4f) Lose();
                }
                else if (OnSpan(here, FrogX, 0.1f))
                {
                    Lose();
                }
            }

            /// <summary>
            /// Clips drawing to the field and draws in local coordinates from (0, 0), so objects at
            /// the sides are cut at the field edge. The finally block ends the clip even if drawing
            /// throws.
            /// </summary>
            internal override void Draw(Rect screenField)
            {
                GUI.BeginClip(screenField);
                try { DrawInside(new Rect(0f, 0f, screenField.width, screenField.height)); }
                finally { GUI.EndClip(); }
            }

            /// <summary>
            /// Paints the row bands, then lane objects, then the frog and the hurt tint, each layer
            /// over the one before.
            /// </summary>
            private void DrawInside(Rect field)
            {
                float rowH = field.height / Rows;
                float cw = field.width / Cols;
                float now = Time.unscaledTime;
                float px = Mathf.Max(1f, S);
                for (int row = 0; row < Rows; row++)
                {
                    var band = new Rect(field.x, field.y + row * rowH, field.width, rowH);
                    if (row == 0)
                    {
                        // The finish line.
                        Ui.Line(band, Grass);
                        // 22 half-cell squares in two rows, alternating, form the chequered
                        // finish.
                        for (int i = 0; i < 22; i++)
                            for (int j = 0; j < 2; j++)
                                if ((i + j) % 2 == 0)
                                    Ui.Line(new Rect(field.x + i * cw / 2f, band.y + band.height * 0.3f + j * band.height * 0.2f, cw / 2f, band.height * 0.2f), new Color(1f, 1f, 1f, 0.8f));
                    }
                    else if (row < 5)
                    {
                        Ui.Line(band, Water);
                        for (int i = 0; i < 4; i++)
                        {
                            // Water streaks drift with time, alternate rows in opposite
                            // directions, and wrap every 12 columns.
                            float x = Mathf.Repeat(i * 3.1f + row * 1.7f + now * (row % 2 == 0 ? 0.6f : -0.6f), 12f) - 0.5f;
                            Ui.Line(new Rect(field.x + x * cw, band.y + band.height * (0.3f + 0.4f * ((i + row) % 2)), cw * 0.6f, px), new Color(1f, 1f, 1f, 0.18f));
                        }
                    }
                    else if (row == 5 || row == Rows - 1)
                    {
                        Ui.Line(band, Grass);
                        // Grass tufts are placed from column and row only, so they hold still
                        // between frames.
                        for (int i = 0; i < Cols; i++)
                            Ui.Line(new Rect(field.x + (i + 0.2f + row * i % 3 * 0.2f) * cw, band.y + band.height * 0.55f, px * 2f, band.height * 0.2f), new Color(0.3f, 0.55f, 0.25f));
                    }
                    else
                    {
                        Ui.Line(band, Road);
                        // Row 6 gets a yellow edge along its top and row 10 one along its bottom.
                        // Rows 7 to 10 get white dashes along their top edges.
                        if (row == 6)
                            Ui.Line(new Rect(field.x, band.y, field.width, px * 2f), new Color(0.95f, 0.85f, 0.3f, 0.7f));
                        else
                            for (int i = 0; i < Cols; i++)
                                Ui.Line(new Rect(field.x + (i + 0.25f) * cw, band.y - px / 2f, cw * 0.5f, px), new Color(1f, 1f, 1f, 0.45f));
                        if (row == 10)
                            Ui.Line(new Rect(field.x, band.yMax - px * 2f, field.width, px * 2f), new Color(0.95f, 0.85f, 0.3f, 0.7f));
                    }
                }

                foreach (var lane in Lanes)
                    foreach (float x in lane.Xs)
                    {
                        var r = new Rect(field.x + x * cw, field.y + lane.Row * rowH + rowH * 0.14f, lane.Length * cw, rowH * 0.72f);
                        // Objects wholly off the field are skipped; the clip cuts those partly
                        // visible.
                        if (r.xMax < field.x || r.xMin > field.xMax) continue;
                        // Cars face by the sign of their speed, and lanes with length above 1.5
                        // get the truck drawing.
                        if (lane.River) Log(r, cw);
                        else Car(r, lane.Colour, lane.Speed > 0f, lane.Length > 1.5f);
                    }

                Frog(CellRect(field, Cols, Rows, FrogX, FrogRow, 0.08f));
                if (Time.unscaledTime < _hurtUntil)
                    Ui.Line(field, new Color(1f, 0.2f, 0.15f, 0.25f));
            }

            /// <summary>
            /// Uses the log sprite, or else a fallback log with grain lines and end rings sized
            /// from the rect's height.
            /// </summary>
            private static void Log(Rect r, float cw)
            {
                if (Art.Sprite("hopper/log", r, Color.white, false, true)) return;
                var wood = new Color(0.5f, 0.32f, 0.16f);
                Ui.Panel(r, wood, Darker(wood, 0.35f), 6, 1);
                Ui.Line(new Rect(r.x + r.height * 0.4f, r.y + r.height * 0.18f, r.width - r.height * 0.8f, Mathf.Max(1f, r.height * 0.1f)), Lighter(wood, 0.2f));
                Ui.Line(new Rect(r.x + r.height * 0.4f, r.y + r.height * 0.68f, r.width - r.height * 0.8f, Mathf.Max(1f, r.height * 0.08f)), Darker(wood, 0.25f));
                float end = r.height * 0.5f;
                Ui.Panel(new Rect(r.x + r.height * 0.12f, r.center.y - end / 2f, end, end), Lighter(wood, 0.3f), Darker(wood, 0.3f), 99, 1);
                Ui.Panel(new Rect(r.xMax - r.height * 0.12f - end, r.center.y - end / 2f, end, end), Lighter(wood, 0.3f), Darker(wood, 0.3f), 99, 1);
            }

            /// <summary>
            /// Uses a sprite, flipped when moving left, or else wheels under a body: a cab and
            /// trailer for a truck, or a car with windows and lamps. The cab and the lamps sit on
            /// the side the vehicle heads toward.
            /// </summary>
            private static void Car(Rect r, Color colour, bool right, bool truck)
            {
                if (Art.Sprite(truck ? "hopper/truck" : "hopper/car", r, Color.white, !right, true)) return;
                float h = r.height;
                var tyre = new Color(0.05f, 0.05f, 0.05f);
                float wheelW = Mathf.Min(r.width * 0.22f, h * 0.45f);
                // Trucks get three wheel positions and cars two, as fractions of the width; wheels
                // stick out above and below the body.
                foreach (float at in truck ? new[] { 0.12f, 0.4f, 0.72f } : new[] { 0.15f, 0.62f })
                {
                    float stick = truck ? Mathf.Max(1f, h * 0.14f) : h * 0.08f;
                    Ui.Line(new Rect(r.x + r.width * at, r.y - stick, wheelW, h + stick * 2f), tyre);
                }
                if (truck)
                {
                    float cabW = r.width * 0.3f;
                    var cab = right ? new Rect(r.xMax - cabW, r.y, cabW, h) : new Rect(r.x, r.y, cabW, h);
                    var trailer = right
                        ? new Rect(r.x, r.y + h * 0.05f, r.width - cabW - h * 0.08f, h * 0.9f)
                        : new Rect(r.x + cabW + h * 0.08f, r.y + h * 0.05f, r.width - cabW - h * 0.08f, h * 0.9f);
                    Ui.Panel(trailer, new Color(0.82f, 0.82f, 0.8f), new Color(0f, 0f, 0f, 0.3f), 3, 1);
                    Ui.Panel(cab, colour, Darker(colour, 0.4f), 4, 1);
                    float glassW = Mathf.Max(2f, cab.width * 0.32f);
                    var glass = new Rect(right ? cab.xMax - glassW - cab.width * 0.12f : cab.x + cab.width * 0.12f, cab.y + h * 0.18f, glassW, h * 0.64f);
                    Ui.Line(glass, new Color(0.08f, 0.16f, 0.21f));
                    Ui.Line(new Rect(glass.x, glass.y, Mathf.Max(1f, glass.width * 0.65f), glass.height), new Color(0.55f, 0.8f, 0.95f));
                    return;
                }
                Ui.Panel(r, colour, Darker(colour, 0.4f), 6, 1);
                float screen = r.width * 0.2f;
                Ui.Line(new Rect(right ? r.xMax - r.width * 0.36f : r.x + r.width * 0.16f, r.y + h * 0.18f, screen, h * 0.64f), new Color(0.55f, 0.8f, 0.95f, 0.9f));
                Ui.Line(new Rect(right ? r.x + r.width * 0.14f : r.xMax - r.width * 0.26f, r.y + h * 0.24f, screen * 0.6f, h * 0.52f), new Color(0.4f, 0.6f, 0.75f, 0.8f));
                Ui.Line(new Rect(r.x + r.width * 0.36f, r.y + h * 0.16f, r.width * 0.28f, Mathf.Max(1f, h * 0.1f)), new Color(1f, 1f, 1f, 0.25f));
                float lamp = h * 0.16f;
                float lampX = right ? r.xMax - lamp * 1.1f : r.x + lamp * 0.1f;
                Ui.Line(new Rect(lampX, r.y + h * 0.12f, lamp, lamp), new Color(1f, 0.95f, 0.7f));
                Ui.Line(new Rect(lampX, r.yMax - h * 0.12f - lamp, lamp, lamp), new Color(1f, 0.95f, 0.7f));
            }

            /// <summary>
            /// Uses the sprite, or else four feet, a body, a belly and two eyes drawn over them.
            /// </summary>
            private static void Frog(Rect r)
            {
                if (Art.Sprite("hopper/player", r, Color.white, false, false)) return;
                var skin = new Color(0.35f, 0.82f, 0.32f);
                float foot = r.width * 0.24f;
                Ui.Panel(new Rect(r.x, r.y + r.height * 0.05f, foot, foot), Darker(skin, 0.25f), default, 3, 1.5f);
                Ui.Panel(new Rect(r.xMax - foot, r.y + r.height * 0.05f, foot, foot), Darker(skin, 0.25f), default, 3, 1.5f);
                Ui.Panel(new Rect(r.x, r.yMax - foot, foot, foot), Darker(skin, 0.25f), default, 3, 1.5f);
                Ui.Panel(new Rect(r.xMax - foot, r.yMax - foot, foot, foot), Darker(skin, 0.25f), default, 3, 1.5f);
                var body = new Rect(r.x + r.width * 0.14f, r.y + r.height * 0.14f, r.width * 0.72f, r.height * 0.76f);
                Ui.Panel(body, skin, Darker(skin, 0.35f), 8, 1);
                Ui.Panel(new Rect(body.x + body.width * 0.3f, body.y + body.height * 0.45f, body.width * 0.4f, body.height * 0.3f), Lighter(skin, 0.25f), default, 99, 1.5f);
                float eye = r.width * 0.26f;
                foreach (float at in new[] { 0.16f, 0.58f })
                {
                    var e = new Rect(r.x + r.width * at, r.y + r.height * 0.02f, eye, eye);
                    Ui.Panel(e, Color.white, default, 99, 1.5f);
                    float pupil = eye * 0.5f;
                    Ui.Panel(new Rect(e.center.x - pupil / 2f, e.center.y - pupil / 2f, pupil, pupil), new Color(0.05f, 0.05f, 0.05f), default, 99, 1.5f);
                }
            }

            internal sealed class Lane
            {
                internal int Row;
                internal bool River;
                internal float Speed;
                internal float Length;
                internal Color Colour;
                /// <summary>
                /// Left edge of each object, in columns.
                /// </summary>
                internal readonly List<float> Xs = new List<float>();
            }
        }

        // -- Bricks -------------------------------------------------------------------------
        internal sealed class BricksGame : Game
        {
            /// <summary>
            /// Seven columns by five rows of bricks; row 0 is the top.
            /// </summary>
            internal const int BrickCols = 7;
            internal const int BrickRows = 5;
            /// <summary>
            /// World units: the field is 1 wide and 1.3 tall.
            /// </summary>
            private const float FieldW = 1f;
            private const float FieldH = 1.3f;
            /// <summary>
            /// Paddle width; its centre is kept half of this from each side.
            /// </summary>
            internal const float PaddleW = 0.22f;
            /// <summary>
            /// Top edge of the paddle.
            /// </summary>
            private const float PaddleY = 1.22f;
            private const float Radius = 0.018f;
            private static readonly Color[] RowColours =
            {
                new Color(0.95f, 0.32f, 0.3f), new Color(1f, 0.58f, 0.18f), new Color(0.98f, 0.82f, 0.2f),
                new Color(0.4f, 0.85f, 0.4f), new Color(0.3f, 0.75f, 0.98f)
            };

            /// <summary>
            /// True for each brick still standing.
            /// </summary>
            internal readonly bool[,] BricksLeft = new bool[BrickCols, BrickRows];
            /// <summary>
            /// Ball centre, in world units.
            /// </summary>
            internal Vector2 Ball;
            internal Vector2 Velocity;
            internal float PaddleX = 0.5f;
            /// <summary>
            /// While true, the ball rides the paddle and waits for Enter or Action.
            /// </summary>
            internal bool OnPaddle = true;
            internal int Lives;
            internal int Round;
            /// <summary>
            /// Unscaled time a ball was last lost. It starts far in the past so no red flash shows
            /// at first.
            /// </summary>
            private float _lostAt = -10f;

            internal override string Name => L.T("Bricks");
            internal override string Help => L.T("Left and right move the paddle, Enter sends the ball (and pauses). Break every brick.");
            internal override float Aspect => FieldW / FieldH;
            internal override string Status => L.F("Balls {0}   Round {1}", Lives, Round + 1);
            /// <summary>
            /// Ball speed grows by 0.1 per round from 0.75 units a second.
            /// </summary>
            private float Speed => 0.75f + Round * 0.1f;

            internal override void Reset()
            {
                Score = 0;
                Lives = 3;
                Round = 0;
                PaddleX = 0.5f;
                Fill();
                Serve();
            }

            private void Fill()
            {
                for (int x = 0; x < BrickCols; x++)
                    for (int y = 0; y < BrickRows; y++)
                        BricksLeft[x, y] = true;
            }

            /// <summary>
            /// Parks the ball on the paddle; Advance keeps it following the paddle until launch.
            /// </summary>
            private void Serve()
            {
                OnPaddle = true;
                Velocity = Vector2.zero;
                Ball = new Vector2(PaddleX, 1.192f);
            }

            /// <summary>
            /// While serving, Ok launches the ball; in play it pauses.
            /// </summary>
            internal override void Enter()
            {
                if (OnPaddle)
                {
                    OnPaddle = false;
                    // Direction (0.35, -1) normalized leans about 19 degrees right of straight up.
                    Velocity = new Vector2(0.35f, -1f).normalized * Speed;
                    return;
                }
                Running = false;
            }

            /// <summary>
            /// Action only launches. In play it does nothing, so it cannot pause.
            /// </summary>
            internal override void Action()
            {
                if (OnPaddle) Enter();
            }

            /// <summary>
            /// Bricks start 0.04 from the left and 0.12 from the top on a 0.1314 by 0.055 pitch,
            /// leaving gaps of 0.008 and 0.01. The rightmost brick ends at 0.952.
            /// </summary>
            internal static Rect BrickRect(int x, int y) =>
                new Rect(0.04f + x * 0.13142857f, 0.12f + y * 0.055f, 0.12342857f, 0.045f);

            /// <summary>
            /// Left and right cancel when both are held. The paddle moves 1.3 units a second, and
            /// its centre stays between 0.11 and 0.89.
            /// </summary>
            internal override void Update(float dt)
            {
                float move = (Held(Pad.Left) ? -1f : 0f) + (Held(Pad.Right) ? 1f : 0f);
                PaddleX = Mathf.Clamp(PaddleX + move * 1.3f * dt, 0.11f, 0.89f);
                Advance(dt);
            }

            /// <summary>
            /// Splits the frame into substeps. Each substep moves the ball along x and then y
            /// separately, so a brick hit reverses only the axis that struck it. Walls, paddle and
            /// floor are checked after.
            /// </summary>
            internal void Advance(float dt)
            {
                if (OnPaddle)
                {
                    Ball = new Vector2(PaddleX, 1.192f);
                    return;
                }
                // Small steps, so the ball never jumps over a brick.
                int steps = Mathf.Max(1, Mathf.CeilToInt(Velocity.magnitude * dt / 0.0144f));
                // Example: speed 0.75 and dt 0.05 move 0.0375, giving ceil(2.6) = 3 substeps.
                float step = dt / steps;
                // Stops early when the round ends or a new serve begins inside the loop.
                for (int i = 0; i < steps && Running && !OnPaddle; i++)
                {
                    Ball.x += Velocity.x * step;
                    if (HitBrick())
                    {
                        // The move is undone before reversing, so the ball does not stay inside
                        // the brick it broke.
                        Ball.x -= Velocity.x * step;
                        Velocity.x = -Velocity.x;
                    }
                    Ball.y += Velocity.y * step;
                    if (HitBrick())
                    {
                        Ball.y -= Velocity.y * step;
                        Velocity.y = -Velocity.y;
                    }
                    // Clearing the board starts the next round with a full wall, a faster ball and
                    // a new serve; lives carry over.
                    if (!AnyLeft())
                    {
                        Round++;
                        Fill();
                        Serve();
                        return;
                    }
                    // 0.982 is 1 minus the radius. The sign is set from the side instead of
                    // flipped, so a ball still outside after a step cannot turn back into the
                    // wall.
                    if (Ball.x < Radius || Ball.x > 0.982f)
                    {
                        Velocity.x = Ball.x < Radius ? Mathf.Abs(Velocity.x) : -Mathf.Abs(Velocity.x);
                        Ball.x = Mathf.Clamp(Ball.x, Radius, 0.982f);
                    }
                    if (Ball.y < Radius)
                    {
                        Velocity.y = Mathf.Abs(Velocity.y);
                        Ball.y = Radius;
                    }
                    // The paddle catches only a ball moving down. Its centre must lie between
                    // 1.202, the paddle top less the radius, and 1.24, and within half the paddle
                    // plus the radius sideways.
                    if (Velocity.y > 0f && Ball.y > 1.202f && Ball.y < 1.24f && Mathf.Abs(Ball.x - PaddleX) < PaddleW / 2f + Radius)
                    {
                        // Where the ball meets the paddle decides the angle it leaves at.
                        float hit = Mathf.Clamp((Ball.x - PaddleX) / 0.11f, -1f, 1f);
                        // Example: a hit 0.055 right of centre gives hit 0.5 and direction (0.425,
                        // -1) before normalizing, about 23 degrees right of straight up. The edges
                        // reach (0.85, -1).
                        Velocity = new Vector2(hit * 0.85f, -1f).normalized * Speed;
                        // Sets the ball on the paddle's top, so the bounce starts from the
                        // surface.
                        Ball.y = 1.202f;
                    }
                    // Past the bottom of the field the ball is lost; Serve or End then stops the
                    // loop.
                    if (Ball.y > FieldH)
                    {
                        Lives--;
                        _lostAt = Time.unscaledTime;
                        if (Lives <= 0)
                        {
                            End();
                            return;
                        }
                        Serve();
                        return;
                    }
                }
            }

            /// <summary>
            /// Scans from the bottom row up and breaks only the first brick whose box overlaps the
            /// ball's square. It scores 10 on the bottom row rising to 50 on the top.
            /// </summary>
            private bool HitBrick()
            {
                for (int y = BrickRows - 1; y >= 0; y--)
                    for (int x = 0; x < BrickCols; x++)
                    {
                        if (!BricksLeft[x, y]) continue;
                        var r = BrickRect(x, y);
                        if (Ball.x + Radius < r.xMin || Ball.x - Radius > r.xMax || Ball.y + Radius < r.yMin || Ball.y - Radius > r.yMax)
                            continue;
                        BricksLeft[x, y] = false;
                        Score += 10 * (BrickRows - y);
                        return true;
                    }
                return false;
            }

            /// <summary>
            /// When false, Advance starts the next round.
            /// </summary>
            internal bool AnyLeft()
            {
                foreach (bool left in BricksLeft)
                    if (left) return true;
                return false;
            }

            /// <summary>
            /// k scales world units to pixels using the width for both axes. With Aspect 1 / 1.3,
            /// the 1.3 world height fills the field exactly.
            /// </summary>
            internal override void Draw(Rect field)
            {
                float k = field.width / FieldW;
                Rect To(Rect u) => new Rect(field.x + u.x * k, field.y + u.y * k, u.width * k, u.height * k);

                Ui.Line(field, new Color(0.03f, 0.035f, 0.07f));
                Ui.Line(new Rect(field.x, field.y, field.width, field.height * 0.45f), new Color(0.3f, 0.4f, 1f, 0.05f));
                for (int x = 0; x < BrickCols; x++)
                    for (int y = 0; y < BrickRows; y++)
                        if (BricksLeft[x, y] && !Art.Sprite("bricks/brick", To(BrickRect(x, y)), RowColours[y], false, true))
                            Bevel(To(BrickRect(x, y)), RowColours[y]);

                // The paddle is drawn 0.028 tall from its top at 1.22.
                var paddle = To(new Rect(PaddleX - PaddleW / 2f, PaddleY, PaddleW, 0.028f));
                if (!Art.Sprite("bricks/paddle", paddle, Color.white, false, true))
                {
                    Ui.Panel(paddle, new Color(0.85f, 0.86f, 0.9f), new Color(0f, 0f, 0f, 0.4f), 6, 1);
                    Ui.Panel(new Rect(paddle.x, paddle.y, paddle.height * 1.4f, paddle.height), new Color(0.3f, 0.75f, 0.98f), default, 6, 1.5f);
                    Ui.Panel(new Rect(paddle.xMax - paddle.height * 1.4f, paddle.y, paddle.height * 1.4f, paddle.height), new Color(0.3f, 0.75f, 0.98f), default, 6, 1.5f);
                    Ui.Line(new Rect(paddle.x + paddle.height * 1.5f, paddle.y + paddle.height * 0.22f, paddle.width - paddle.height * 3f, Mathf.Max(1f, paddle.height * 0.18f)), new Color(1f, 1f, 1f, 0.6f));
                }

                var ball = To(new Rect(Ball.x - Radius, Ball.y - Radius, Radius * 2f, Radius * 2f));
                if (!Art.Sprite("bricks/ball", ball, Color.white, false, false))
                    PhoneGames.Ball(ball, new Color(1f, 0.93f, 0.6f));

                // The red flash fades out over 0.35 s after a lost ball.
                float since = Time.unscaledTime - _lostAt;
                if (since < 0.35f)
                    Ui.Line(field, new Color(1f, 0.2f, 0.15f, 0.25f * (1f - since / 0.35f)));
            }
        }

        // -- SkyRaid ------------------------------------------------------------------------
        internal sealed class RaidGame : Game
        {
            /// <summary>
            /// The ship's fixed x in unit coordinates; only its height changes.
            /// </summary>
            private const float ShipX = 0.14f;
            /// <summary>
            /// Units per second up or down.
            /// </summary>
            private const float ShipSpeed = 0.65f;
            private static readonly Color Hull = new Color(0.94f, 0.68f, 0.23f);
            private static readonly Color EnemyHull = new Color(0.67f, 0.28f, 0.24f);
            private static readonly Color Stone = new Color(0.43f, 0.39f, 0.35f);
            private static readonly Color Hot = new Color(1f, 0.88f, 0.48f);

            private readonly System.Random _rng = new System.Random();
            /// <summary>
            /// Fixed pools. An enemy with Hp 0 or a shot that is not Alive marks a free slot.
            /// </summary>
            private readonly Enemy[] _enemies = new Enemy[24];
            private readonly Shot[] _shots = new Shot[32];
            /// <summary>
            /// Sparks take slots in turn through _sparkNext, overwriting the oldest once more than
            /// 16 occur.
            /// </summary>
            private readonly Spark[] _sparks = new Spark[16];
            private float _shipY;
            /// <summary>
            /// Play time; drives the star scroll and the engine flicker.
            /// </summary>
            private float _time;
            /// <summary>
            /// Seconds until the next wave.
            /// </summary>
            private float _waveWait;
            /// <summary>
            /// Cool-down before the next shot.
            /// </summary>
            private float _fireWait;
            /// <summary>
            /// Seconds of invulnerability left after a crash.
            /// </summary>
            private float _hurt;
            /// <summary>
            /// Latest clamped frame time; Bot sizes its dead zone from it.
            /// </summary>
            private float _lastDt;
            private int _lives;
            private int _wave;
            /// <summary>
            /// Shots that struck something, counted for BotPassed.
            /// </summary>
            private int _hits;
            private int _sparkNext;
            /// <summary>
            /// Makes Bot return null once after a fire press.
            /// </summary>
            private bool _botRelease;

            internal override string Name => L.T("SkyRaid");
            internal override string Help => L.T("Up and down move your ship; Space fires. Break the incoming ships and rocks; Enter pauses.");
            internal override float Aspect => 1.25f;
            internal override string Status => L.F("Lives {0}   Wave {1}", _lives, _wave);
            internal override float BotSeconds => 30f;

            /// <summary>
            /// The first wave is sent at once and the next follows 3.2 s later.
            /// </summary>
            internal override void Reset()
            {
                Array.Clear(_enemies, 0, _enemies.Length);
                Array.Clear(_shots, 0, _shots.Length);
                Array.Clear(_sparks, 0, _sparks.Length);
                Score = 0;
                Over = false;
                _shipY = 0.5f;
                _time = _fireWait = _hurt = 0f;
                _lastDt = 1f / 60f;
                _lives = 3;
                _wave = _hits = _sparkNext = 0;
                _botRelease = false;
                SendWave();
                _waveWait = 3.2f;
            }

            /// <summary>
            /// Sends 3 enemies, plus one per four waves up to 6, each into the first free slot.
            /// They start beyond the right edge 0.17 apart, arriving in a file. A full pool skips
            /// the rest of the wave.
            /// </summary>
            private void SendWave()
            {
                _wave++;
                int count = 3 + Math.Min(3, _wave / 4);
                for (int n = 0; n < count; n++)
                {
                    for (int i = 0; i < _enemies.Length; i++)
                    {
                        if (_enemies[i].Hp > 0) continue;
                        // n % 3 == 2 makes the third and sixth enemy of a wave rocks, with 2 Hp
                        // and a little extra speed.
                        bool rock = n % 3 == 2;
                        // Y is one of six rows from 0.14 to 0.86, except the first enemy of wave
                        // 1, which comes straight at the starting ship at 0.5. Speed rises 0.009
                        // per wave from 0.18 and caps at 0.42.
                        _enemies[i] = new Enemy
                        {
                            X = 1.07f + n * 0.17f,
                            Y = _wave == 1 && n == 0 ? 0.5f : 0.14f + _rng.Next(6) * 0.144f,
                            Speed = Mathf.Min(0.42f, 0.18f + _wave * 0.009f) + (rock ? 0.025f : 0f),
                            Hp = rock ? 2 : 1,
                            Rock = rock
                        };
                        break;
                    }
                }
            }

            /// <summary>
            /// Fires from just ahead of the ship into the first free shot slot and starts a 0.16 s
            /// cool-down. A press during the cool-down, after game over or with all slots busy does
            /// nothing.
            /// </summary>
            internal override void Action()
            {
                if (Over || _fireWait > 0f) return;
                for (int i = 0; i < _shots.Length; i++)
                {
                    if (_shots[i].Alive) continue;
                    _shots[i] = new Shot { X = 0.2f, Y = _shipY, Alive = true };
                    _fireWait = 0.16f;
                    return;
                }
            }

            /// <summary>
            /// Writes a spark at the next ring slot and moves the ring on.
            /// </summary>
            private void Flash(float x, float y)
            {
                _sparks[_sparkNext] = new Spark { X = x, Y = y, Life = 0.24f };
                _sparkNext = (_sparkNext + 1) % _sparks.Length;
            }

            /// <summary>
            /// Clamps dt again, ticks the timers and the ship, sends a due wave, then advances in
            /// substeps of at most 0.01 s. At that size a shot moves 0.0145 per substep, well
            /// inside an enemy's hit window.
            /// </summary>
            internal override void Update(float dt)
            {
                if (Over) return;
                dt = Mathf.Clamp(dt, 0f, 0.1f);
                _lastDt = dt;
                _time += dt;
                _fireWait = Mathf.Max(0f, _fireWait - dt);
                _hurt = Mathf.Max(0f, _hurt - dt);
                float move = (Held(Pad.Up) ? -1f : 0f) + (Held(Pad.Down) ? 1f : 0f);
                _shipY = Mathf.Clamp(_shipY + move * ShipSpeed * dt, 0.07f, 0.93f);
                for (int i = 0; i < _sparks.Length; i++)
                    _sparks[i].Life = Mathf.Max(0f, _sparks[i].Life - dt);
                _waveWait -= dt;
                if (_waveWait <= 0f)
                {
                    SendWave();
                    // The gap between waves falls 0.045 s per wave from 3.2 s and floors at 1.8 s
                    // from wave 32. Adding to the remainder keeps the rhythm when a frame
                    // overshoots.
                    _waveWait += Mathf.Max(1.8f, 3.2f - _wave * 0.045f);
                }
                int steps = Mathf.Max(1, Mathf.CeilToInt(dt / 0.01f));
                float step = dt / steps;
                for (int i = 0; i < steps && !Over; i++) Advance(step);
            }

            /// <summary>
            /// Moves enemies left, retiring any past -0.08; moves shots right, retiring any past
            /// 1.06 or on their first hit. Unless the ship is invulnerable, it is then checked
            /// against each enemy.
            /// </summary>
            private void Advance(float dt)
            {
                for (int i = 0; i < _enemies.Length; i++)
                {
                    if (_enemies[i].Hp <= 0) continue;
                    _enemies[i].X -= _enemies[i].Speed * dt;
                    if (_enemies[i].X < -0.08f) _enemies[i].Hp = 0;
                }

                for (int s = 0; s < _shots.Length; s++)
                {
                    if (!_shots[s].Alive) continue;
                    _shots[s].X += 1.45f * dt;
                    if (_shots[s].X > 1.06f)
                    {
                        _shots[s].Alive = false;
                        continue;
                    }
                    for (int i = 0; i < _enemies.Length; i++)
                    {
                        var enemy = _enemies[i];
                        float size = enemy.Rock ? 0.046f : 0.035f;
                        // The hit window is the enemy's size plus 0.016 along x and 0.008 along y;
                        // rocks are larger than ships.
                        if (enemy.Hp <= 0 || Mathf.Abs(_shots[s].X - enemy.X) > size + 0.016f || Mathf.Abs(_shots[s].Y - enemy.Y) > size + 0.008f)
                            continue;
                        _shots[s].Alive = false;
                        // Each hit scores 10, so a rock is worth 20 over its two hits.
                        _enemies[i].Hp--;
                        _hits++;
                        Score += 10;
                        Flash(enemy.X, enemy.Y);
                        break;
                    }
                }

                if (_hurt > 0f) return;
                for (int i = 0; i < _enemies.Length; i++)
                {
                    var enemy = _enemies[i];
                    float size = enemy.Rock ? 0.046f : 0.035f;
                    // The ship's box is wider than a shot's, 0.045 along x and 0.03 along y on top
                    // of the enemy's size.
                    if (enemy.Hp <= 0 || Mathf.Abs(enemy.X - ShipX) > size + 0.045f || Mathf.Abs(enemy.Y - _shipY) > size + 0.03f)
                        continue;
                    // A crash destroys the enemy, costs a life and gives 1.4 s of invulnerability.
                    // Only one crash counts per substep.
                    _enemies[i].Hp = 0;
                    Flash(ShipX, _shipY);
                    _lives--;
                    _hurt = 1.4f;
                    if (_lives == 0) End();
                    return;
                }
            }

            /// <summary>
            /// Picks one pad per call. First it dodges anything close in the ship's row; otherwise
            /// it lines up with the nearest enemy ahead and fires once aligned. After a fire it
            /// returns null once, so fire presses never come back to back.
            /// </summary>
            internal override Pad? Bot()
            {
                if (Over) return null;
                if (_botRelease)
                {
                    _botRelease = false;
                    return null;
                }
                int target = -1;
                float nearest = float.MaxValue;
                for (int i = 0; i < _enemies.Length; i++)
                {
                    var enemy = _enemies[i];
                    if (enemy.Hp <= 0 || enemy.X < 0.049999997f) continue;
                    // Something about to ram the ship: move out of its row first.
                    if (_hurt <= 0f && enemy.X < 0.31f && Mathf.Abs(enemy.Y - _shipY) < 0.11f)
                        return enemy.Y < 0.5f ? Pad.Down : Pad.Up;
                    // Only enemies beyond 0.23 are targets, leaving nearer ones to the dodge rule.
                    if (enemy.X > 0.23f && enemy.X < nearest)
                    {
                        target = i;
                        nearest = enemy.X;
                    }
                }
                if (target < 0) return null;
                float off = _enemies[target].Y - _shipY;
                // The dead zone is about half a frame of ship travel, at least 0.012, so the bot
                // does not overshoot and switch between Up and Down.
                float slack = Mathf.Max(0.012f, ShipSpeed * _lastDt * 0.55f);
                if (Mathf.Abs(off) > slack) return off < 0f ? Pad.Up : Pad.Down;
                if (_fireWait <= 0f)
                {
                    _botRelease = true;
                    return Pad.Action;
                }
                return null;
            }

            /// <summary>
            /// Passes after five hits.
            /// </summary>
            internal override bool BotPassed(out string how)
            {
                how = "hits " + _hits + ", score " + Score + ", lives " + _lives;
                return _hits >= 5;
            }

            /// <summary>
            /// Builds a hand-set wave 4 scene with three enemies, two shots heading for the first,
            /// and a fading spark.
            /// </summary>
            internal override void SetUpShowcase()
            {
                Array.Clear(_enemies, 0, _enemies.Length);
                Array.Clear(_shots, 0, _shots.Length);
                Array.Clear(_sparks, 0, _sparks.Length);
                _shipY = 0.43f;
                _time = 8f;
                _wave = 4;
                _lives = 2;
                _hits = 17;
                Score = 170;
                _hurt = _fireWait = 0f;
                _waveWait = 2f;
                _enemies[0] = new Enemy { X = 0.58f, Y = 0.43f, Speed = 0.23f, Hp = 1 };
                _enemies[1] = new Enemy { X = 0.83f, Y = 0.22f, Speed = 0.23f, Hp = 1 };
                _enemies[2] = new Enemy { X = 0.73f, Y = 0.74f, Speed = 0.25f, Hp = 2, Rock = true };
                _shots[0] = new Shot { X = 0.37f, Y = 0.43f, Alive = true };
                _shots[1] = new Shot { X = 0.49f, Y = 0.43f, Alive = true };
                _sparks[0] = new Spark { X = 0.9f, Y = 0.56f, Life = 0.15f };
            }

            /// <summary>
            /// Draws the background, a band of stars, shots, enemies, the ship and sparks, in that
            /// order, all in unit coordinates through ArcadeInk and ArcadeBall.
            /// </summary>
            internal override void Draw(Rect field)
            {
                Ui.Line(field, new Color(0.035f, 0.045f, 0.07f));
                ArcadeInk(field, 0f, 0.68f, 1f, 0.32f, new Color(0.075f, 0.055f, 0.065f));
                for (int i = 0; i < 35; i++)
                {
                    // Stars drift left at one of three speeds chosen by index and wrap across the
                    // width; every fifth is larger and brighter.
                    float x = Mathf.Repeat(i * 0.317f - _time * (0.018f + i % 3 * 0.012f), 1f);
                    float y = 0.025f + Mathf.Repeat(i * 0.173f, 0.95f);
                    float size = i % 5 == 0 ? 0.005f : 0.0025f;
                    // Height is size x Aspect so the stars come out square.
                    ArcadeInk(field, x, y, size, size * Aspect, new Color(0.85f, 0.78f, 0.61f, i % 5 == 0 ? 0.65f : 0.25f));
                }

                for (int i = 0; i < _shots.Length; i++)
                {
                    if (!_shots[i].Alive) continue;
                    var shot = _shots[i];
                    ArcadeInk(field, shot.X - 0.035f, shot.Y - 0.009f, 0.044f, 0.018f, new Color(0.95f, 0.36f, 0.08f, 0.35f));
                    ArcadeInk(field, shot.X - 0.02f, shot.Y - 0.003f, 0.03f, 0.006f, Hot);
                }

                for (int i = 0; i < _enemies.Length; i++)
                {
                    var e = _enemies[i];
                    if (e.Hp <= 0) continue;
                    if (Art.Sprite(e.Rock ? "raid/rock" : "raid/enemy", ArcadeRect(field, e.X - 0.045f, e.Y - 0.045f, 0.09f, 0.09f), Color.white, false, false))
                        continue;
                    if (e.Rock)
                    {
                        ArcadeBall(field, e.X - 0.045f, e.Y - 0.045f, 0.09f, 0.09f, Stone);
                        ArcadeBall(field, e.X - 0.023f, e.Y + 0.005f, 0.025f, 0.022f, Darker(Stone, 0.5f));
                        // A rock down to its last hit shows a hot crack.
                        ArcadeInk(field, e.X + 0.012f, e.Y - 0.027f, 0.009f, 0.034f, e.Hp == 1 ? Hot : Darker(Stone, 0.4f));
                    }
                    else
                    {
                        ArcadeInk(field, e.X - 0.012f, e.Y - 0.043f, 0.035f, 0.086f, Darker(EnemyHull, 0.3f));
                        ArcadeInk(field, e.X - 0.04f, e.Y - 0.022f, 0.075f, 0.044f, EnemyHull);
                        ArcadeInk(field, e.X - 0.034f, e.Y - 0.012f, 0.021f, 0.024f, new Color(0.85f, 0.94f, 0.58f));
                        ArcadeInk(field, e.X + 0.004f, e.Y - 0.018f, 0.025f, 0.006f, Lighter(EnemyHull, 0.4f));
                        ArcadeInk(field, e.X + 0.035f, e.Y - 0.01f, 0.017f, 0.02f, new Color(0.8f, 0.32f, 0.09f));
                    }
                }

                // The ship blinks while it cannot be hit.
                if (_lives > 0 && (_hurt <= 0f || (int)(_hurt * 12f) % 2 == 0))
                {
                    if (!Art.Sprite("raid/ship", ArcadeRect(field, 0.093f, _shipY - 0.043f, 0.103f, 0.086f), Color.white, false, false))
                    {
                        // The engine flame flickers on a fast sine.
                        float flame = 0.022f + 0.008f * Mathf.Sin(_time * 35f);
                        ArcadeInk(field, 0.093f - flame, _shipY - 0.013f, flame, 0.026f, new Color(0.95f, 0.35f, 0.08f));
                        ArcadeInk(field, 0.093f + 0.012f, _shipY - 0.043f, 0.033f, 0.086f, Darker(Hull, 0.28f));
                        ArcadeInk(field, 0.095f, _shipY - 0.02f, 0.078f, 0.04f, Hull);
                        ArcadeInk(field, 0.165f, _shipY - 0.011f, 0.031f, 0.022f, Lighter(Hull, 0.25f));
                        ArcadeInk(field, 0.134f, _shipY - 0.014f, 0.023f, 0.028f, new Color(0.36f, 0.72f, 0.75f));
                        ArcadeInk(field, 0.106f, _shipY - 0.019f, 0.024f, 0.005f, Hot);
                    }
                }

                for (int i = 0; i < _sparks.Length; i++)
                {
                    var spark = _sparks[i];
                    if (spark.Life <= 0f) continue;
                    // A spark grows from 0.025 as its 0.24 s life runs down, and fades by the
                    // share of life left.
                    float size = 0.025f + (0.24f - spark.Life) * 0.28f;
                    if (Art.Sprite("raid/explosion", ArcadeRect(field, spark.X - size, spark.Y - size, size * 2f, size * 2f), new Color(1f, 0.65f, 0.3f, spark.Life / 0.24f), false, false))
                        continue;
                    ArcadeBall(field, spark.X - size, spark.Y - size, size * 2f, size * 2f, new Color(1f, 0.42f, 0.08f, spark.Life / 0.24f));
                    ArcadeInk(field, spark.X - size * 0.65f, spark.Y - 0.005f, size * 1.3f, 0.01f, Hot);
                    ArcadeInk(field, spark.X - 0.004f, spark.Y - size * 0.65f, 0.008f, size * 1.3f, Hot);
                }
            }

            /// <summary>
            /// A value type kept in the pool array. Changes must go through the array index, since
            /// editing a local copy does not write back.
            /// </summary>
            private struct Enemy
            {
                internal float X, Y, Speed;
                internal int Hp;
                internal bool Rock;
            }

            /// <summary>
            /// Shot slot in the pool, changed through the array index like Enemy.
            /// </summary>
            private struct Shot
            {
                internal float X, Y;
                internal bool Alive;
            }

            /// <summary>
            /// Spark slot; Life above zero means visible.
            /// </summary>
            private struct Spark
            {
                internal float X, Y, Life;
            }
        }

        // -- Rally --------------------------------------------------------------------------
        internal sealed class RallyGame : Game
        {
            /// <summary>
            /// Fixed height of the player's car; traffic moves down past it.
            /// </summary>
            private const float PlayerY = 0.84f;
            /// <summary>
            /// Travel between traffic rows.
            /// </summary>
            private const float RowGap = 0.43f;
            private static readonly Color RoadColour = new Color(0.12f, 0.115f, 0.105f);
            private static readonly Color Paint = new Color(0.9f, 0.69f, 0.26f);

            private readonly System.Random _rng = new System.Random();
            /// <summary>
            /// Traffic pool; Alive marks a used slot.
            /// </summary>
            private readonly Traffic[] _traffic = new Traffic[16];
            /// <summary>
            /// Player lane, 0 to 2 from left to right.
            /// </summary>
            private int _lane;
            /// <summary>
            /// Lane left open in the latest row.
            /// </summary>
            private int _gap;
            private int _passed;
            /// <summary>
            /// Play time; raises the road speed.
            /// </summary>
            private float _age;
            private float _distance;
            /// <summary>
            /// Travel left before the next row is sent.
            /// </summary>
            private float _untilRow;
            /// <summary>
            /// Scroll offset of the road markings, wrapping every 0.18.
            /// </summary>
            private float _stripe;
            private bool _botRelease;

            internal override string Name => L.T("Rally");
            internal override string Help => L.T("Left and right change lanes; avoid traffic and build distance. Space is unused; Enter pauses.");
            internal override float Aspect => 0.75f;
            internal override string Status => L.F("Passed {0}", _passed);
            internal override float BotSeconds => 25f;

            /// <summary>
            /// Player and gap start in the middle lane, and a first row is placed just above the
            /// top.
            /// </summary>
            internal override void Reset()
            {
                Array.Clear(_traffic, 0, _traffic.Length);
                Score = 0;
                Over = false;
                _lane = _gap = 1;
                _passed = 0;
                _age = _distance = _stripe = 0f;
                _untilRow = RowGap;
                _botRelease = false;
                SendRow(-0.12f);
            }

            // A row of cars in every lane but the gap, which wanders one lane at a time.
            private void SendRow(float y)
            {
                // Next(-1, 2) yields -1, 0 or 1, so the gap moves at most one lane between rows.
                _gap = Mathf.Clamp(_gap + _rng.Next(-1, 2), 0, 2);
                for (int lane = 0; lane < 3; lane++)
                {
                    if (lane == _gap) continue;
                    // Each car takes the first free slot; with all 16 in use the car is left out.
                    for (int i = 0; i < _traffic.Length; i++)
                    {
                        if (_traffic[i].Alive) continue;
                        _traffic[i] = new Traffic { Alive = true, Lane = lane, Y = y, Paint = _rng.Next(3) };
                        break;
                    }
                }
            }

            /// <summary>
            /// Action does nothing in play; it only starts the game.
            /// </summary>
            internal override void Action() { }

            /// <summary>
            /// Moves one lane per press, scrolls the traffic down at road speed, ends the round on
            /// contact, and counts cars that leave the bottom.
            /// </summary>
            internal override void Update(float dt)
            {
                if (Over) return;
                dt = Mathf.Clamp(dt, 0f, 0.1f);
                if (Down(Pad.Left)) _lane = Math.Max(0, _lane - 1);
                else if (Down(Pad.Right)) _lane = Math.Min(2, _lane + 1);
                _age += dt;
                // Road speed rises 0.007 per second from 0.26 and caps at 0.7 units a second after
                // about 63 s.
                float travel = Mathf.Min(0.7f, 0.26f + _age * 0.007f) * dt;
                _distance += travel;
                _stripe = Mathf.Repeat(_stripe + travel, 0.18f);
                // Score is the distance in hundredths, so it only grows, and passed cars add
                // nothing to it.
                Score = Mathf.FloorToInt(_distance * 100f);
                for (int i = 0; i < _traffic.Length; i++)
                {
                    if (!_traffic[i].Alive) continue;
                    _traffic[i].Y += travel;
                    // Contact means the same lane with centres less than 0.118 apart vertically.
                    if (_traffic[i].Lane == _lane && Mathf.Abs(_traffic[i].Y - PlayerY) < 0.118f)
                    {
                        End();
                        return;
                    }
                    if (_traffic[i].Y > 1.12f)
                    {
                        _traffic[i].Alive = false;
                        _passed++;
                    }
                }
                _untilRow -= travel;
                while (_untilRow <= 0f)
                {
                    // The new row is placed as far past the top as the counter overshot, keeping
                    // rows exactly RowGap apart. Example: _untilRow at -0.01 places the row at
                    // -0.11.
                    SendRow(-0.12f - _untilRow);
                    _untilRow += RowGap;
                }
            }

            /// <summary>
            /// Finds the lowest traffic row on screen between 0.25 and 0.96, marks its lanes in a
            /// bitmask and heads for the leftmost free lane. It moves one press at a time, with a
            /// null between presses.
            /// </summary>
            internal override Pad? Bot()
            {
                if (Over) return null;
                if (_botRelease)
                {
                    _botRelease = false;
                    return null;
                }
                float nearest = -1f;
                for (int i = 0; i < _traffic.Length; i++)
                {
                    var car = _traffic[i];
                    if (car.Alive && car.Y >= 0.25f && car.Y <= 0.96f && car.Y > nearest) nearest = car.Y;
                }
                if (nearest < 0f) return null;
                int blocked = 0;
                for (int i = 0; i < _traffic.Length; i++)
                {
                    var car = _traffic[i];
                    // Cars within 0.04 of that row's height count as part of it; bit n set means
                    // lane n is blocked.
                    if (car.Alive && Mathf.Abs(car.Y - nearest) < 0.04f) blocked |= 1 << car.Lane;
                }
                int goal = _lane;
                for (int lane = 0; lane < 3; lane++)
                {
                    if ((blocked & (1 << lane)) == 0)
                    {
                        goal = lane;
                        break;
                    }
                }
                if (goal == _lane) return null;
                _botRelease = true;
                return goal < _lane ? Pad.Left : Pad.Right;
            }

            /// <summary>
            /// Passes at 300 distance and 6 cars passed, with the round still going.
            /// </summary>
            internal override bool BotPassed(out string how)
            {
                how = "distance " + Score + ", passed " + _passed;
                return Score >= 300 && _passed >= 6 && !Over;
            }

            /// <summary>
            /// Builds a hand-set scene: two rows on screen, with the player in lane 0.
            /// </summary>
            internal override void SetUpShowcase()
            {
                Array.Clear(_traffic, 0, _traffic.Length);
                _lane = _gap = 0;
                _age = 16f;
                _distance = 4.32f;
                Score = 432;
                _passed = 12;
                _stripe = 0.09f;
                _untilRow = 0.3f;
                _traffic[0] = new Traffic { Alive = true, Lane = 1, Y = 0.66f, Paint = 0 };
                _traffic[1] = new Traffic { Alive = true, Lane = 2, Y = 0.66f, Paint = 1 };
                _traffic[2] = new Traffic { Alive = true, Lane = 0, Y = 0.23f, Paint = 2 };
                _traffic[3] = new Traffic { Alive = true, Lane = 1, Y = 0.23f, Paint = 0 };
            }

            /// <summary>
            /// Lane centres sit at 0.22, 0.5 and 0.78 of the width.
            /// </summary>
            private static float LaneX(int lane) => 0.22f + lane * 0.28f;

            /// <summary>
            /// Uses a sprite, or else tyres, body, windows and lamps; only the player's car gets
            /// the two dark panels.
            /// </summary>
            private static void DrawCar(Rect field, int lane, float y, Color colour, bool player)
            {
                float x = LaneX(lane);
                if (Art.Sprite(player ? "rally/car" : "rally/traffic", ArcadeRect(field, x - 0.087f, y - 0.058f, 0.174f, 0.116f), Color.white, false, true))
                    return;
                var tyre = new Color(0.025f, 0.025f, 0.023f);
                ArcadeInk(field, x - 0.087f, y - 0.044f, 0.174f, 0.026f, tyre);
                ArcadeInk(field, x - 0.087f, y + 0.022f, 0.174f, 0.026f, tyre);
                ArcadeInk(field, x - 0.07f, y - 0.058f, 0.14f, 0.116f, Darker(colour, 0.4f));
                ArcadeInk(field, x - 0.061f, y - 0.054f, 0.122f, 0.104f, colour);
                ArcadeInk(field, x - 0.048f, y - 0.027f, 0.096f, 0.023f, new Color(0.31f, 0.48f, 0.5f));
                ArcadeInk(field, x - 0.043f, y + 0.019f, 0.086f, 0.015f, new Color(0.17f, 0.28f, 0.3f));
                ArcadeInk(field, x - 0.043f, y + 0.003f, 0.086f, 0.006f, Lighter(colour, 0.3f));
                // Headlights on the player's car, tail lights on the traffic.
                float lampY = player ? y - 0.052f : y + 0.043f;
                var lamp = player ? new Color(1f, 0.94f, 0.67f) : new Color(0.95f, 0.29f, 0.12f);
                ArcadeInk(field, x - 0.052f, lampY, 0.023f, 0.008f, lamp);
                ArcadeInk(field, x + 0.029f, lampY, 0.023f, 0.008f, lamp);
                if (player)
                {
                    ArcadeInk(field, x - 0.012f, y - 0.052f, 0.024f, 0.019f, new Color(0.2f, 0.18f, 0.13f));
                    ArcadeInk(field, x - 0.012f, y + 0.036f, 0.024f, 0.012f, new Color(0.2f, 0.18f, 0.13f));
                }
            }

            /// <summary>
            /// Draws the road, edge lines, scrolling lane marks and verge posts, then the traffic
            /// and the player. After a crash a burst covers the player's car.
            /// </summary>
            internal override void Draw(Rect field)
            {
                Ui.Line(field, new Color(0.065f, 0.075f, 0.055f));
                ArcadeInk(field, 0.07f, 0f, 0.86f, 1f, RoadColour);
                ArcadeInk(field, 0.082f, 0f, 0.008f, 1f, Paint);
                ArcadeInk(field, 0.91f, 0f, 0.008f, 1f, Paint);
                // Marks start one spacing above the top, so scrolling by _stripe leaves no gap.
                for (int i = -1; i < 7; i++)
                {
                    float y = i * 0.18f + _stripe;
                    ArcadeInk(field, 0.356f, y, 0.008f, 0.085f, new Color(0.69f, 0.64f, 0.46f));
                    ArcadeInk(field, 0.636f, y, 0.008f, 0.085f, new Color(0.69f, 0.64f, 0.46f));
                    ArcadeInk(field, 0.022f, y, 0.025f, 0.042f, new Color(0.28f, 0.23f, 0.13f));
                    ArcadeInk(field, 0.953f, y, 0.025f, 0.042f, new Color(0.28f, 0.23f, 0.13f));
                }
                for (int i = 0; i < _traffic.Length; i++)
                {
                    var car = _traffic[i];
                    if (!car.Alive) continue;
                    var colour = car.Paint == 0 ? new Color(0.65f, 0.29f, 0.22f)
                        : car.Paint == 1 ? new Color(0.34f, 0.43f, 0.41f)
                        : new Color(0.58f, 0.49f, 0.34f);
                    DrawCar(field, car.Lane, car.Y, colour, false);
                }
                DrawCar(field, _lane, PlayerY, Paint, true);
                if (Over)
                {
                    ArcadeBall(field, LaneX(_lane) - 0.07f, 0.775f, 0.14f, 0.105f, new Color(1f, 0.43f, 0.1f, 0.75f));
                    ArcadeInk(field, LaneX(_lane) - 0.1f, 0.834f, 0.2f, 0.012f, new Color(1f, 0.88f, 0.48f));
                }
            }

            /// <summary>
            /// Pool entry, written back through the array index like Raid's enemies.
            /// </summary>
            private struct Traffic
            {
                internal float Y;
                internal int Lane;
                /// <summary>
                /// 0 to 2, picking one of three body colours.
                /// </summary>
                internal int Paint;
                internal bool Alive;
            }
        }

        // -- Truck Loader -------------------------------------------------------------------
        internal sealed class LoaderGame : Game
        {
            /// <summary>
            /// Maps read row by row: '#' is a wall, '.' a goal spot, '$' a crate and '@' the
            /// worker's start. LoadLevel takes the column count from the first row.
            /// </summary>
            private static readonly string[][] Levels =
            {
                new[] { "########", "#  .   #", "#      #", "#  $   #", "#      #", "# @ ## #", "#      #", "########" },
                new[] { "########", "# ..   #", "#      #", "# $$   #", "#      #", "#  @   #", "#  ##  #", "########" },
                new[] { "########", "#  ..  #", "#   #  #", "# $    #", "#   $  #", "# #    #", "# @    #", "########" },
                new[] { "#########", "#  ..   #", "#   #   #", "# $ # $ #", "#       #", "# ##    #", "#    @  #", "#       #", "#########" },
                new[] { "#########", "# ...   #", "#       #", "# $#$   #", "#   $   #", "# #  #  #", "#   @   #", "#       #", "#########" },
                new[] { "##########", "#  ...   #", "#    #   #", "# $  # $ #", "#    $   #", "# ##  #  #", "#        #", "#   @    #", "#        #", "##########" }
            };
            /// <summary>
            /// One move string per level, in the letters U, D, L and R. Its length is the level's
            /// par for Status and scoring, and Bot replays the first one.
            /// </summary>
            private static readonly string[] Solutions =
            {
                "URUU", "UUUDDLUU", "LUUURDRUUDDRDRUUURUL", "UURUURULLDDDLLLUULUR",
                "ULULUURRRDDLUURULDLLDDRDRUUU", "URRRUUUURULLDDDLDLUUUDDLLUULUR"
            };
            private static readonly Color Steel = new Color(0.27f, 0.29f, 0.27f);
            private static readonly Color Gold = new Color(0.91f, 0.66f, 0.22f);
            private static readonly Color Loaded = new Color(0.48f, 0.66f, 0.39f);

            private readonly System.Random _rng = new System.Random();
            /// <summary>
            /// Cell flags flattened as y x _cols + x. The largest map is 10 by 10, which fills all
            /// 100.
            /// </summary>
            private readonly bool[] _walls = new bool[100];
            private readonly bool[] _goals = new bool[100];
            private readonly bool[] _crates = new bool[100];
            private readonly Repeat _up = new Repeat();
            private readonly Repeat _down = new Repeat();
            private readonly Repeat _left = new Repeat();
            private readonly Repeat _right = new Repeat();
            /// <summary>
            /// Index into Levels and Solutions.
            /// </summary>
            private int _level;
            /// <summary>
            /// Levels finished this round; reaching the level count ends it.
            /// </summary>
            private int _cleared;
            /// <summary>
            /// Steps taken on this level; a push counts the same as a plain step.
            /// </summary>
            private int _moves;
            private int _cols;
            private int _rows;
            /// <summary>
            /// Flattened index of the worker's cell.
            /// </summary>
            private int _worker;
            /// <summary>
            /// Offsets the floor scuff pattern; picked anew each round.
            /// </summary>
            private int _floorSalt;
            /// <summary>
            /// Leftmost column holding a goal spot; the truck is drawn from here.
            /// </summary>
            private int _dockLeft;
            /// <summary>
            /// Rightmost column holding a goal spot.
            /// </summary>
            private int _dockRight;
            private bool _botRelease;

            internal override string Name => L.T("Truck Loader");
            internal override string Help => L.T("Arrows move and push valuables onto the truck's marked spots. Space restarts this level; Enter pauses.");
            /// <summary>
            /// Falls back to square before any level has loaded.
            /// </summary>
            internal override float Aspect => _rows <= 0 ? 1f : (float)_cols / _rows;
            /// <summary>
            /// Par is the length of the level's move string.
            /// </summary>
            internal override string Status => L.F("Level {0}/6   Moves {1}   Par {2}", _level + 1, _moves, Solutions[_level].Length);
            internal override float BotSeconds => 12f;

            /// <summary>
            /// Starts at the first level with a new floor pattern.
            /// </summary>
            internal override void Reset()
            {
                Score = 0;
                Over = false;
                _level = _cleared = 0;
                _floorSalt = _rng.Next(97);
                LoadLevel();
            }

            /// <summary>
            /// Clears the flags and reads the level's map into them, finding the worker and the
            /// goal columns. Every arrow then waits for release, so a key held from the last level
            /// does not walk on.
            /// </summary>
            private void LoadLevel()
            {
                Array.Clear(_walls, 0, _walls.Length);
                Array.Clear(_goals, 0, _goals.Length);
                Array.Clear(_crates, 0, _crates.Length);
                string[] map = Levels[_level];
                _rows = map.Length;
                _cols = map[0].Length;
                _moves = 0;
                _worker = 0;
                // Start values outside the range, so the first goal sets both.
                _dockLeft = _cols;
                _dockRight = 0;
                _botRelease = false;
                for (int y = 0; y < _rows; y++)
                    for (int x = 0; x < _cols; x++)
                    {
                        int i = y * _cols + x;
                        char c = map[y][x];
                        _walls[i] = c == '#';
                        _goals[i] = c == '.';
                        _crates[i] = c == '$';
                        if (c == '@') _worker = i;
                        if (c == '.')
                        {
                            _dockLeft = Math.Min(_dockLeft, x);
                            _dockRight = Math.Max(_dockRight, x);
                        }
                    }
                _up.WaitForRelease();
                _down.WaitForRelease();
                _left.WaitForRelease();
                _right.WaitForRelease();
            }

            /// <summary>
            /// Action restarts the level: crates and moves reset, while score and cleared levels
            /// stay.
            /// </summary>
            internal override void Action()
            {
                if (!Over) LoadLevel();
            }

            private bool Inside(int x, int y) => x >= 0 && y >= 0 && x < _cols && y < _rows;

            /// <summary>
            /// Steps the worker one cell. A crate ahead is pushed only if the cell beyond is inside
            /// the map and holds neither a wall nor a crate. After any step, the level is done once
            /// every goal holds a crate.
            /// </summary>
            private void Walk(int dx, int dy)
            {
                int x = _worker % _cols + dx;
                int y = _worker / _cols + dy;
                if (!Inside(x, y)) return;
                int to = y * _cols + x;
                if (_walls[to]) return;
                if (_crates[to])
                {
                    int bx = x + dx;
                    int by = y + dy;
                    if (!Inside(bx, by)) return;
                    int beyond = by * _cols + bx;
                    if (_walls[beyond] || _crates[beyond]) return;
                    _crates[to] = false;
                    _crates[beyond] = true;
                }
                _worker = to;
                _moves++;
                // Any empty goal means the level goes on.
                for (int i = 0; i < _cols * _rows; i++)
                    if (_goals[i] && !_crates[i]) return;

                // Loaded: every move past par costs a point of the level's hundred.
                int over = Math.Max(0, _moves - Solutions[_level].Length);
                // Example: par 4 done in 7 moves is 3 over and scores 97; 104 or more moves score
                // 0.
                Score += Math.Max(0, 100 - over);
                _cleared++;
                // Finishing the last level ends the round; otherwise the next level loads at once.
                if (_cleared == Levels.Length)
                {
                    End();
                    return;
                }
                _level++;
                LoadLevel();
            }

            /// <summary>
            /// Each arrow repeats while held, after 0.24 s and then every 0.11 s. All four
            /// repeaters are polled every frame so none misses its own press frame, and only the
            /// first that fires moves the worker.
            /// </summary>
            internal override void Update(float dt)
            {
                if (Over) return;
                bool up = _up.Fire(Pad.Up, 0.24f, 0.11f);
                bool down = _down.Fire(Pad.Down, 0.24f, 0.11f);
                bool left = _left.Fire(Pad.Left, 0.24f, 0.11f);
                bool right = _right.Fire(Pad.Right, 0.24f, 0.11f);
                if (up) Walk(0, -1);
                else if (down) Walk(0, 1);
                else if (left) Walk(-1, 0);
                else if (right) Walk(1, 0);
            }

            /// <summary>
            /// Maps a solution letter to a pad; any letter other than D, L or U gives Right.
            /// </summary>
            private static Pad Direction(char move)
            {
                switch (move)
                {
                    case 'D': return Pad.Down;
                    case 'L': return Pad.Left;
                    case 'U': return Pad.Up;
                    default: return Pad.Right;
                }
            }

            /// <summary>
            /// Plays only the first level's solution, one letter per press with a null between
            /// presses, and stops once a level is cleared or the letters run out. It indexes by
            /// _moves, which rises only when the worker actually moves.
            /// </summary>
            internal override Pad? Bot()
            {
                if (Over || _cleared > 0) return null;
                if (_botRelease)
                {
                    _botRelease = false;
                    return null;
                }
                if (_moves >= Solutions[0].Length) return null;
                _botRelease = true;
                return Direction(Solutions[0][_moves]);
            }

            /// <summary>
            /// Passes once one level is cleared.
            /// </summary>
            internal override bool BotPassed(out string how)
            {
                how = "levels cleared " + _cleared + ", score " + Score;
                return _cleared >= 1;
            }

            /// <summary>
            /// Jumps to the fourth level, with three levels counted as cleared and a fixed floor
            /// pattern, and plays its first six solution moves.
            /// </summary>
            internal override void SetUpShowcase()
            {
                _level = _cleared = 3;
                Score = 300;
                _floorSalt = 17;
                LoadLevel();
                string moves = Solutions[_level];
                for (int i = 0; i < 6; i++)
                {
                    switch (moves[i])
                    {
                        case 'U': Walk(0, -1); break;
                        case 'D': Walk(0, 1); break;
                        case 'L': Walk(-1, 0); break;
                        case 'R': Walk(1, 0); break;
                    }
                }
            }

            /// <summary>
            /// Draws in unit coordinates, one cell being 1/_cols by 1/_rows of the field. Walls and
            /// floor come first, then the truck over the goal columns, then goal marks and crates,
            /// then the worker.
            /// </summary>
            internal override void Draw(Rect field)
            {
                Ui.Line(field, new Color(0.075f, 0.07f, 0.055f));
                // Nothing to lay out before a level has loaded.
                if (_cols == 0 || _rows == 0) return;
                float cw = 1f / _cols;
                float ch = 1f / _rows;
                for (int y = 0; y < _rows; y++)
                    for (int x = 0; x < _cols; x++)
                    {
                        int i = y * _cols + x;
                        float cx = x * cw;
                        float cy = y * ch;
                        if (_walls[i])
                        {
                            var wall = ArcadeRect(field, cx + cw * 0.035f, cy + ch * 0.035f, cw * 0.93f, ch * 0.93f);
                            if (!Art.Sprite("loader/wall", wall, Color.white, false, false))
                            {
                                Bevel(wall, Steel);
                                ArcadeInk(field, cx + cw * 0.18f, cy + ch * 0.2f, cw * 0.08f, ch * 0.08f, new Color(0.55f, 0.54f, 0.43f));
                                ArcadeInk(field, cx + cw * 0.72f, cy + ch * 0.7f, cw * 0.08f, ch * 0.08f, new Color(0.1f, 0.12f, 0.1f));
                            }
                        }
                        else if (!Art.Sprite("loader/floor", ArcadeRect(field, cx + cw * 0.025f, cy + ch * 0.025f, cw * 0.95f, ch * 0.95f), new Color(0.35f, 0.35f, 0.35f), false, false))
                        {
                            ArcadeInk(field, cx + cw * 0.025f, cy + ch * 0.025f, cw * 0.95f, ch * 0.95f, new Color(0.14f, 0.13f, 0.1f));
                            // Floor scuffs come from a fixed formula of position and salt, so they
                            // do not change between frames.
                            if ((x * 13 + y * 7 + _floorSalt) % 4 == 0)
                                ArcadeInk(field, cx + cw * 0.21f, cy + ch * 0.69f, cw * 0.34f, ch * 0.025f, new Color(0.25f, 0.22f, 0.15f));
                        }
                    }

                // The truck, parked across the marked spots.
                float dockX = _dockLeft * cw;
                // The truck spans every column from the leftmost to the rightmost goal.
                float dockW = (_dockRight - _dockLeft + 1) * cw;
                // The truck body runs from 0.15 to 1.91 cells down, over the top two rows.
                ArcadeInk(field, dockX + cw * 0.035f, ch * 0.15f, dockW - cw * 0.07f, ch * 1.76f, new Color(0.095f, 0.11f, 0.105f));
                ArcadeInk(field, dockX + cw * 0.035f, ch * 0.12f, dockW - cw * 0.07f, ch * 0.71f, new Color(0.28f, 0.42f, 0.5f));
                ArcadeInk(field, dockX + cw * 0.13f, ch * 0.25f, dockW - cw * 0.26f, ch * 0.26f, new Color(0.29f, 0.43f, 0.43f));
                ArcadeInk(field, dockX + cw * 0.09f, ch * 0.66f, cw * 0.15f, ch * 0.09f, Gold);
                ArcadeInk(field, dockX + dockW - cw * 0.24f, ch * 0.66f, cw * 0.15f, ch * 0.09f, Gold);
                ArcadeInk(field, dockX + cw * 0.04f, ch * 0.3f, cw * 0.08f, ch * 0.42f, Color.black);
                ArcadeInk(field, dockX + dockW - cw * 0.12f, ch * 0.3f, cw * 0.08f, ch * 0.42f, Color.black);

                for (int y = 0; y < _rows; y++)
                    for (int x = 0; x < _cols; x++)
                    {
                        int i = y * _cols + x;
                        float cx = x * cw;
                        float cy = y * ch;
                        // A goal holding a crate turns from gold to green.
                        if (_goals[i] && !Art.Sprite("loader/target", ArcadeRect(field, cx + cw * 0.08f, cy + ch * 0.08f, cw * 0.84f, ch * 0.84f), _crates[i] ? Loaded : Gold, false, false))
                        {
                            var mark = _crates[i] ? Loaded : Gold;
                            ArcadeInk(field, cx + cw * 0.08f, cy + ch * 0.08f, cw * 0.84f, ch * 0.84f, mark);
                            ArcadeInk(field, cx + cw * 0.15f, cy + ch * 0.15f, cw * 0.7f, ch * 0.7f, new Color(0.17f, 0.19f, 0.17f));
                            for (int s = 0; s < 3; s++)
                                ArcadeInk(field, cx + cw * (0.23f + s * 0.2f), cy + ch * 0.36f, cw * 0.08f, ch * 0.28f, Darker(mark, 0.3f));
                        }
                        // A crate on a goal uses the loaded sprite and colour.
                        if (_crates[i] && !Art.Sprite(_goals[i] ? "loader/loaded" : "loader/crate", ArcadeRect(field, cx + cw * 0.18f, cy + ch * 0.18f, cw * 0.64f, ch * 0.64f), _goals[i] ? Loaded : Color.white, false, false))
                        {
                            var wood = _goals[i] ? Loaded : new Color(0.57f, 0.36f, 0.17f);
                            Bevel(ArcadeRect(field, cx + cw * 0.18f, cy + ch * 0.18f, cw * 0.64f, ch * 0.64f), wood);
                            ArcadeInk(field, cx + cw * 0.28f, cy + ch * 0.21f, cw * 0.07f, ch * 0.58f, Darker(wood, 0.45f));
                            ArcadeInk(field, cx + cw * 0.65f, cy + ch * 0.21f, cw * 0.07f, ch * 0.58f, Darker(wood, 0.45f));
                            ArcadeBall(field, cx + cw * 0.39f, cy + ch * 0.38f, cw * 0.22f, ch * 0.22f, Gold);
                        }
                    }

                float wx = _worker % _cols * cw;
                float wy = _worker / _cols * ch;
                if (!Art.Sprite("loader/worker", ArcadeRect(field, wx + cw * 0.16f, wy + ch * 0.12f, cw * 0.68f, ch * 0.76f), Color.white, false, false))
                {
                    ArcadeInk(field, wx + cw * 0.24f, wy + ch * 0.75f, cw * 0.21f, ch * 0.12f, Color.black);
                    ArcadeInk(field, wx + cw * 0.55f, wy + ch * 0.75f, cw * 0.21f, ch * 0.12f, Color.black);
                    ArcadeInk(field, wx + cw * 0.24f, wy + ch * 0.42f, cw * 0.52f, ch * 0.37f, new Color(0.68f, 0.36f, 0.17f));
                    ArcadeInk(field, wx + cw * 0.27f, wy + ch * 0.57f, cw * 0.46f, ch * 0.07f, Gold);
                    ArcadeBall(field, wx + cw * 0.24f, wy + ch * 0.16f, cw * 0.52f, ch * 0.43f, Gold);
                    ArcadeInk(field, wx + cw * 0.34f, wy + ch * 0.37f, cw * 0.32f, ch * 0.12f, new Color(0.08f, 0.13f, 0.12f));
                }
            }
        }

        // -- Paddle Duel --------------------------------------------------------------------
        internal sealed class DuelGame : Game
        {
            /// <summary>
            /// Ball radius in unit coordinates.
            /// </summary>
            private const float Radius = 0.018f;
            /// <summary>
            /// Half-height of the player's paddle; the computer's is smaller.
            /// </summary>
            private const float PlayerHalf = 0.11f;
            private const float ComputerHalf = 0.09f;
            /// <summary>
            /// The x where the ball meets the player's paddle face.
            /// </summary>
            private const float LeftContact = 0.113f;
            /// <summary>
            /// The x where the ball meets the computer's paddle face.
            /// </summary>
            private const float RightContact = 0.887f;
            private const float PlayerSpeed = 1.1f;
            /// <summary>
            /// Speed of the computer's paddle, also the serve speed.
            /// </summary>
            private const float ComputerSpeed = 0.85f;
            private static readonly Color Amber = new Color(0.94f, 0.7f, 0.27f);
            private static readonly Color Copper = new Color(0.71f, 0.37f, 0.22f);

            /// <summary>
            /// Seedable, so a run's serves and misreads can be repeated.
            /// </summary>
            private readonly System.Random _rng;
            private Vector2 _ball;
            private Vector2 _velocity;
            private float _player;
            private float _computer;
            private float _computerTarget;
            /// <summary>
            /// Time until the computer next reads the ball.
            /// </summary>
            private float _reaction;
            /// <summary>
            /// Current ball speed, raised on every return.
            /// </summary>
            private float _speed;
            /// <summary>
            /// Time left on the point flash.
            /// </summary>
            private float _flash;
            /// <summary>
            /// Latest clamped frame time; Bot sizes its dead zone from it.
            /// </summary>
            private float _lastDt;
            /// <summary>
            /// Error direction from -1 to 1, drawn at each serve and each player return, scaling
            /// the computer's aim error.
            /// </summary>
            private float _misread;
            private int _you;
            private int _them;
            /// <summary>
            /// Player returns, reported by BotPassed.
            /// </summary>
            private int _returns;
            /// <summary>
            /// Computer returns, required by BotPassed.
            /// </summary>
            private int _computerReturns;
            /// <summary>
            /// True between points, while the ball sits on the player's paddle.
            /// </summary>
            private bool _waiting;
            /// <summary>
            /// Random side the bot moves to before serving.
            /// </summary>
            private bool _serveTop;
            private bool _botRelease;

            /// <summary>
            /// With a seed the rng is repeatable; without one it takes its default seed.
            /// </summary>
            internal DuelGame(int? seed = null)
            {
                _rng = seed.HasValue ? new System.Random(seed.Value) : new System.Random();
            }

            internal override string Name => L.T("Paddle Duel");
            internal override string Help => L.T("Up and down move your paddle; Space serves. First to seven wins; Enter pauses.");
            internal override float Aspect => 1f;
            internal override string Status => _waiting
                ? L.F("You {0}   Computer {1}   Space to serve", _you, _them)
                : L.F("You {0}   Computer {1}   First to 7", _you, _them);
            internal override float BotSeconds => 90f;

            /// <summary>
            /// Clears scores and counters and waits for the first serve.
            /// </summary>
            internal override void Reset()
            {
                Score = 0;
                Over = false;
                _you = _them = _returns = _computerReturns = 0;
                _player = _computer = _computerTarget = 0.5f;
                _flash = 0f;
                _lastDt = 1f / 60f;
                _botRelease = false;
                WaitForServe();
            }

            /// <summary>
            /// Puts the ball on the player's paddle and sets the speed back to the serve speed,
            /// 0.85.
            /// </summary>
            private void WaitForServe()
            {
                _waiting = true;
                _velocity = Vector2.zero;
                _ball = new Vector2(LeftContact, _player);
                _speed = ComputerSpeed;
                _reaction = 0f;
                _serveTop = _rng.Next(2) == 0;
            }

            /// <summary>
            /// Serves from the paddle toward the computer, angled down from the top half and up
            /// from the bottom half, then draws a new misread.
            /// </summary>
            internal override void Action()
            {
                if (Over || !_waiting) return;
                _waiting = false;
                _ball = new Vector2(LeftContact, _player);
                _velocity = new Vector2(1f, _player < 0.5f ? 0.72f : -0.72f).normalized * _speed;
                _misread = (float)_rng.NextDouble() * 2f - 1f;
            }

            /// <summary>
            /// Moves the player's paddle and, while waiting, holds the ball to it. In play it
            /// advances in substeps of at most 0.012 units of ball travel, stopping early once a
            /// point is scored.
            /// </summary>
            internal override void Update(float dt)
            {
                if (Over) return;
                dt = Mathf.Clamp(dt, 0f, 0.1f);
                _lastDt = dt;
                _flash = Mathf.Max(0f, _flash - dt);
                float move = (Held(Pad.Up) ? -1f : 0f) + (Held(Pad.Down) ? 1f : 0f);
                _player = Mathf.Clamp(_player + move * PlayerSpeed * dt, 0.13f, 0.87f);
                if (_waiting)
                {
                    _ball = new Vector2(LeftContact, _player);
                    // While waiting, the computer drifts back to the middle.
                    _computer = Mathf.MoveTowards(_computer, 0.5f, ComputerSpeed * dt);
                    return;
                }
                int steps = Mathf.Max(1, Mathf.CeilToInt(_speed * dt / 0.012f));
                float step = dt / steps;
                for (int i = 0; i < steps && !_waiting && !Over; i++) Advance(step);
            }

            private void Advance(float dt)
            {
                // The computer looks again now and then, and reads the ball with an error that
                // grows with the speed and the angle of the shot.
                _reaction -= dt;
                // The computer re-aims every 0.18 s. With the ball coming its way it predicts the
                // landing height after wall bounces and adds the error; otherwise it heads for the
                // middle. Example at serve speed with slope 0.72 and a second or more to go: error
                // = (0.1 + 0 + 0.1152) x 1.0 = 0.2152, times _misread.
                if (_reaction <= 0f)
                {
                    _reaction = 0.18f;
                    _computerTarget = 0.5f;
                    if (_velocity.x > 0f)
                    {
                        float time = Mathf.Max(0f, (RightContact - _ball.x) / _velocity.x);
                        float landing = ReflectedY(_ball.y + _velocity.y * time);
                        float error = (0.1f + (_speed - ComputerSpeed) * 0.35f + Mathf.Abs(_velocity.y / _velocity.x) * 0.16f) * (0.7f + 0.3f * Mathf.Clamp01(time));
                        _computerTarget = Mathf.Clamp(landing + _misread * error, 0.12f, 0.88f);
                    }
                }
                // The computer's paddle speed is fixed, so a far target may be out of reach in
                // time.
                _computer = Mathf.MoveTowards(_computer, _computerTarget, ComputerSpeed * dt);

                float prevX = _ball.x;
                _ball += _velocity * dt;
                // Wall bounces mirror the overshoot back in: below Radius, y becomes 0.036 - y;
                // above 0.982, y becomes 1.964 - y.
                if (_ball.y < Radius)
                {
                    _ball.y = Radius * 2f - _ball.y;
                    _velocity.y = Mathf.Abs(_velocity.y);
                }
                else if (_ball.y > 0.982f)
                {
                    _ball.y = 1.964f - _ball.y;
                    _velocity.y = -Mathf.Abs(_velocity.y);
                }

                // A paddle hit needs the ball moving toward the paddle and crossing its contact
                // line this substep, with its centre within half the paddle plus the radius. The
                // computer's 0.108 is 0.09 + 0.018.
                if (_velocity.x < 0f && prevX >= LeftContact && _ball.x <= LeftContact && Mathf.Abs(_ball.y - _player) <= PlayerHalf + Radius)
                {
                    _ball.x = LeftContact;
                    Bounce(_player, PlayerHalf, 1f);
                    _returns++;
                }
                else if (_velocity.x > 0f && prevX <= RightContact && _ball.x >= RightContact && Mathf.Abs(_ball.y - _computer) <= 0.108f)
                {
                    _ball.x = RightContact;
                    Bounce(_computer, ComputerHalf, -1f);
                    _computerReturns++;
                }

                // Once the ball is fully past either edge, the point goes to the player if it left
                // on the right.
                if (_ball.x < -Radius || _ball.x > 1f + Radius) Point(_ball.x > 1f);
            }

            /// <summary>
            /// Sets a new direction from where the ball met the paddle and raises the speed by
            /// 0.045, up to 1.4. Example: a hit halfway up the player's paddle gives hit -0.5 and
            /// direction (1, -0.65) before normalizing.
            /// </summary>
            private void Bounce(float paddle, float half, float direction)
            {
                float hit = Mathf.Clamp((_ball.y - paddle) / half, -1f, 1f);
                _speed = Mathf.Min(1.4f, _speed + 0.045f);
                _velocity = new Vector2(direction, hit * 1.3f).normalized * _speed;
                // A new misread comes only with the player's return, the shot the computer must
                // read next.
                if (direction > 0f) _misread = (float)_rng.NextDouble() * 2f - 1f;
            }

            /// <summary>
            /// Counts the point, flashes the table, and either ends the match at 7 or waits for the
            /// next serve.
            /// </summary>
            private void Point(bool yours)
            {
                if (yours) _you++;
                else _them++;
                // Score is 10 per point won plus 50 for reaching 7: a 7 to 5 win scores 120 and a
                // 3 to 7 loss scores 30.
                Score = _you * 10 + (_you == 7 ? 50 : 0);
                _flash = 0.45f;
                if (_you == 7 || _them == 7)
                {
                    End();
                    return;
                }
                WaitForServe();
            }

            // Where a ball travelling to y ends up after bouncing between the walls.
            private static float ReflectedY(float y)
            {
                // span is the centre's room between the walls, 0.982 - 0.018 = 0.964. Folding over
                // twice that length mirrors each bounce. Example: y = 1.1 folds to 0.982 - 0.118 =
                // 0.864.
                float span = 0.964f;
                float t = Mathf.Repeat(y - Radius, span * 2f);
                return Radius + (t <= span ? t : span * 2f - t);
            }

            /// <summary>
            /// While waiting, goes to its serving side and serves once there. In play it moves to
            /// the predicted landing height, shifted 0.065 toward the side away from the computer,
            /// and otherwise waits at the middle.
            /// </summary>
            internal override Pad? Bot()
            {
                if (Over) return null;
                if (_botRelease)
                {
                    _botRelease = false;
                    return null;
                }
                float target;
                if (_waiting)
                {
                    target = _serveTop ? 0.2f : 0.8f;
                }
                else
                {
                    target = 0.5f;
                    if (_velocity.x < 0f)
                    {
                        float time = Mathf.Max(0f, (LeftContact - _ball.x) / _velocity.x);
                        target = Mathf.Clamp(ReflectedY(_ball.y + _velocity.y * time) + (_computer < 0.5f ? -0.065f : 0.065f), 0.13f, 0.87f);
                    }
                }
                // The dead zone is about half a frame of paddle travel, at least 0.004.
                float slack = Mathf.Max(0.004f, PlayerSpeed * _lastDt * 0.5f);
                if (Mathf.Abs(target - _player) > slack) return target < _player ? Pad.Up : Pad.Down;
                if (_waiting)
                {
                    _botRelease = true;
                    return Pad.Action;
                }
                return null;
            }

            /// <summary>
            /// Passes when the bot has won 2 points and the computer has returned at least 3 balls.
            /// </summary>
            internal override bool BotPassed(out string how)
            {
                how = "points " + _you + "-" + _them + ", returns " + _returns + ", computer returns " + _computerReturns + ", score " + Score;
                return _you >= 2 && _computerReturns >= 3;
            }

            /// <summary>
            /// Builds a hand-set mid-match rally with the ball heading for the player.
            /// </summary>
            internal override void SetUpShowcase()
            {
                _you = 4;
                _them = 3;
                _returns = 11;
                Score = 40;
                _player = 0.62f;
                _computer = _computerTarget = 0.28f;
                _ball = new Vector2(0.58f, 0.35f);
                _velocity = new Vector2(-0.75f, 0.31f);
                _speed = _velocity.magnitude;
                _waiting = false;
                _flash = 0f;
                _reaction = 0.16f;
                _botRelease = false;
            }

            /// <summary>
            /// Uses the paddle sprite, or else a bevelled bar with a light stripe and three grip
            /// lines.
            /// </summary>
            private static void DrawPaddle(Rect field, float x, float y, float half, Color colour)
            {
                if (Art.Sprite("duel/paddle", ArcadeRect(field, x, y - half, 0.025f, half * 2f), Color.white, false, true)) return;
                Bevel(ArcadeRect(field, x, y - half, 0.025f, half * 2f), colour);
                ArcadeInk(field, x + 0.008f, y - half + 0.025f, 0.009f, half * 2f - 0.05f, Lighter(colour, 0.3f));
                for (int i = -1; i <= 1; i++)
                    ArcadeInk(field, x + 0.004f, y + i * 0.035f, 0.017f, 0.004f, Darker(colour, 0.45f));
            }

            /// <summary>
            /// Draws the table, rails and centre line, a row of pips per side for points toward 7,
            /// both paddles, a faint trail behind a moving ball, the ball, and the point flash.
            /// </summary>
            internal override void Draw(Rect field)
            {
                Ui.Line(field, new Color(0.045f, 0.065f, 0.06f));
                ArcadeInk(field, 0.025f, 0.025f, 0.95f, 0.95f, new Color(0.075f, 0.105f, 0.09f));
                ArcadeInk(field, 0f, 0f, 1f, 0.012f, new Color(0.46f, 0.39f, 0.24f));
                ArcadeInk(field, 0f, 0.988f, 1f, 0.012f, new Color(0.46f, 0.39f, 0.24f));
                ArcadeInk(field, 0.025f, 0.105f, 0.95f, 0.003f, new Color(0.19f, 0.24f, 0.19f));
                ArcadeInk(field, 0.025f, 0.892f, 0.95f, 0.003f, new Color(0.19f, 0.24f, 0.19f));
                for (int i = 0; i < 11; i++)
                    if (!Art.Sprite("duel/divider", ArcadeRect(field, 0.49f, 0.13f + i * 0.068f, 0.02f, 0.033f), new Color(0.68f, 0.64f, 0.41f, 0.32f), false, false))
                        ArcadeInk(field, 0.497f, 0.13f + i * 0.068f, 0.006f, 0.033f, new Color(0.68f, 0.64f, 0.41f, 0.32f));

                // The points, one pip each.
                for (int i = 0; i < 7; i++)
                {
                    ArcadeBall(field, 0.15f + i * 0.037f, 0.055f, Radius, Radius, i < _you ? Ui.Yellow : new Color(0.16f, 0.19f, 0.17f), false);
                    ArcadeBall(field, 0.61f + i * 0.037f, 0.055f, Radius, Radius, i < _them ? Ui.Text : new Color(0.16f, 0.19f, 0.17f), false);
                }

                DrawPaddle(field, 0.07f, _player, PlayerHalf, Amber);
                DrawPaddle(field, 0.905f, _computer, ComputerHalf, Copper);
                if (!_waiting && !Over)
                {
                    // The trail sits 0.04 behind the ball along its direction.
                    var trail = _ball - _velocity.normalized * 0.04f;
                    ArcadeBall(field, trail.x - 0.011699999f, trail.y - 0.011699999f, 0.023399998f, 0.023399998f, new Color(0.95f, 0.7f, 0.3f, 0.24f), false);
                }
                if (!Art.Sprite("duel/ball", ArcadeRect(field, _ball.x - Radius, _ball.y - Radius, Radius * 2f, Radius * 2f), Color.white, false, false))
                    ArcadeBall(field, _ball.x - Radius, _ball.y - Radius, Radius * 2f, Radius * 2f, new Color(1f, 0.91f, 0.63f));
                // The flash fades with the 0.45 s timer Point sets.
                if (_flash > 0f)
                    Ui.Line(field, new Color(0.95f, 0.64f, 0.22f, _flash * 0.2f));
            }
        }

        // -- Merge Haul ---------------------------------------------------------------------
        internal sealed class MergeGame : Game
        {
            /// <summary>
            /// The board is 4 by 4.
            /// </summary>
            internal const int Size = 4;
            /// <summary>
            /// Tier 11 shows 2048 and merges no further.
            /// </summary>
            internal const int MaxTier = 11;
            /// <summary>
            /// Value of each tier at index tier - 1. A merge gains Values[tier], the value of the
            /// new tile.
            /// </summary>
            private static readonly int[] Values = { 2, 4, 8, 16, 32, 64, 128, 256, 512, 1024, 2048 };
            private static readonly string[] ValueLabels = { "2", "4", "8", "16", "32", "64", "128", "256", "512", "1024", "2048" };
            internal static readonly Color[] Colours =
            {
                new Color(0.58f, 0.4f, 0.24f), new Color(0.7f, 0.54f, 0.24f), new Color(0.34f, 0.6f, 0.68f),
                new Color(0.84f, 0.56f, 0.18f), new Color(0.3f, 0.66f, 0.52f), new Color(0.8f, 0.36f, 0.26f),
                new Color(0.92f, 0.5f, 0.16f), new Color(0.64f, 0.38f, 0.8f), new Color(0.36f, 0.76f, 0.44f),
                new Color(0.96f, 0.78f, 0.18f), new Color(1f, 0.36f, 0.22f)
            };

            /// <summary>
            /// Tiers by [x, y]; 0 is empty.
            /// </summary>
            internal readonly int[,] Grid = new int[Size, Size];
            /// <summary>
            /// Scratch board for the bot's trial slides.
            /// </summary>
            private readonly int[,] _sim = new int[Size, Size];
            /// <summary>
            /// Scratch line used while packing one row or column.
            /// </summary>
            private readonly int[] _line = new int[Size];
            private readonly System.Random _rng = new System.Random();
            /// <summary>
            /// Cell of the newest tile, or (-1, -1).
            /// </summary>
            private Vector2Int _lastSpawn = new Vector2Int(-1, -1);
            /// <summary>
            /// Seconds left in the newest tile's pop-in.
            /// </summary>
            private float _spawnPop;
            private bool _botRelease;

            internal override string Name => L.T("Merge Haul");
            internal override string Help => L.T("Arrows slide every tile; matching valuables merge into a richer haul. Space starts, Enter pauses.");
            internal override float Aspect => 1f;
            internal override string Status => L.F("Top {0}", TopValue());
            internal override float BotSeconds => 30f;

            /// <summary>
            /// An empty board with two starting tiles.
            /// </summary>
            internal override void Reset()
            {
                Array.Clear(Grid, 0, Grid.Length);
                Score = 0;
                _lastSpawn = new Vector2Int(-1, -1);
                _spawnPop = 0f;
                _botRelease = false;
                SpawnTile();
                SpawnTile();
            }

            internal override void Action() { }

            /// <summary>
            /// Value of the highest tier. An empty board reports 2, since top starts at tier 1.
            /// </summary>
            private int TopValue()
            {
                int top = 1;
                for (int x = 0; x < Size; x++)
                    for (int y = 0; y < Size; y++)
                        if (Grid[x, y] > top) top = Grid[x, y];
                return Values[Mathf.Clamp(top - 1, 0, Values.Length - 1)];
            }

            /// <summary>
            /// Counts empty cells, picks one by index and scans again to reach it. The new tile is
            /// tier 2 (value 4) one time in ten, otherwise tier 1. A full board gets nothing.
            /// </summary>
            internal void SpawnTile()
            {
                int empty = 0;
                for (int x = 0; x < Size; x++)
                    for (int y = 0; y < Size; y++)
                        if (Grid[x, y] == 0) empty++;
                if (empty == 0) return;
                int pick = _rng.Next(empty);
                for (int x = 0; x < Size; x++)
                    for (int y = 0; y < Size; y++)
                    {
                        // pick counts down only on empty cells, so the pick-th empty cell is the
                        // one filled.
                        if (Grid[x, y] != 0 || pick-- != 0) continue;
                        Grid[x, y] = _rng.Next(10) == 0 ? 2 : 1;
                        _lastSpawn = new Vector2Int(x, y);
                        _spawnPop = 0.16f;
                        return;
                    }
            }

            /// <summary>
            /// For each of the four lines along the slide, reads tiles from the edge they move
            /// toward and packs them into _line, merging equal neighbours. It then writes the line
            /// back and reports whether any cell changed. Example sliding left: 2, 2, 2, empty
            /// becomes 4, 2, empty, empty, gaining 4.
            /// </summary>
            private bool SlideBoard(int[,] board, int dx, int dy, out int gained)
            {
                gained = 0;
                bool moved = false;
                for (int line = 0; line < Size; line++)
                {
                    for (int i = 0; i < Size; i++) _line[i] = 0;
                    int count = 0;
                    int merged = -1;
                    for (int i = 0; i < Size; i++)
                    {
                        // i = 0 maps to the edge the tiles move toward; for a positive direction
                        // that is cell 3.
                        int x = dx != 0 ? (dx > 0 ? 3 - i : i) : line;
                        int y = dy != 0 ? (dy > 0 ? 3 - i : i) : line;
                        int tier = board[x, y];
                        if (tier == 0) continue;
                        // A tile merges once per slide.
                        if (count > 0 && merged != count - 1 && _line[count - 1] == tier && tier < MaxTier)
                        {
                            // merged marks the slot made in this slide, so 2, 2, 4 becomes 4, 4
                            // and not 8.
                            _line[count - 1] = tier + 1;
                            merged = count - 1;
                            // Example: merging two tier-1 tiles (2 each) gains Values[1] = 4.
                            gained += Values[tier];
                        }
                        else
                        {
                            _line[count++] = tier;
                        }
                    }
                    for (int i = 0; i < Size; i++)
                    {
                        int x = dx != 0 ? (dx > 0 ? 3 - i : i) : line;
                        int y = dy != 0 ? (dy > 0 ? 3 - i : i) : line;
                        if (board[x, y] == _line[i]) continue;
                        board[x, y] = _line[i];
                        moved = true;
                    }
                }
                return moved;
            }

            /// <summary>
            /// Only a slide that changes the board scores, spawns a tile and checks for game over.
            /// A slide that moves nothing returns false.
            /// </summary>
            internal bool Slide(int dx, int dy)
            {
                if (!SlideBoard(Grid, dx, dy, out int gained)) return false;
                Score += gained;
                SpawnTile();
                if (!HasMoves()) End();
                return true;
            }

            /// <summary>
            /// A move exists when any cell is empty or any right or lower neighbour holds the same
            /// mergeable tier. Checking those two neighbours covers every adjacent pair.
            /// </summary>
            internal bool HasMoves()
            {
                for (int x = 0; x < Size; x++)
                    for (int y = 0; y < Size; y++)
                    {
                        int tier = Grid[x, y];
                        if (tier == 0) return true;
                        if (x + 1 < Size && Grid[x + 1, y] == tier && tier < MaxTier) return true;
                        if (y + 1 < Size && Grid[x, y + 1] == tier && tier < MaxTier) return true;
                    }
                return false;
            }

            /// <summary>
            /// One slide per frame, the first pressed of Up, Down, Left, Right.
            /// </summary>
            internal override void Update(float dt)
            {
                if (_spawnPop > 0f) _spawnPop = Mathf.Max(0f, _spawnPop - dt);
                if (Down(Pad.Up)) Slide(0, -1);
                else if (Down(Pad.Down)) Slide(0, 1);
                else if (Down(Pad.Left)) Slide(-1, 0);
                else if (Down(Pad.Right)) Slide(1, 0);
            }

            internal override Pad? Bot()
            {
                if (_botRelease)
                {
                    _botRelease = false;
                    return null;
                }
                // Set before the search, so the next call returns null whatever is chosen now.
                _botRelease = true;
                // Try each slide on a copy and keep the one that leaves the best board: merges,
                // room, and big tiles pushed toward one corner.
                Pad best = Pad.Down;
                int bestScore = int.MinValue;
                bool found = false;
                for (int dir = 0; dir < 4; dir++)
                {
                    // dir 0 to 3 stand for Down, Left, Right, Up.
                    int dx = dir == 1 ? -1 : dir == 2 ? 1 : 0;
                    int dy = dir == 0 ? 1 : dir == 3 ? -1 : 0;
                    Pad pad = dir == 0 ? Pad.Down : dir == 1 ? Pad.Left : dir == 2 ? Pad.Right : Pad.Up;
                    Array.Copy(Grid, _sim, Grid.Length);
                    if (!SlideBoard(_sim, dx, dy, out int gained)) continue;
                    // Merges count four times their gain and each empty cell 30. Each tile adds
                    // 2^tier times a weight, y x 3 + (3 - x) x 2, that peaks at the bottom left.
                    int score = gained * 4;
                    for (int x = 0; x < Size; x++)
                        for (int y = 0; y < Size; y++)
                        {
                            int tier = _sim[x, y];
                            if (tier == 0) score += 30;
                            else score += (1 << tier) * (y * 3 + (3 - x) * 2);
                        }
                    // On a tie the earlier direction in the order Down, Left, Right, Up is kept.
                    if (!found || score > bestScore)
                    {
                        found = true;
                        bestScore = score;
                        best = pad;
                    }
                }
                // No slide changes the board, so there is no press.
                if (!found) return null;
                return best;
            }

            internal override bool BotPassed(out string how)
            {
                how = "score " + Score + ", top " + TopValue();
                // Passes at a score of 60.
                return Score >= 60;
            }

            /// <summary>
            /// Fills a hand-set board with larger tiers toward the bottom left.
            /// </summary>
            internal override void SetUpShowcase()
            {
                Array.Clear(Grid, 0, Grid.Length);
                Grid[0, 0] = 1;
                Grid[1, 0] = 2;
                Grid[3, 0] = 1;
                Grid[0, 1] = 3;
                Grid[1, 1] = 4;
                Grid[2, 1] = 2;
                Grid[0, 2] = 5;
                Grid[1, 2] = 3;
                Grid[2, 2] = 4;
                Grid[3, 2] = 1;
                Grid[0, 3] = 7;
                Grid[1, 3] = 6;
                Grid[2, 3] = 5;
                Grid[3, 3] = 2;
                Score = 684;
                _lastSpawn = new Vector2Int(3, 0);
                _spawnPop = 0f;
            }

            /// <summary>
            /// Draws the empty slots, then each tile as a sprite or as a bevelled tile with a drawn
            /// valuable, then its value label.
            /// </summary>
            internal override void Draw(Rect field)
            {
                Ui.Line(field, new Color(0.055f, 0.045f, 0.035f));
                GridLines(field, Size, Size, 0.035f);
                for (int x = 0; x < Size; x++)
                    for (int y = 0; y < Size; y++)
                    {
                        Ui.Panel(CellRect(field, Size, Size, x, y, 0.05f), new Color(0.09f, 0.075f, 0.06f), new Color(1f, 1f, 1f, 0.06f), 5, 1);
                        int tier = Grid[x, y];
                        if (tier <= 0) continue;
                        int idx = Mathf.Clamp(tier - 1, 0, 10);
                        var colour = Colours[idx];
                        // A new tile pops in from small.
                        float inset = _lastSpawn.x == x && _lastSpawn.y == y && _spawnPop > 0f ? 0.05f + _spawnPop * 0.35f : 0.05f;
                        // The inset starts at 0.05 + 0.16 x 0.35 = 0.106 and shrinks to 0.05 as
                        // _spawnPop runs out.
                        var tile = CellRect(field, Size, Size, x, y, inset);
                        bool sprite = Art.Sprite(Art.MergeSprites[idx], tile, Color.white, false, true);
                        if (!sprite)
                        {
                            Bevel(tile, Darker(colour, 0.3f));
                            DrawValuable(new Rect(tile.x + tile.width * 0.18f, tile.y + tile.height * 0.05f, tile.width * 0.64f, tile.height * 0.48f), idx, colour);
                        }
                        // Label size starts at 32 percent of the tile width in unscaled units,
                        // kept between 11 and 18. It then shrinks one step at a time until the
                        // label fits or reaches 11.
                        float size = Mathf.Clamp(tile.width / S * 0.32f, 11f, 18f);
                        var labelRect = sprite ? tile : new Rect(tile.x + 3f * S, tile.y + tile.height * 0.54f, tile.width - 6f * S, tile.height * 0.46f - 3f * S);
                        while (size > 11f && Ui.Width(ValueLabels[idx], size, true) > labelRect.width) size--;
                        Ui.Label(labelRect, ValueLabels[idx], size, sprite ? new Color(0.23f, 0.19f, 0.12f) : Ui.Text, TextAnchor.MiddleCenter, true, true);
                    }
            }

            /// <summary>
            /// Tries the tier's sprite in the smaller rect first. Failing that, it draws shapes
            /// from panels and lines in lighter and darker shades of the tile colour, one case per
            /// index 0 to 9 and a default for any higher index.
            /// </summary>
            private static void DrawValuable(Rect r, int idx, Color c)
            {
                if (Art.Sprite(Art.MergeSprites[Mathf.Clamp(idx, 0, Art.MergeSprites.Length - 1)], r, Color.white, false, false)) return;
                var light = Lighter(c, 0.38f);
                var dark = Darker(c, 0.45f);
                float d = Mathf.Min(r.width, r.height);
                float cx = r.center.x;
                float cy = r.center.y;
                switch (idx)
                {
                    case 0:
                        Ball(new Rect(cx - d * 0.42f, cy - d * 0.42f, d * 0.84f, d * 0.84f), light);
                        Ui.Line(new Rect(cx - d * 0.06f, cy - d * 0.22f, Mathf.Max(1f, d * 0.12f), d * 0.44f), dark);
                        return;
                    case 1:
                        Ui.Panel(new Rect(cx - d * 0.46f, cy - d * 0.26f, d * 0.52f, d * 0.52f), light, dark, 99, 1);
                        Ui.Panel(new Rect(cx - d * 0.28f, cy - d * 0.1f, d * 0.18f, d * 0.2f), dark, default, 99, 1.5f);
                        Ui.Line(new Rect(cx, cy - d * 0.07f, d * 0.46f, Mathf.Max(1f, d * 0.14f)), light);
                        Ui.Line(new Rect(cx + d * 0.18f, cy + d * 0.07f, Mathf.Max(1f, d * 0.1f), d * 0.18f), light);
                        Ui.Line(new Rect(cx + d * 0.34f, cy + d * 0.07f, Mathf.Max(1f, d * 0.1f), d * 0.22f), light);
                        return;
                    case 2:
                        Ui.Panel(new Rect(cx - d * 0.36f, cy - d * 0.22f, d * 0.72f, d * 0.66f), light, dark, 99, 1);
                        Ui.Panel(new Rect(cx - d * 0.2f, cy - d * 0.06f, d * 0.4f, d * 0.36f), dark, default, 99, 1.5f);
                        Ui.Panel(new Rect(cx - d * 0.18f, cy - d * 0.44f, d * 0.36f, d * 0.3f), new Color(0.55f, 0.95f, 1f), dark, 4, 1);
                        return;
                    case 3:
                        Ui.Panel(new Rect(cx - d * 0.34f, cy - d * 0.42f, d * 0.68f, d * 0.48f), light, dark, 5, 1);
                        Ui.Line(new Rect(cx - d * 0.08f, cy + d * 0.04f, Mathf.Max(1f, d * 0.16f), d * 0.24f), light);
                        Ui.Line(new Rect(cx - d * 0.28f, cy + d * 0.26f, d * 0.56f, Mathf.Max(1f, d * 0.14f)), light);
                        return;
                    case 4:
                        Ui.Line(new Rect(cx - d * 0.12f, cy - d * 0.5f, d * 0.24f, Mathf.Max(1f, d * 0.1f)), light);
                        Ui.Panel(new Rect(cx - d * 0.42f, cy - d * 0.4f, d * 0.84f, d * 0.84f), light, dark, 99, 1);
                        Ui.Panel(new Rect(cx - d * 0.3f, cy - d * 0.28f, d * 0.6f, d * 0.6f), new Color(0.95f, 0.92f, 0.82f), default, 99, 1.5f);
                        Ui.Line(new Rect(cx - d * 0.04f, cy - d * 0.2f, Mathf.Max(1f, d * 0.08f), d * 0.24f), dark);
                        Ui.Line(new Rect(cx - d * 0.04f, cy - d * 0.02f, d * 0.2f, Mathf.Max(1f, d * 0.08f)), dark);
                        return;
                    case 5:
                        Ui.Line(new Rect(cx - d * 0.22f, cy - d * 0.44f, d * 0.44f, Mathf.Max(1f, d * 0.12f)), light);
                        Ui.Line(new Rect(cx - d * 0.14f, cy - d * 0.32f, d * 0.28f, d * 0.16f), Darker(light, 0.15f));
                        Ui.Panel(new Rect(cx - d * 0.38f, cy - d * 0.18f, d * 0.76f, d * 0.6f), light, dark, 8, 1);
                        Ui.Line(new Rect(cx - d * 0.34f, cy + d * 0.08f, d * 0.68f, Mathf.Max(1f, d * 0.1f)), Ui.Yellow);
                        return;
                    case 6:
                        Ui.Line(new Rect(cx - d * 0.26f, cy - d * 0.42f, d * 0.52f, Mathf.Max(1f, d * 0.12f)), dark);
                        Ui.Panel(new Rect(cx - d * 0.28f, cy - d * 0.3f, d * 0.56f, d * 0.62f), new Color(1f, 0.88f, 0.35f), dark, 5, 1);
                        Ui.Line(new Rect(cx - d * 0.04f, cy - d * 0.3f, Mathf.Max(1f, d * 0.08f), d * 0.62f), dark);
                        Ui.Line(new Rect(cx - d * 0.32f, cy + d * 0.3f, d * 0.64f, Mathf.Max(1f, d * 0.14f)), dark);
                        return;
                    case 7:
                        Ui.Panel(new Rect(cx - d * 0.42f, cy - d * 0.36f, d * 0.84f, d * 0.72f), light, dark, 6, 1);
                        Ui.Panel(new Rect(cx - d * 0.24f, cy - d * 0.2f, d * 0.48f, d * 0.4f), Lighter(light, 0.45f), default, 4, 1.5f);
                        Ui.Line(new Rect(cx - d * 0.18f, cy - d * 0.14f, d * 0.16f, Mathf.Max(1f, d * 0.12f)), Color.white);
                        return;
                    case 8:
                        Ui.Panel(new Rect(cx - d * 0.28f, cy - d * 0.44f, d * 0.56f, d * 0.54f), light, dark, 7, 1);
                        Ui.Line(new Rect(cx - d * 0.18f, cy - d * 0.24f, d * 0.12f, d * 0.1f), Ui.Yellow);
                        Ui.Line(new Rect(cx + d * 0.06f, cy - d * 0.24f, d * 0.12f, d * 0.1f), Ui.Yellow);
                        Ui.Panel(new Rect(cx - d * 0.38f, cy + d * 0.1f, d * 0.76f, d * 0.32f), Darker(light, 0.15f), dark, 4, 1);
                        return;
                    case 9:
                        Ui.Line(new Rect(cx - d * 0.44f, cy + d * 0.14f, d * 0.88f, d * 0.24f), light);
                        Ui.Line(new Rect(cx - d * 0.42f, cy - d * 0.26f, d * 0.22f, d * 0.42f), light);
                        Ui.Line(new Rect(cx - d * 0.12f, cy - d * 0.38f, d * 0.24f, d * 0.54f), light);
                        Ui.Line(new Rect(cx + d * 0.2f, cy - d * 0.26f, d * 0.22f, d * 0.42f), light);
                        Ui.Line(new Rect(cx - d * 0.08f, cy + d * 0.2f, d * 0.16f, d * 0.12f), Ui.Red);
                        return;
                    default:
                        Ui.Panel(new Rect(cx - d * 0.46f, cy - d * 0.46f, d * 0.92f, d * 0.92f), Ui.Alpha(Ui.Yellow, 0.28f), Ui.Yellow, 99, 1.5f);
                        Ball(new Rect(cx - d * 0.3f, cy - d * 0.3f, d * 0.6f, d * 0.6f), light);
                        Ui.Line(new Rect(cx - d * 0.38f, cy - d * 0.05f, d * 0.76f, Mathf.Max(1f, d * 0.1f)), Ui.Yellow);
                        return;
                }
            }
        }

        // -- Echo ---------------------------------------------------------------------------
        internal sealed class EchoGame : Game
        {
            /// <summary>
            /// Colours of pads 0 to 3: up, right, down, left.
            /// </summary>
            private static readonly Color[] PadColours =
            {
                new Color(1f, 0.78f, 0.16f), new Color(0.96f, 0.36f, 0.24f), new Color(0.38f, 0.86f, 0.42f), new Color(0.34f, 0.74f, 0.98f)
            };

            /// <summary>
            /// Pad numbers to repeat; each round won adds one.
            /// </summary>
            internal readonly List<int> Sequence = new List<int>(64);
            /// <summary>
            /// True while the game plays the sequence back; no press is read then.
            /// </summary>
            internal bool Showing;
            private readonly System.Random _rng = new System.Random();
            /// <summary>
            /// Next sequence index to show or to be pressed; -1 just after a round is won.
            /// </summary>
            private int _step;
            /// <summary>
            /// Pad drawn lit, or -1 for none.
            /// </summary>
            private int _litPad = -1;
            /// <summary>
            /// Time the lit pad stays lit.
            /// </summary>
            private float _litLeft;
            /// <summary>
            /// Time left in the current gap.
            /// </summary>
            private float _pauseLeft;
            /// <summary>
            /// Makes Bot return null once after a press.
            /// </summary>
            private bool _botRelease;

            internal override string Name => L.T("Echo");
            internal override string Help => L.T("Watch the four pads flash, then repeat the sequence with the arrows. Space starts, Enter pauses.");
            internal override float Aspect => 1f;
            internal override string Status => L.F("Round {0}", Mathf.Max(1, Sequence.Count));
            internal override float BotSeconds => 30f;
            /// <summary>
            /// Flashes shorten 0.01 s per item from 0.34 s, floor 0.18 s at 16 items. Gaps shorten
            /// 0.004 s from 0.13 s, floor 0.07 s at 15 items.
            /// </summary>
            private float FlashSeconds => Mathf.Max(0.18f, 0.34f - Sequence.Count * 0.01f);
            private float GapSeconds => Mathf.Max(0.07f, 0.13f - Sequence.Count * 0.004f);

            /// <summary>
            /// Starts with one random pad and a 0.32 s wait before it shows.
            /// </summary>
            internal override void Reset()
            {
                Sequence.Clear();
                Score = 0;
                Sequence.Add(_rng.Next(4));
                Showing = true;
                _step = 0;
                _litPad = -1;
                _litLeft = 0f;
                _pauseLeft = 0.32f;
                _botRelease = false;
            }

            internal override void Action() { }

            /// <summary>
            /// While showing, spends dt on alternating flash and gap timers, possibly several in
            /// one frame. In the input phase it fades any lit pad and checks one arrow.
            /// </summary>
            internal override void Update(float dt)
            {
                if (Showing)
                {
                    // Play the sequence back: a flash, a gap, the next flash.
                    while (Showing && dt > 0f)
                    {
                        if (_litLeft > 0f)
                        {
                            float used = Mathf.Min(dt, _litLeft);
                            _litLeft -= used;
                            dt -= used;
                            // The time ran out inside the flash, so it stays lit into the next
                            // frame.
                            if (_litLeft > 0f) break;
                            _litPad = -1;
                            // A flash ending at step -1 was the player's last press, not part of
                            // the sequence. Showing then starts at item 0 after the pause already
                            // set.
                            if (_step < 0)
                            {
                                _step = 0;
                            }
                            else if (++_step >= Sequence.Count)
                            {
                                // After the last item, input begins at item 0.
                                Showing = false;
                                _step = 0;
                                _botRelease = false;
                            }
                            else
                            {
                                _pauseLeft = GapSeconds;
                            }
                        }
                        else
                        {
                            float used = Mathf.Min(dt, _pauseLeft);
                            _pauseLeft -= used;
                            dt -= used;
                            if (_pauseLeft > 0f) break;
                            // A gap ended, so the next item lights.
                            _litPad = Sequence[_step];
                            _litLeft = FlashSeconds;
                        }
                    }
                    return;
                }

                if (_litLeft > 0f)
                {
                    _litLeft -= dt;
                    if (_litLeft <= 0f) _litPad = -1;
                }

                int pressed = -1;
                if (Down(Pad.Up)) pressed = 0;
                else if (Down(Pad.Right)) pressed = 1;
                else if (Down(Pad.Down)) pressed = 2;
                else if (Down(Pad.Left)) pressed = 3;
                if (pressed < 0) return;

                // Every press lights its pad for 0.16 s, right or wrong.
                _litPad = pressed;
                _litLeft = 0.16f;
                // A wrong pad ends the round at once.
                if (pressed != Sequence[_step])
                {
                    End();
                    return;
                }
                _step++;
                if (_step >= Sequence.Count)
                {
                    // Score is ten per completed sequence length: repeating 3 items gives 30. A
                    // new item is then added, and replay starts after 0.35 s.
                    Score = Sequence.Count * 10;
                    Sequence.Add(_rng.Next(4));
                    Showing = true;
                    // -1 lets the press flash finish before the first item of the replay.
                    _step = -1;
                    _pauseLeft = 0.35f;
                }
            }

            /// <summary>
            /// Presses the expected pad only in the input phase with no pad lit, and returns a null
            /// between presses.
            /// </summary>
            internal override Pad? Bot()
            {
                if (Showing || _litLeft > 0f || _step < 0 || _step >= Sequence.Count)
                {
                    _botRelease = false;
                    return null;
                }
                if (_botRelease)
                {
                    _botRelease = false;
                    return null;
                }
                _botRelease = true;
                switch (Sequence[_step])
                {
                    case 0: return Pad.Up;
                    case 1: return Pad.Right;
                    case 2: return Pad.Down;
                    default: return Pad.Left;
                }
            }

            /// <summary>
            /// Passes at 30, three items repeated.
            /// </summary>
            internal override bool BotPassed(out string how)
            {
                how = "score " + Score + ", round " + Sequence.Count;
                return Score >= 30;
            }

            /// <summary>
            /// A five-item sequence mid-show, with item 2, the right pad, lit.
            /// </summary>
            internal override void SetUpShowcase()
            {
                Sequence.Clear();
                Sequence.Add(0);
                Sequence.Add(2);
                Sequence.Add(1);
                Sequence.Add(3);
                Sequence.Add(1);
                Score = 40;
                Showing = true;
                _step = 2;
                _litPad = 1;
                _litLeft = 0.25f;
                _pauseLeft = 0f;
            }

            /// <summary>
            /// Draws a dark disc with a faint cross, the four pads around the centre, and a hub
            /// lamp: red when over, yellow while showing, green while waiting for input.
            /// </summary>
            internal override void Draw(Rect field)
            {
                Ui.Line(field, new Color(0.045f, 0.04f, 0.04f));
                float size = Mathf.Min(field.width, field.height);
                Vector2 centre = field.center;
                float disc = size * 0.88f;
                CallPhone.Disc(new Rect(centre.x - disc / 2f, centre.y - disc / 2f, disc, disc), new Color(0.095f, 0.1f, 0.12f));
                float bar = Mathf.Max(2f, size * 0.03f);
                Ui.Line(new Rect(centre.x - bar / 2f, centre.y - size * 0.36f, bar, size * 0.72f), new Color(1f, 1f, 1f, 0.08f));
                Ui.Line(new Rect(centre.x - size * 0.36f, centre.y - bar / 2f, size * 0.72f, bar), new Color(1f, 1f, 1f, 0.08f));

                float reach = size * 0.23f;
                float padSize = size * 0.25f;
                for (int pad = 0; pad < 4; pad++)
                {
                    // Up, right, down, left.
                    float dx = pad == 1 ? 1f : pad == 3 ? -1f : 0f;
                    float dy = pad == 2 ? 1f : pad == 0 ? -1f : 0f;
                    var at = new Vector2(centre.x + dx * reach, centre.y + dy * reach);
                    var r = new Rect(at.x - padSize / 2f, at.y - padSize / 2f, padSize, padSize);
                    var colour = PadColours[pad];
                    bool lit = _litPad == pad && _litLeft > 0f;
                    // A sprite pad is tinted grey when dark, and gets a white frame over it when
                    // lit.
                    if (Art.Sprite(Art.EchoSprites[pad], r, lit ? Color.white : new Color(0.65f, 0.65f, 0.65f), false, true))
                    {
                        if (lit) Ui.Panel(r, new Color(1f, 1f, 1f, 0.15f), Color.white, 6, 2);
                        continue;
                    }
                    if (lit)
                    {
                        float glow = padSize * 0.14f;
                        Ui.Panel(new Rect(r.x - glow, r.y - glow, r.width + glow * 2f, r.height + glow * 2f), Ui.Alpha(colour, 0.32f), default, 14, 1.5f);
                        Bevel(r, Lighter(colour, 0.28f));
                        Ui.Panel(new Rect(r.x + r.width * 0.2f, r.y + r.height * 0.2f, r.width * 0.6f, r.height * 0.6f), new Color(1f, 1f, 1f, 0.38f), default, 6, 1.5f);
                    }
                    else
                    {
                        Bevel(r, Darker(colour, 0.52f));
                    }
                    DrawChevron(r, pad, lit ? Color.white : Lighter(colour, 0.25f));
                }

                // The hub shows whose turn it is.
                float hub = size * 0.2f;
                Ui.Panel(new Rect(centre.x - hub / 2f, centre.y - hub / 2f, hub, hub), new Color(0.11f, 0.1f, 0.09f), new Color(1f, 1f, 1f, 0.2f), 99, 1.5f);
                var state = Over ? Ui.Red : Showing ? Ui.Yellow : Ui.Green;
                float light = hub * 0.48f;
                var lamp = new Rect(centre.x - light / 2f, centre.y - light / 2f, light, light);
                if (!Art.Sprite("echo/hub", lamp, state, false, false)) Ball(lamp, state);
            }

            /// <summary>
            /// Tries a pad sprite at about half the pad's size first. Otherwise it draws two bars,
            /// a long one and a shorter one further out, toward the pad's direction.
            /// </summary>
            private static void DrawChevron(Rect pad, int dir, Color c)
            {
                if (Art.Sprite(Art.EchoSprites[Mathf.Clamp(dir, 0, 3)], new Rect(pad.center.x - pad.width * 0.23f, pad.center.y - pad.height * 0.23f, pad.width * 0.46f, pad.height * 0.46f), c, false, false))
                    return;
                float w = pad.width;
                float cx = pad.center.x;
                float cy = pad.center.y;
                float t = Mathf.Max(2f, w * 0.1f);
                float len = w * 0.3f;
                switch (dir)
                {
                    case 0:
                        Ui.Line(new Rect(cx - len / 2f, cy - t * 1.1f, len, t), c);
                        Ui.Line(new Rect(cx - len * 0.28f, cy - t * 2.1f, len * 0.56f, t), c);
                        return;
                    case 2:
                        Ui.Line(new Rect(cx - len / 2f, cy + t * 0.1f, len, t), c);
                        Ui.Line(new Rect(cx - len * 0.28f, cy + t * 1.1f, len * 0.56f, t), c);
                        return;
                    case 3:
                        Ui.Line(new Rect(cx - t * 1.1f, cy - len / 2f, t, len), c);
                        Ui.Line(new Rect(cx - t * 2.1f, cy - len * 0.28f, t, len * 0.56f), c);
                        return;
                    default:
                        Ui.Line(new Rect(cx + t * 0.1f, cy - len / 2f, t, len), c);
                        Ui.Line(new Rect(cx + t * 1.1f, cy - len * 0.28f, t, len * 0.56f), c);
                        return;
                }
            }
        }

        // -- Flutter ------------------------------------------------------------------------
        internal sealed class FlutterGame : Game
        {
            private const float FieldW = 1f;
            private const float FieldH = 1.25f;
            /// <summary>
            /// The drone dies when it touches this height.
            /// </summary>
            private const float CeilingY = 0.05f;
            /// <summary>
            /// The drone dies when it touches this height from above.
            /// </summary>
            private const float FloorY = 1.17f;
            /// <summary>
            /// Fixed x of the drone's centre.
            /// </summary>
            private const float DroneX = 0.26f;
            private const float DroneR = 0.04f;
            private const float GirderW = 0.13f;
            /// <summary>
            /// The lips stick out LipW beyond each side of the girder at the gap's edges.
            /// </summary>
            private const float LipW = 0.012f;
            private const float LipH = 0.035f;
            /// <summary>
            /// Height of each gap.
            /// </summary>
            private const float GapH = 0.32f;
            private const float GirderSpacing = 0.52f;
            /// <summary>
            /// Girders move left 0.38 units a second.
            /// </summary>
            private const float ScrollSpeed = 0.38f;
            private const float Gravity = 2f;
            /// <summary>
            /// A flap sets the vertical speed to -0.66, upward, instead of adding to it.
            /// </summary>
            private const float FlapImpulse = -0.66f;

            // Centre height of the gap, in world units.
            internal readonly List<Girder> Girders = new List<Girder>(3);
            /// <summary>
            /// Drone centre height and vertical speed; positive speed falls.
            /// </summary>
            internal float DroneY, Velocity;
            private readonly System.Random _rng = new System.Random();
            private float _flapTimer;                            // only feeds the drawing (and the showcase)
            /// <summary>
            /// Total scroll distance; only the background drawing uses it.
            /// </summary>
            private float _scroll;
            private bool _botRelease;

            internal override string Name
            {
                get
                {
                    return L.T("Flutter");
                }
            }
            internal override string Help
            {
                get
                {
                    return L.T("Space or Up flaps the drone through the gaps in the girders. Touching a girder, the ceiling or the floor ends it; Enter pauses.");
                }
            }
            internal override float Aspect
            {
                get
                {
                    return FieldW / FieldH;
                }
            }
            internal override string Status
            {
                get
                {
                    return L.F("Gaps {0}", Score);
                }
            }

            internal override float BotSeconds
            {
                get
                {
                    return 30f;
                }
            }

            /// <summary>
            /// Three girders 0.52 apart from x 0.74, each gap chained to the one before.
            /// </summary>
            internal override void Reset()
            {
                Score = 0; DroneY = 0.58f; Velocity = 0f; _flapTimer = 0f; _scroll = 0f; _botRelease = false;
                Girders.Clear();
                for (int i = 0; i < 3; i++) AddGirder(0.74f + i * GirderSpacing);
            }

            // The gap stays within a band the drone can comfortably reach from the previous one.
            private void AddGirder(float x, Girder reuse = null)
            {
                // The first girder chains to 0.58, the drone's start height.
                float base_ = Girders.Count > 0 ? Girders[Girders.Count - 1].GapY : 0.58f;
                float lo = Mathf.Max(0.28f, base_ - 0.30f);
                float hi = Mathf.Min(0.90f, base_ + 0.30f);
                // The gap centre is uniform within the previous one plus or minus 0.30, clamped to
                // 0.28 to 0.90. Example: a previous 0.75 gives 0.45 to 0.90.
                float gap = Mathf.Lerp(lo, hi, (float)_rng.NextDouble());
                // A recycled girder object is reused instead of making a new one.
                var g = reuse ?? new Girder();
                g.X = x; g.GapY = gap; g.Passed = false;
                Girders.Add(g);
            }

            internal void Flap()
            {
                Velocity = FlapImpulse;
                _flapTimer = 0.16f;
            }
            internal override void Action()
            {
                Flap();
            }

            /// <summary>
            /// Up or Action flaps, then the world advances.
            /// </summary>
            internal override void Update(float dt)
            {
                if (Down(Pad.Up) || Down(Pad.Action)) Flap();
                Advance(dt);
            }

            /// <summary>
            /// Applies gravity and moves the drone, ending the round at ceiling or floor. It then
            /// scrolls each girder and sweeps the drone's motion against it, scores girders passed,
            /// and recycles the one that left.
            /// </summary>
            internal void Advance(float dt)
            {
                if (_flapTimer > 0f) _flapTimer = Mathf.Max(0f, _flapTimer - dt);

                _scroll += ScrollSpeed * dt;

                float prevY = DroneY;
                // Falling speed is capped at 1.1 units a second.
                Velocity = Mathf.Min(1.1f, Velocity + Gravity * dt);
                DroneY += Velocity * dt;
                if (DroneY - DroneR <= CeilingY || DroneY + DroneR >= FloorY)
                {
                    End();
                    return;
                }

                for (int i = 0; i < Girders.Count; i++)
                {
                    var g = Girders[i];
                    float prev = g.X;
                    g.X -= ScrollSpeed * dt;
                    const float skin = 0.0328f;
                    float top = g.GapY - GapH / 2f;
                    float bottom = g.GapY + GapH / 2f;
                    // Sweeps run in girder-relative x, with the girder's left edge at 0. The drone
                    // moves from DroneX - old X to DroneX - new X while its y goes from prevY to
                    // DroneY.
                    float start = DroneX - prev, end = DroneX - g.X;
                    // Four boxes, widened by skin on every side: the upper column from the ceiling
                    // to the gap top, the lower column from the gap bottom to the floor, and the
                    // two lips at the gap edges.
                    if (ClassicSweep(start, prevY, end, DroneY, -skin, CeilingY - skin, GirderW + skin, top + skin) ||
                        ClassicSweep(start, prevY, end, DroneY, -skin, bottom - skin, GirderW + skin, FloorY + skin) ||
                        ClassicSweep(start, prevY, end, DroneY, -LipW - skin, top - LipH - skin, GirderW + LipW + skin, top + skin) ||
                        ClassicSweep(start, prevY, end, DroneY, -LipW - skin, bottom - skin, GirderW + LipW + skin, bottom + LipH + skin))
                    {
                        End();
                        return;
                    }

                    // A girder counts once its right edge, lips included, is left of 0.22, the
                    // drone's drawn left edge.
                    if (!g.Passed && g.X + GirderW + LipW < 0.22f)
                    {
                        g.Passed = true;
                        Score++;
                    }
                }

                // A girder that falls off the left reappears on the right with a fresh gap.
                if (Girders.Count > 0 && Girders[0].X + GirderW + LipW < -0.05f)
                {
                    // The recycled girder goes GirderSpacing past the rightmost one, keeping the
                    // spacing even.
                    float rightmost = Girders[Girders.Count - 1].X;
                    var reused = Girders[0]; Girders.RemoveAt(0);
                    AddGirder(rightmost + GirderSpacing, reused);
                }
            }

            internal override Pad? Bot()
            {
                // Flap when falling below the aim inside the next gap.
                if (_botRelease) { _botRelease = false; return null; }
                Girder target = null;
                foreach (var g in Girders)
                    if (g.X + GirderW + LipW >= 0.22f) { target = g; break; }
                // Aims 0.065 below the centre of the first gap not yet cleared. The flap condition
                // also needs the drone's top edge below y = GirderW.
                float aim = target != null ? target.GapY + 0.065f : 0.58f;
                float fallen = DroneY + Velocity * 0.07f;        // where a glance ahead finds the drone
                if (DroneY + DroneR > FloorY - 0.08f ||
                    (Velocity > -0.14f && fallen > aim && DroneY - DroneR > GirderW))
                {
                    _botRelease = true;
                    return Pad.Up;
                }
                return null;
            }

            internal override bool BotPassed(out string how)
            {
                how = "score " + Score;
                // Passes after three gaps.
                return Score >= 3;
            }

            /// <summary>
            /// Builds a hand-set scene with one girder passed and two ahead.
            /// </summary>
            internal override void SetUpShowcase()
            {
                Score = 7;
                DroneY = 0.52f;
                Velocity = -0.22f;
                _flapTimer = 0.12f;
                _scroll = 0.4f;
                Girders.Clear();
                Girders.Add(new Girder { X = 0.12f, GapY = 0.58f, Passed = true });
                Girders.Add(new Girder { X = 0.62f, GapY = 0.46f, Passed = false });
                Girders.Add(new Girder { X = 1.14f, GapY = 0.68f, Passed = false });
            }
            /// <summary>
            /// Clips to the field and draws in local coordinates, ending the clip even if drawing
            /// throws.
            /// </summary>
            internal override void Draw(Rect screenField)
            {
                GUI.BeginClip(screenField);
                try { DrawInside(new Rect(0f, 0f, screenField.width, screenField.height)); }
                finally { GUI.EndClip(); }
            }
            /// <summary>
            /// Scales both axes by the field width, so the 1 by 1.25 world fills the field with
            /// Aspect 0.8.
            /// </summary>
            private void DrawInside(Rect field)
            {
                float fw = field.width / FieldW;
                Rect To(float x, float y, float w, float h) => new Rect(field.x + x * fw, field.y + y * fw, w * fw, h * fw);
                if (!Art.Sprite("flutter/background", field, Color.white, false, true))
                    Ui.Line(field, new Color(0.05f, 0.042f, 0.038f));
                // Faint light shafts scroll at 0.35 of the girder speed.
                for (int i = 0; i < 5; i++)
                    Ui.Line(To(Mathf.Repeat(i * 0.26f - _scroll * 0.35f, 1.3f) - 0.15f, CeilingY, 0.03f, 1.12f), new Color(1f, 0.8f, 0.4f, 0.035f));

                var stone = new Color(0.56f, 0.38f, 0.22f);
                var trim = new Color(0.76f, 0.52f, 0.24f);
                for (int i = 0; i < Girders.Count; i++)
                {
                    var g = Girders[i];
                    float gapTop = g.GapY - GapH / 2f;
                    float topH = gapTop - CeilingY;
                    // A girder half with no height is skipped, lip included.
                    if (topH > 0f)
                    {
                        if (!Art.Sprite("flutter/rock-down", To(g.X, CeilingY, GirderW, topH), Color.white, false, true))
                            Bevel(To(g.X, CeilingY, GirderW, topH), stone);
                        Bevel(To(g.X - LipW, gapTop - LipH, GirderW + LipW * 2f, LipH), trim);
                    }
                    float gapBottom = g.GapY + GapH / 2f;
                    float botH = FloorY - gapBottom;
                    if (botH > 0f)
                    {
                        if (!Art.Sprite("flutter/rock-up", To(g.X, gapBottom, GirderW, botH), Color.white, false, true))
                            Bevel(To(g.X, gapBottom, GirderW, botH), stone);
                        Bevel(To(g.X - LipW, gapBottom, GirderW + LipW * 2f, LipH), trim);
                    }
                }

                Ui.Line(To(0f, 0f, 1f, CeilingY), new Color(0.18f, 0.15f, 0.12f));
                Ui.Line(To(0f, FloorY, 1f, FieldH - FloorY), new Color(0.16f, 0.13f, 0.10f));
                // Floor hazard marks scroll with the girders and wrap every 1.2 units.
                for (int i = 0; i < 10; i++)
                    Ui.Line(To(Mathf.Repeat(i * 0.12f - _scroll, 1.2f) - 0.10f, FloorY, 0.055f, 0.022f), new Color(0.95f, 0.75f, 0.15f, 0.75f));

                // The drone rect starts at 0.22 and is 0.08 wide, which centres it on DroneX.
                var dr = To(0.22f, DroneY - DroneR, DroneR * 2f, DroneR * 2f);
                if (_flapTimer > 0f)       // the little burst under the drone
                    Ui.Panel(new Rect(dr.center.x - dr.width * 0.22f, dr.yMax - dr.height * 0.1f,
                        dr.width * 0.44f, dr.height * 0.42f), new Color(1f, 0.62f, 0.15f, 0.85f), default, 99, 1.5f);
                if (!Art.Sprite("flutter/plane", dr, Color.white, false, false))
                {
                    Ui.Line(new Rect(dr.center.x - dr.width * 0.06f, dr.y - dr.height * 0.22f,
                        Mathf.Max(1f, dr.width * 0.12f), dr.height * 0.26f), new Color(0.75f, 0.75f, 0.72f));
                    float barW = dr.width * (_flapTimer > 0f ? 1.15f : 0.85f);  // the rotor
                    Ui.Line(new Rect(dr.center.x - barW / 2f, dr.y - dr.height * 0.24f, barW,
                        Mathf.Max(2f, dr.height * 0.11f)), Ui.Yellow);
                    Ball(dr, new Color(0.95f, 0.72f, 0.16f));
                    float pip = dr.width * 0.36f;       // the glass cabin
                    Ui.Panel(new Rect(dr.center.x + dr.width * 0.04f, dr.center.y - pip * 0.55f, pip, pip),
                        new Color(0.45f, 0.92f, 1f), new Color(0.05f, 0.05f, 0.05f), 99, 1f);
                }
            }

            /// <summary>
            /// A class, so recycling reuses the same object and edits through a local reach the
            /// list.
            /// </summary>
            internal sealed class Girder
            {
                internal float X, GapY;
                internal bool Passed;   // scored — the gap has been passed through once
            }
        }

        // -- Catch --------------------------------------------------------------------------
        internal sealed class CatchGame : Game
        {
            private const float FieldW = 1f;
            private const float FieldH = 1.25f;
            /// <summary>
            /// Top edge of the cart.
            /// </summary>
            private const float CartY = 1.08f;
            private const float CartW = 0.22f;
            private const float CartH = 0.08f;
            private const float CartSpeed = 1.3f;
            /// <summary>
            /// Radius of a drop.
            /// </summary>
            private const float ItemR = 0.044f;
            /// <summary>
            /// Kind 4 is a bomb; kinds 0 to 3 are valuables.
            /// </summary>
            private const int BombKind = 4;
            /// <summary>
            /// Points per kind; bombs score nothing.
            /// </summary>
            private static readonly int[] KindPoints = new[] { 10, 25, 50, 100, 0 };
            private static readonly Color[] KindColours = new[]
            {
                new Color(0.88f, 0.64f, 0.22f), new Color(0.95f, 0.52f, 0.18f), new Color(0.38f, 0.82f, 0.98f),
                new Color(1f, 0.86f, 0.2f), new Color(0.2f, 0.18f, 0.18f)
            };
            /// <summary>
            /// Falling drops, taken from the pool of 16.
            /// </summary>
            internal readonly List<Drop> Drops = new List<Drop>(16);
            /// <summary>
            /// Drops not in use.
            /// </summary>
            private readonly Stack<Drop> _freeDrops = new Stack<Drop>(16);
            /// <summary>
            /// Cart centre, kept between 0.13 and 0.87.
            /// </summary>
            internal float CartX = 0.5f;
            internal int Lives;
            private readonly System.Random _rng = new System.Random();
            /// <summary>
            /// _elapsed drives SpeedScale, _cartMove is this Advance's input of -1, 0 or 1, and
            /// _spawnWait counts down to the next drop.
            /// </summary>
            private float _elapsed, _cartMove, _spawnWait;
            /// <summary>
            /// Timers for the red miss tint and the yellow catch tint.
            /// </summary>
            private float _hurtTimer, _catchTimer;
            /// <summary>
            /// Set when the last drop spawned was a bomb.
            /// </summary>
            private bool _lastWasBomb;
            internal CatchGame()
            {
                // Drops are an object pool; only a handful are ever falling at once.
                for (int i = 0; i < 16; i++) _freeDrops.Push(new Drop());
            }
            /// <summary>
            /// Returns every falling drop to the pool, so the pool is full again.
            /// </summary>
            private void ClearDrops()
            {
                for (int i = 0; i < Drops.Count; i++) _freeDrops.Push(Drops[i]);
                Drops.Clear();
            }
            /// <summary>
            /// Takes a pooled drop; with none left, the new drop is skipped.
            /// </summary>
            private void AddDrop(float x, float y, float speed, int kind)
            {
                if (_freeDrops.Count == 0) return;
                var d = _freeDrops.Pop();
                d.X = x; d.Y = y; d.Speed = speed; d.Kind = kind;
                Drops.Add(d);
            }
            internal override string Name
            {
                get
                {
                    return L.T("Catch");
                }
            }
            internal override string Help
            {
                get
                {
                    return L.T("Hold Left and Right to roll the cart under falling valuables, and dodge the bombs. Three misses end it; Space starts, Enter pauses.");
                }
            }
            internal override float Aspect
            {
                get
                {
                    return FieldW / FieldH;
                }
            }
            internal override string Status
            {
                get
                {
                    return L.F("Lives {0}", Lives);
                }
            }

            internal override float BotSeconds
            {
                get
                {
                    return 30f;
                }
            }

            // The longer the round runs, the faster everything comes down, with a ceiling.
            private float SpeedScale
            {
                get
                {
                    // Rises 0.025 per second from 1, capped at 2.25 after 50 s.
                    return 1f + Mathf.Min(1.25f, _elapsed * 0.025f);
                }
            }

            /// <summary>
            /// Full lives, cart centred, and an empty field with the first drop 0.25 s away.
            /// </summary>
            internal override void Reset()
            {
                Score = 0; Lives = 3; CartX = 0.5f; _elapsed = 0f; _spawnWait = 0.25f;
                _hurtTimer = 0f; _catchTimer = 0f; _lastWasBomb = false; _cartMove = 0f;
                ClearDrops();
            }
            internal override void Action() { }
            /// <summary>
            /// Rolls 0 to 99: 84 and up gives a bomb (after a bomb those rolls give kind 3), 78 to
            /// 83 kind 3, 62 to 77 kind 2, 38 to 61 kind 1, and below 38 kind 0. After a valuable,
            /// bombs come 16 times in 100.
            /// </summary>
            private void SpawnDrop()
            {
                // Never two bombs back to back.
                int kind;
                int roll = _rng.Next(100);
                if (roll >= 84 && !_lastWasBomb) kind = BombKind;
                else if (roll >= 78) kind = 3;
                else if (roll >= 62) kind = 2;
                else if (roll >= 38) kind = 1;
                else kind = 0;
                _lastWasBomb = kind == BombKind;

                // x lies between 0.09 and about 0.91 of the width.
                float x = Mathf.Lerp(0.09f, 0.90999997f, (float)_rng.NextDouble());
                for (int i = 0; i < Drops.Count; i++)
                {
                    var other = Drops[i];
                    // Only drops still above 0.35, of the other class (bomb against valuable) and
                    // within 0.26 sideways are checked. Such a drop moves the new one 0.30 to its
                    // other side, toward the field's wider half.
                    if (other.Y >= 0.35f || (other.Kind == BombKind) == (kind == BombKind) || Mathf.Abs(x - other.X) >= 0.26f)
                        continue;
                    // Keep a bomb and a valuable that fall together apart.
                    x = other.X > 0.5f ? Mathf.Max(0.09f, other.X - 0.30f) : Mathf.Min(0.90999997f, other.X + 0.30f);
                }

                // Base fall speeds rise with value: 0.40, 0.43, 0.46 and 0.50 for kinds 0 to 3,
                // and 0.40 for bombs. All are scaled by SpeedScale.
                float speed = kind == 3 ? 0.50f : kind == 2 ? 0.46f : kind == 1 ? 0.43f : 0.40f;
                // Drops start one radius above the top edge.
                AddDrop(x, -ItemR, speed * SpeedScale, kind);
            }

            /// <summary>
            /// Input is read into _cartMove for this Advance only and cleared after, so a direct
            /// call to Advance starts with a still cart.
            /// </summary>
            internal override void Update(float dt)
            {
                _cartMove = (Held(Pad.Left) ? -1f : 0f) + (Held(Pad.Right) ? 1f : 0f);
                Advance(dt);
                _cartMove = 0f;
            }

            /// <summary>
            /// Moves the cart and ticks the timers, spawns on schedule, then moves each drop. A
            /// drop is caught if its path swept through the cart this frame; a valuable costs a
            /// life when it falls past the bottom.
            /// </summary>
            internal void Advance(float dt)
            {
                float prev = CartX;
                float band = 0.13f;
                CartX = Mathf.Clamp(CartX + _cartMove * CartSpeed * dt, band, 1f - band);

                _elapsed += dt;
                if (_hurtTimer > 0f) _hurtTimer = Mathf.Max(0f, _hurtTimer - dt);
                if (_catchTimer > 0f) _catchTimer = Mathf.Max(0f, _catchTimer - dt);
                _spawnWait -= dt;
                // The spawn gap is 0.78 s divided by SpeedScale, floored at 0.38 s once the scale
                // passes about 2.05, around 42 s in. Adding to the remainder keeps the beat even.
                if (_spawnWait <= 0f)
                {
                    SpawnDrop();
                    // Faster later, but never so close together that a reaction cannot outrun it.
                    _spawnWait += Mathf.Max(0.38f, 0.78f / SpeedScale);
                }

                // Runs backwards, so removing a drop does not skip the next one.
                for (int i = Drops.Count - 1; i >= 0; i--)
                {
                    var d = Drops[i];
                    float prevY = d.Y;
                    d.Y += d.Speed * dt;
                    const float reach = 0.13859999f;
                    // The sweep is cart-relative on x, since both the cart and the drop move. The
                    // y band starts at 1.036, the cart top less one drop radius.
                    if (ClassicSweep(d.X - prev, prevY, d.X - CartX, d.Y, -reach, 1.036f, reach, 1.184f))
                    {
                        Drops.RemoveAt(i); _freeDrops.Push(d);
                        // A caught bomb ends the round at once.
                        if (d.Kind == BombKind) { End(); return; }
                        Score += KindPoints[d.Kind];
                        _catchTimer = 0.16f;
                    }
                    else if (d.Y - ItemR > FieldH)
                    {
                        // A bomb falling past costs nothing; a valuable costs a life and shows the
                        // red tint.
                        Drops.RemoveAt(i); _freeDrops.Push(d);
                        if (d.Kind != BombKind)
                        {
                            Lives--; _hurtTimer = 0.35f;
                            if (Lives <= 0) { End(); return; }
                        }
                    }
                }
            }

            /// <summary>
            /// First steers away from a low bomb close to the cart. Otherwise it heads for the
            /// lowest valuable above 1.1, but holds still if the next step would bring the cart
            /// within range of a low bomb.
            /// </summary>
            internal override Pad? Bot()
            {
                const float dodgeRange = 0.20899999f;
                // A bomb about to land on the cart: get out from under it first.
                foreach (var d in Drops)
                {
                    // A bomb in the lower part of the field and within dodgeRange of the cart sends
                    // the cart toward the half the bomb is not in.
                    if (d.Kind == BombKind && d.Y > 0.64000005f && d.Y <= 1.184f &&
                        Mathf.Abs(CartX - d.X) < dodgeRange)
                    {
                        return d.X > 0.5f ? Pad.Left : Pad.Right;
                    }
                }
                // Aim for what would land first — the lowest drop that is not a bomb.
                Drop target = null;
                foreach (var d in Drops)
                {
                    if (d.Kind == BombKind || d.Y > 1.1f) continue;
                    if (target == null || d.Y > target.Y) target = d;
                }
                float aimAt = target != null ? target.X : 0.5f;
                if (Mathf.Abs(aimAt - CartX) < 0.065f) return null;      // under it already
                float dir = Mathf.Sign(aimAt - CartX);
                // Looks 0.1 s ahead, 0.13 units of travel.
                float next = CartX + dir * CartSpeed * 0.1f;       // where the cart would be after a step
                foreach (var d in Drops)
                    if (d.Kind == BombKind && d.Y > 0.70000005f && d.Y <= 1.184f && Mathf.Abs(next - d.X) < dodgeRange)
                        return null;                                // stepping would walk into the bomb
                return dir < 0f ? Pad.Left : Pad.Right;
            }

            /// <summary>
            /// Passes at a score of 80.
            /// </summary>
            internal override bool BotPassed(out string how)
            {
                how = "score " + Score + ", lives " + Lives;
                return Score >= 80;
            }

            /// <summary>
            /// Builds a hand-set scene with four drops in flight, one of them a bomb.
            /// </summary>
            internal override void SetUpShowcase()
            {
                Score = 185; Lives = 2; CartX = 0.64f; _elapsed = 8f; _hurtTimer = 0f; _catchTimer = 0.1f;
                ClearDrops();
                AddDrop(0.62f, 0.86f, 0.48f, 3);
                AddDrop(0.26f, 0.64f, 0.42f, BombKind);
                AddDrop(0.78f, 0.42f, 0.46f, 2);
                AddDrop(0.18f, 0.22f, 0.40f, 0);
            }
            /// <summary>
            /// Clips to the field and draws in local coordinates, ending the clip even if drawing
            /// throws.
            /// </summary>
            internal override void Draw(Rect screenField)
            {
                GUI.BeginClip(screenField);
                try { DrawInside(new Rect(0f, 0f, screenField.width, screenField.height)); }
                finally { GUI.EndClip(); }
            }
            /// <summary>
            /// Scales both axes by the field width, so the 1 by 1.25 world fills the field with
            /// Aspect 0.8.
            /// </summary>
            private void DrawInside(Rect field)
            {
                float fw = field.width / FieldW;
                Rect To(float x, float y, float w, float h) => new Rect(field.x + x * fw, field.y + y * fw, w * fw, h * fw);

                Ui.Line(field, new Color(0.045f, 0.040f, 0.035f));
                for (int i = 0; i < 4; i++)
                    Ui.Line(To(0.12f + i * 0.25f, 0f, 0.025f, CartY + CartH), new Color(1f, 1f, 1f, 0.025f));   // catch lanes
                // Ground below the cart's bottom, with a yellow line along its edge.
                Ui.Line(To(0f, CartY + CartH, 1f, FieldH - (CartY + CartH)), new Color(0.12f, 0.10f, 0.08f));
                Ui.Line(To(0f, CartY + CartH, 1f, 0.012f), new Color(0.95f, 0.75f, 0.18f, 0.45f));

                for (int i = 0; i < Drops.Count; i++)
                {
                    var d = Drops[i];
                    DrawDrop(To(d.X - ItemR, d.Y - ItemR, ItemR * 2f, ItemR * 2f), d.Kind);
                }

                var cart = To(CartX - CartW / 2f, CartY, CartW, CartH);
                // A cart that just caught something is tinted yellow for 0.16 s.
                if (!Art.Sprite("catch/cart", cart, _catchTimer > 0f ? Lighter(Ui.Yellow, 0.35f) : Color.white, false, true))
                {
                    float w = cart.width, h = cart.height;
                    float wd = h * 0.55f;
                    Ui.Panel(new Rect(cart.x + w * 0.12f, cart.yMax - wd * 0.35f, wd, wd),
                        new Color(0.08f, 0.08f, 0.08f), Ui.Muted, 99, 1f);
                    Ui.Panel(new Rect(cart.xMax - w * 0.12f - wd, cart.yMax - wd * 0.35f, wd, wd),
                        new Color(0.08f, 0.08f, 0.08f), Ui.Muted, 99, 1f);
                    var body = _catchTimer > 0f ? Lighter(Ui.Yellow, 0.35f) : new Color(0.92f, 0.68f, 0.14f);
                    Bevel(new Rect(cart.x, cart.y, w, h * 0.82f), body);
                    Ui.Panel(new Rect(cart.x + w * 0.10f, cart.y + h * 0.14f, w * 0.8f, h * 0.42f),
                        new Color(0.12f, 0.10f, 0.08f), default, 3, 1.5f);
                    Ui.Line(new Rect(cart.x + w * 0.14f, cart.y + h * 0.24f, w * 0.72f, Mathf.Max(2f, h * 0.18f)), Ui.Green);
                }

                if (_hurtTimer > 0f)
                    Ui.Line(field, new Color(1f, 0.2f, 0.15f, 0.25f * (_hurtTimer / 0.35f)));
            }

            /// <summary>
            /// Uses the bomb sprite or the kind's valuable sprite, and draws a fuse and flame over
            /// a bomb sprite. Without a sprite, each kind gets its own shape in its colour.
            /// </summary>
            private static void DrawDrop(Rect r, int kind)
            {
                if (Art.Sprite(kind == BombKind ? "catch/bomb" :
                    Art.CatchSprites[Mathf.Clamp(kind, 0, Art.CatchSprites.Length - 1)], r, Color.white, false, false))
                {
                    if (kind == BombKind)
                    {
                        // The fuse and its flame, drawn over the bomb sprite.
                        Ui.Line(new Rect(r.center.x - r.width * 0.04f, r.y,
                            Mathf.Max(1f, r.width * 0.08f), r.height * 0.2f), Ui.Yellow);
                        float fs = r.width * 0.22f;
                        Ball(new Rect(r.center.x - fs / 2f, r.y - fs * 0.35f, fs, fs), new Color(1f, 0.42f, 0.15f), false);
                    }
                    return;
                }
                var c = KindColours[Mathf.Clamp(kind, 0, KindColours.Length - 1)];
                float w = r.width, h = r.height;
                switch (kind)
                {
                    case 0:
                        Ball(r, c);
                        Ui.Line(new Rect(r.center.x - w * 0.06f, r.center.y - h * 0.22f,
                            Mathf.Max(1f, w * 0.12f), h * 0.44f), Darker(c, 0.45f));
                        break;
                    case 1:
                        Ui.Panel(new Rect(r.x + w * 0.14f, r.y + h * 0.08f, w * 0.72f, h * 0.5f), c, Darker(c, 0.4f), 5, 1);
                        Ui.Line(new Rect(r.center.x - w * 0.08f, r.y + h * 0.56f,
                            Mathf.Max(1f, w * 0.16f), h * 0.22f), c);
                        Ui.Line(new Rect(r.x + w * 0.22f, r.y + h * 0.76f, w * 0.56f,
                            Mathf.Max(2f, h * 0.14f)), c);
                        break;
                    case 2:
                        Ui.Panel(new Rect(r.x + w * 0.1f, r.y + h * 0.12f, w * 0.8f, h * 0.76f), c, Darker(c, 0.4f), 6, 1);
                        Ui.Panel(new Rect(r.x + w * 0.28f, r.y + h * 0.28f, w * 0.44f, h * 0.44f), Lighter(c, 0.45f), default, 4, 1.5f);
                        break;
                    case 3:
                        Ui.Line(new Rect(r.x + w * 0.08f, r.y + h * 0.58f, w * 0.84f, h * 0.26f), c);
                        Ui.Line(new Rect(r.x + w * 0.1f, r.y + h * 0.22f, w * 0.2f, h * 0.4f), c);
                        Ui.Line(new Rect(r.center.x - w * 0.11f, r.y + h * 0.1f, w * 0.22f, h * 0.52f), c);
                        Ui.Line(new Rect(r.xMax - w * 0.30f, r.y + h * 0.22f, w * 0.2f, h * 0.4f), c);
                        Ui.Line(new Rect(r.center.x - w * 0.08f, r.y + h * 0.64f, w * 0.16f, h * 0.14f), Ui.Red);
                        break;
                    default:                    // the bomb - black, round, with a fuse and a spark
                        Ball(new Rect(r.x + w * 0.08f, r.y + h * 0.18f, w * 0.84f, h * 0.8f), c);
                        Ui.Line(new Rect(r.center.x - w * 0.14f, r.y + h * 0.1f,
                            w * 0.28f, h * 0.14f), new Color(0.45f, 0.42f, 0.40f));
                        Ui.Line(new Rect(r.center.x - w * 0.04f, r.y,
                            Mathf.Max(1f, w * 0.08f), h * 0.14f), new Color(0.75f, 0.65f, 0.45f));
                        float fs = w * 0.28f;
                        Ball(new Rect(r.center.x - fs / 2f, r.y - fs * 0.35f, fs, fs), new Color(1f, 0.42f, 0.15f), false);
                        break;
                }
            }

            /// <summary>
            /// A class, so pooled drops are reused by reference between Drops and _freeDrops.
            /// </summary>
            internal sealed class Drop
            {
                internal float X, Y, Speed;
                internal int Kind;
            }
        }
    }
}

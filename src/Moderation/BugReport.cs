/*
 * Builds a bug report, posts it to the relay set in the config and turns the relay's answer into a
 * result for the menu. Build gathers the description, details about the game, mods and settings,
 * and the filtered BepInEx log of this game, optionally with the last game's log. It passes every
 * part through Private, so Steam IDs and the names collected by NoteName become placeholders. Send
 * must then run as a coroutine with that Report. It refuses while another post is running, during
 * the cooldown or when the relay address is bad; otherwise it waits for Post, which runs on a
 * worker thread. Answer reads the reply and sets the shared cooldown that SecondsLeft and later
 * sends read.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using LateJoinPlus.Core;
using Photon.Pun;
using UnityEngine;

namespace LateJoinPlus.Moderation
{
    // Collects a bug report (details, this game's log and optionally the last game's) and posts it to
    // the relay named in the config, which files it and answers with the report's number.
    internal static class BugReport
    {
        /// <summary>
        /// This is the minimum wait after any server answer. Answer uses the larger of this and the
        /// server's own wait, so a server asking for 60 seconds still gives 300.
        /// </summary>
        private const int CooldownSeconds = 300;
        /// <summary>
        /// The description is cut to this length before links become "[link]", so the final text
        /// can end up a little longer or shorter than this.
        /// </summary>
        private const int MaxDescription = 500;
        /// <summary>
        /// These are character limits for this game's and the last game's log sections. Tail
        /// applies them after CutLines, and the last game gets half as much room.
        /// </summary>
        private const int MaxThisGame = 40000;
        private const int MaxLastGame = 20000;
        /// <summary>
        /// Only the last 4 MiB of LogOutput.log is read, which keeps reading bounded however long
        /// the session ran.
        /// </summary>
        private const long MaxLogRead = 4 * 1024 * 1024;

        /// <summary>
        /// Build accepts a category only if its part before the first ':' is one of these codes.
        /// The labels reach the menu through Choices.
        /// </summary>
        private static readonly (string Code, string Label)[] Categories =
        {
            ("crash", "Crash or error"),
            ("join", "Joining"),
            ("menu", "Menus"),
            ("admin", "Admin"),
            ("calls", "Calls"),
            ("other", "Something else"),
        };

        /// <summary>
        /// Matches a BepInEx log header such as "[Info   :LateJoinPlus] text". It captures the
        /// level word, allows padding before the colon, takes the source up to "]" and the message
        /// after the space.
        /// </summary>
        private static readonly Regex Header = new(@"^\[(?<level>\w+)\s*:(?<source>[^\]]*)\] (?<text>.*)$",
            RegexOptions.CultureInvariant);
        private static readonly Regex Links = new(@"(?:https?://|www\.)\S+", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        /// <summary>
        /// Matches 17-digit numbers starting with 7656119. The word boundaries leave such digits
        /// alone when they sit inside a longer number.
        /// </summary>
        private static readonly Regex SteamIds = new(@"\b7656119\d{10}\b", RegexOptions.CultureInvariant);
        /// <summary>
        /// One client is shared by all reports. A post that takes longer than 30 seconds is
        /// cancelled, and Post reports that as a timeout.
        /// </summary>
        private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(30) };
        /// <summary>
        /// Every access takes a lock on the set itself. The comparison is ordinal, so "Bob" and
        /// "bob" are kept as two names.
        /// </summary>
        private static readonly HashSet<string> Names = new(StringComparer.Ordinal);
        /// <summary>
        /// This is the realtime (unaffected by timeScale) before which another report is refused.
        /// It starts at zero, so the first report is never held back by the cooldown.
        /// </summary>
        private static float _nextAllowed;

        /// <summary>
        /// Preview is the scrubbed details followed by the scrubbed log. LogStart is where the log
        /// begins inside Preview, so Send can split the two without rebuilding them.
        /// </summary>
        internal sealed class Report
        {
            internal string Preview;
            internal string Log;
            internal int LogStart;
            internal string Category;
            internal string Description;
        }

        internal sealed class Result
        {
            internal bool Ok;
            internal int Issue;
            internal string Url;
            internal string Error;
            internal int RetryAfter;
        }

        internal class ReportException : Exception
        {
            internal ReportException(string message) : base(message) { }
        }

        internal static bool Sending { get; private set; }

        /// <summary>
        /// Whole seconds are rounded up: with 12.2 seconds left this gives 13, and once the time
        /// has passed it stays 0.
        /// </summary>
        internal static int SecondsLeft => Math.Max(0, Mathf.CeilToInt(_nextAllowed - Time.realtimeSinceStartup));

        internal static IEnumerable<(string Code, string Label)> Choices => Categories;

        internal static string Shown(string error) =>
            L.T(string.IsNullOrEmpty(error) ? "The report couldn't be sent. Please try again." : error);

        /// <summary>
        /// The menu opens a returned link only when it is a numbered report on the configured relay's
        /// own host, so a server answer can never send the player to some other site.
        /// </summary>
        internal static bool IsReportUrl(string url)
        {
            // Both the link and the configured relay must parse as absolute URIs. A missing relay
            // setting gives null, which TryCreate rejects.
            if (!Uri.TryCreate(url, UriKind.Absolute, out Uri link) ||
                !Uri.TryCreate(ModConfig.ReportsRelayUrl?.Value, UriKind.Absolute, out Uri relay))
            {
                return false;
            }
            // This takes the last path segment. "/issues/42/" gives "42", while a bare "/" gives
            // an empty string, which fails the length check below.
            string last = link.AbsolutePath.TrimEnd('/');
            last = last.Substring(last.LastIndexOf('/') + 1);
            // The segment must be 1 to 9 ASCII digits, which keeps int.Parse from overflowing, and
            // its value must be above zero; "007" passes as 7. Scheme, host (ignoring case) and
            // port must all match the relay, and links carrying user info are refused.
            return (link.Scheme == Uri.UriSchemeHttps || link.Scheme == Uri.UriSchemeHttp) &&
                   link.Scheme == relay.Scheme && link.UserInfo.Length == 0 &&
                   string.Equals(link.Host, relay.Host, StringComparison.OrdinalIgnoreCase) && link.Port == relay.Port &&
                   last.Length > 0 && last.Length <= 9 && last.All(char.IsAsciiDigit) && int.Parse(last) > 0;
        }

        /// <summary>
        /// Remembers every name seen this game, so it can be replaced in the report; the session
        /// log's names file keeps them for the next game's report.
        /// </summary>
        internal static void NoteName(string nick)
        {
            if (string.IsNullOrWhiteSpace(nick)) return;
            lock (Names)
            {
                // Only a name new to the set is passed to BugReportLogs.SaveName. This class never
                // removes names, so each name is saved at most once per run.
                if (!Names.Add(nick)) return;
            }
            // SaveName runs outside the lock, so whatever it does never keeps other users of Names
            // waiting.
            BugReportLogs.SaveName(nick);
        }

        /// <summary>
        /// BepInEx's own log of this game; only the last few megabytes of a very long one.
        /// </summary>
        internal static string ReadLog()
        {
            try
            {
                string path = Path.Combine(Paths.BepInExRootPath, "LogOutput.log");
                if (!File.Exists(path)) return "";
                using FileStream stream = new(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
                // For a 10 MiB log, reading starts 4 MiB before the end, so the first line read
                // may be partial.
                if (stream.Length > MaxLogRead) stream.Seek(-MaxLogRead, SeekOrigin.End);
                using StreamReader reader = new(stream);
                return reader.ReadToEnd();
            }
            catch { return ""; }
        }

        /// <summary>
        /// Keeps the entries the session log keeps (BugReportLogs.Wanted). Lines without a header
        /// belong to the entry above.
        /// </summary>
        internal static string FilterLog(string log)
        {
            var kept = new StringBuilder();
            bool keep = false;
            // Null input is treated as empty. keep starts out false, so any text before the first
            // header, such as a partial line left by ReadLog's seek, is dropped.
            foreach (string raw in (log ?? "").Split('\n'))
            {
                string line = raw.TrimEnd('\r');
                Match m = Header.Match(line);
                if (m.Success)
                {
                    // A level word that is not a LogLevel name leaves level at LogLevel.None, the
                    // enum's zero, and Wanted is still asked with it.
                    Enum.TryParse(m.Groups["level"].Value, out LogLevel level);
                    keep = BugReportLogs.Wanted(level, m.Groups["source"].Value.Trim(), m.Groups["text"].Value);
                }
                // Empty lines are dropped even inside a kept entry. Every kept line ends with
                // '\n', so "\r\n" logs come out with plain newlines.
                if (keep && line.Length > 0) kept.Append(line).Append('\n');
            }
            return kept.ToString();
        }

        /// <summary>
        /// Collects everything that would be sent. Other players' names and every Steam ID are
        /// replaced; the player's own name stays only when includeName is set.
        /// </summary>
        internal static Report Build(string category, string description, bool includeName, bool includeLastGame = true)
        {
            // Only the part before the first ':' is checked, so "join:menu" is accepted as join.
            // The whole string, suffix included, goes into the details and into the Report. A null
            // category gives "", which matches no code.
            string code = (category ?? "").Split(':')[0];
            // This exception is thrown before the try, so the caller sees this message rather than
            // the generic one below.
            if (!Categories.Any(c => c.Code == code)) throw new ReportException("Pick what happened first.");
            try
            {
                // A null description becomes empty, and the details then show it as "(not
                // described)".
                string said = Links.Replace(SafeText.Cut((description ?? "").Trim(), MaxDescription), "[link]");
                string own = PhotonNetwork.NickName ?? "";
                var names = new List<string>();
                // A copy is taken under the lock, so names noted while the report is being built
                // do not change the list being replaced.
                lock (Names) names.AddRange(Names);

                // The full filtered text is kept for BugReportSetup.Text below. Only the log
                // section is shortened to its last MaxThisGame characters.
                string thisGame = FilterLog(ReadLog());
                var log = new StringBuilder("=== This game ===\n").Append(Tail(BugReportLogs.CutLines(thisGame), MaxThisGame));
                // The last game's names join the list so they are replaced in its log as well.
                // Nothing is added when includeLastGame is false or ReadPrevious gives null.
                BugReportLogs.Previous previous = includeLastGame ? BugReportLogs.ReadPrevious() : null;
                if (previous != null)
                {
                    names.AddRange(previous.Names);
                    log.Append("\n=== Last game").Append(previous.ClosedBadly ? " (closed unexpectedly)" : "").Append(" ===\n")
                        .Append(Tail(BugReportLogs.CutLines(previous.Text), MaxLastGame))
                        .Append(BugReportLogs.PlayerLogCrashLines());
                }

                var details = new StringBuilder();
                details.Append("LateJoinPlus ").Append(Plugin.Version).Append(" bug report\n")
                    .Append("Category: ").Append(category).Append('\n')
                    .Append("What happened: ").Append(said.Length > 0 ? said : "(not described)").Append('\n');
                if (includeName && own.Length > 0) details.Append("Name: ").Append(own).Append('\n');
                details.Append("Game version: ").Append(Join.Handshake.MyVersion() ?? "unknown").Append('\n');
                if (BugReportErrors.Seen) details.Append("First error: ").Append(BugReportErrors.FirstLine).Append('\n');
                // Lists the plugins that have a loaded instance, minus those
                // BugReportSetup.PrivateGuid flags. The ordinal sort keeps the order the same
                // between reports.
                details.Append("Mods: ").Append(string.Join(", ", Chainloader.PluginInfos.Values
                    .Where(p => p.Instance != null && !BugReportSetup.PrivateGuid(p.Metadata.GUID))
                    .Select(p => p.Metadata.Name + " " + p.Metadata.Version).OrderBy(n => n, StringComparer.Ordinal))).Append('\n');
                if (ModConfig.ReportsConfig != null)
                {
                    // String settings are left out, so no free-text setting is ever sent. The
                    // others appear as Section/Key=value.
                    details.Append("Settings: ").Append(string.Join("; ", ModConfig.ReportsConfig
                        .Where(kv => kv.Value.SettingType != typeof(string))
                        .Select(kv => kv.Key.Section + "/" + kv.Key.Key + "=" + kv.Value.BoxedValue))).Append('\n');
                }
                details.Append(BugReportSetup.Text(thisGame)).Append(BugReportLogs.SystemText()).Append(BugReportLogs.Timeline());
                details.Append('\n');

                // Without consent, the player's own name is replaced like any other. With consent,
                // it is passed as keep, which Private skips.
                if (!includeName && own.Length > 0) names.Add(own);
                // Details and log are scrubbed separately. LogStart is therefore the length after
                // replacement, and Preview.Substring(0, LogStart) in Send gives exactly the
                // scrubbed details.
                string top = Private(details.ToString(), names, includeName ? own : null);
                string bottom = Private(log.ToString(), names, includeName ? own : null);
                return new Report
                {
                    Preview = top + bottom, Log = bottom, LogStart = top.Length,
                    Category = category, Description = Private(said, names, includeName ? own : null),
                };
            }
            catch (Exception e)
            {
                // Any failure while collecting is logged with its full details and turned into one
                // ReportException meant for the player.
                Log.Debug("Bug report: collecting failed: " + e);
                throw new ReportException("Couldn't collect the report. Please try again.");
            }
        }

        // Steam IDs and the given names go, longest name first so a name inside another is not
        // half-replaced; Scrub runs last over everything, as BugReportSetup expects.
        private static string Private(string text, List<string> names, string keep)
        {
            text = SteamIds.Replace(text, "[steam id]");
            // The kept own name and blank names are skipped, and a name found both this game and
            // last game is used once.
            foreach (string name in names.Where(n => n != keep && n.Trim().Length > 0).Distinct().OrderByDescending(n => n.Length))
            {
                // Matching is case-sensitive and only applies where no word character touches
                // either end, so "Sam" inside "Samuel" stays.
                text = Regex.Replace(text, @"(?<!\w)" + Regex.Escape(name) + @"(?!\w)", "[player]", RegexOptions.CultureInvariant);
            }
            return BugReportSetup.Scrub(text);
        }

        // The end of the text, starting at a line.
        private static string Tail(string text, int max)
        {
            // Example with max 10 and a 25-character text: the search for '\n' starts at index 15.
            // The result begins after that newline, or is the last 10 characters when there is
            // none.
            if (text.Length <= max) return text;
            int start = text.IndexOf('\n', text.Length - max);
            return start < 0 ? text.Substring(text.Length - max) : text.Substring(start + 1);
        }

        /// <summary>
        /// Runs on JoinQueue.Runner. The post itself runs on a worker thread and is polled once a
        /// frame, so done is always called on the main thread, exactly once.
        /// </summary>
        internal static IEnumerator Send(Report report, Action<Result> done)
        {
            Result result = null;
            Uri relay = null;
            // Checks run in this order and the first that applies becomes the result: no report, a
            // send already running, reports switched off, the cooldown, then a relay that is not
            // an absolute http or https URI.
            if (report == null) result = new Result { Error = "Couldn't collect the report. Please try again." };
            else if (Sending) result = new Result { Error = "Sending…" };
            else if (ModConfig.ReportsEnabled?.Value != true) result = new Result { Error = "Bug reports are disabled in the config." };
            else if (SecondsLeft > 0)
                result = new Result { Error = "Reports can be sent once every five minutes. The server may ask you to wait longer.", RetryAfter = SecondsLeft };
            else if (!Uri.TryCreate(ModConfig.ReportsRelayUrl?.Value, UriKind.Absolute, out relay) ||
                     relay.Scheme != Uri.UriSchemeHttps && relay.Scheme != Uri.UriSchemeHttp)
                result = new Result { Error = "The report address in the config isn't valid." };

            if (result == null)
            {
                // text is the scrubbed details part of Preview and log is the scrubbed log. The
                // relay also gets the category and the scrubbed description.
                string json = JsonSerializer.Serialize(new
                {
                    category = report.Category,
                    description = report.Description,
                    version = Plugin.Version,
                    text = report.Preview.Substring(0, report.LogStart),
                    log = report.Log,
                });
                // Sending is set before the wait, so a second Send started meanwhile gets the
                // "Sending…" result instead of posting twice.
                Sending = true;
                // Post continues on the thread pool because of ConfigureAwait(false). The
                // coroutine only checks IsCompleted once per frame, so the main thread never
                // blocks.
                Task<(int Status, string Body, int RetryAfter, string Failure)> task = Post(relay, json);
                try
                {
                    while (!task.IsCompleted) yield return null;
                }
                finally
                {
                    Sending = false;
                }
                // task.Result cannot throw here, because Post catches every exception and returns
                // a failure tuple instead.
                result = Answer(task.Result);
            }

            // A refusal reaches this line in the same frame the coroutine is started, without
            // waiting. An exception thrown by done is logged instead of ending the coroutine with
            // an error.
            try { done?.Invoke(result); }
            catch (Exception e) { Log.Debug("Bug report: showing the result failed: " + e.Message); }
        }

        private static async Task<(int Status, string Body, int RetryAfter, string Failure)> Post(Uri relay, string json)
        {
            try
            {
                using var content = new StringContent(json, Encoding.UTF8, "application/json");
                using var response = await Http.PostAsync(relay, content).ConfigureAwait(false);
                string body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                // A Retry-After given in seconds is rounded up, so 2.1 gives 3. A date-form header
                // or no header gives 0.
                int retry = (int)Math.Ceiling(response.Headers.RetryAfter?.Delta?.TotalSeconds ?? 0);
                // Error statuses are returned as answers too. Failure is filled only when no
                // response arrived at all.
                return ((int)response.StatusCode, body, retry, null);
            }
            catch (TaskCanceledException)
            {
                // HttpClient reports its 30-second timeout as a cancellation, so that case gets
                // the timeout message.
                return (0, null, 0, "The report server didn't answer in time. Please try again later.");
            }
            catch (Exception e)
            {
                // Only the exception's type name is shown, never its message.
                return (0, null, 0, "Couldn't reach the report server. Please try again later. (" + e.GetType().Name + ")");
            }
        }

        // Turns the relay's answer into a result. Any answer from the server starts the cooldown, or
        // the longer wait it asks for; a server that could not be reached does not.
        private static Result Answer((int Status, string Body, int RetryAfter, string Failure) sent)
        {
            if (sent.Failure != null)
            {
                Log.Debug("Bug report: " + sent.Failure);
                return new Result { Error = sent.Failure };
            }
            int number = 0, retry = sent.RetryAfter;
            string url = null, said = null;
            try
            {
                using JsonDocument answer = JsonDocument.Parse(sent.Body ?? "");
                JsonElement root = answer.RootElement;
                if (root.ValueKind == JsonValueKind.Object)
                {
                    // A number that is not a whole 32-bit value leaves number at 0.
                    if (root.TryGetProperty("number", out JsonElement n) && n.ValueKind == JsonValueKind.Number) n.TryGetInt32(out number);
                    if (root.TryGetProperty("url", out JsonElement u) && u.ValueKind == JsonValueKind.String) url = u.GetString();
                    if (root.TryGetProperty("error", out JsonElement e) && e.ValueKind == JsonValueKind.String) said = e.GetString();
                    // The longer of the body's retryAfter and the header's wait is used: a header
                    // of 120 and a body of 600 give 600.
                    if (root.TryGetProperty("retryAfter", out JsonElement r) && r.ValueKind == JsonValueKind.Number && r.TryGetInt32(out int wait))
                        retry = Math.Max(retry, wait);
                }
            }
            catch (JsonException) { }
            // Negative waits become 0. The cooldown then lasts at least CooldownSeconds, so 600
            // from the server means ten minutes and 10 still means five.
            retry = Math.Max(0, retry);
            _nextAllowed = Time.realtimeSinceStartup + Math.Max(CooldownSeconds, retry);
            Log.Info("Bug report: the server answered " + sent.Status + (number > 0 ? ", report #" + number : "") + ".");
            // Success needs both a 2xx status and a positive number, so a 201 without a number is
            // reported as an error. A missing url becomes empty, which IsReportUrl rejects.
            if (sent.Status >= 200 && sent.Status < 300 && number > 0)
            {
                return new Result { Ok = true, Issue = number, Url = url ?? "" };
            }
            return new Result
            {
                RetryAfter = retry,
                Error = !string.IsNullOrWhiteSpace(said)
                    ? L.F("The report server said: {0}", SafeText.Cut(said.Replace("<", "‹").Replace(">", "›"), 300))
                    : L.F("The report server answered {0}. Please try again later.", sent.Status),
            };
        }
    }
}

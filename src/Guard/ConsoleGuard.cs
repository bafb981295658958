using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using BepInEx.Logging;
using HarmonyLib;
using Photon.Pun;

namespace LateJoinPlus.Guard
{
    // Player names can hold characters that the console's code page can't show. Log lines get copies of
    // such names in which those characters are replaced with '?', cut to a fixed length. If the console
    // listener fails anyway, it is removed and a note goes to the disk log.
    internal static class ConsoleGuard
    {
        // The source handed to Logger.CreateLogSource, used for the disk notice.
        static readonly ManualLogSource DiskSource = Logger.CreateLogSource("Lobby Guard");
        static readonly Func<TextWriter> ConsoleWriter = (Func<TextWriter>)Delegate.CreateDelegate(
            typeof(Func<TextWriter>),
            AccessTools.PropertyGetter(
                typeof(ConsoleLogListener).Assembly.GetType("BepInEx.ConsoleManager"), "ConsoleStream"));
        static int _reported;

        // Which characters the console's encoding can print, tested once per character. It's keyed on
        // the code page, so a change of encoding builds a new map.
        sealed class CharacterMap
        {
            public readonly int CodePage;
            readonly Encoding _encoding;
            readonly byte[] _bytes;
            /// <summary>
            /// One entry per UTF-16 code unit: 0 is untested, 1 is printable and 2 isn't.
            /// </summary>
            readonly byte[] _known = new byte[0x10000];
            readonly char[] _input = new char[1];
            readonly char[] _roundTrip = new char[2];

            public CharacterMap(int codePage)
            {
                CodePage = codePage;
                try
                {
                    // Exception fallbacks make an unmappable character throw instead of being
                    // swapped for a substitute. CanPrint takes the throw as not printable.
                    _encoding = Encoding.GetEncoding(
                        codePage,
                        EncoderFallback.ExceptionFallback,
                        DecoderFallback.ExceptionFallback);
                }
                catch (ArgumentException)
                {
                    // The code page isn't available here, so US-ASCII is used instead.
                    _encoding = Encoding.GetEncoding(
                        20127,
                        EncoderFallback.ExceptionFallback,
                        DecoderFallback.ExceptionFallback);
                }
                // Room for the longest encoding of one character.
                _bytes = new byte[_encoding.GetMaxByteCount(1)];
            }

            public bool CanPrint(char c)
            {
                // The lock keeps the shared buffers and map from being used by two callers at
                // once.
                lock (this)
                {
                    if (_known[c] != 0) return _known[c] == 1;
                    bool printable = false;
                    _input[0] = c;
                    try
                    {
                        int n = _encoding.GetBytes(_input, 0, 1, _bytes, 0);
                        // More than two bytes counts as unprintable. The round trip must give back
                        // exactly one, identical character.
                        printable = n <= 2 &&
                            _encoding.GetChars(_bytes, 0, n, _roundTrip, 0) == 1 && _roundTrip[0] == c;
                    }
                    catch (EncoderFallbackException) { }
                    catch (DecoderFallbackException) { }
                    _known[c] = (byte)(printable ? 1 : 2);
                    return printable;
                }
            }
        }

        static readonly Dictionary<string, DateTime> SeenNames =
            new Dictionary<string, DateTime>(StringComparer.Ordinal);
        /// <summary>
        /// The array is swapped whole, so Clean reads a complete list without a lock.
        /// </summary>
        static volatile NameCopy[] _names = new NameCopy[0];
        static volatile CharacterMap _characters;
        const int NameLimit = 24;  // UTF-16 characters, truncated before any replacement.
        const double RetainSeconds = 60.0;

        sealed class NameCopy
        {
            public readonly string Original;
            public readonly string Cleaned;

            public NameCopy(string original, string cleaned)
            {
                Original = original;
                Cleaned = cleaned;
            }
        }

        static DateTime _nextRefresh;

        static bool CanPrint(char c, CharacterMap characters)
        {
            // Surrogates and control characters never print. Other characters below 128 always do.
            return !(char.IsSurrogate(c) || char.IsControl(c) || (c >= 128 && !characters.CanPrint(c)));
        }

        // Notes the names of everyone in the room, plus one who just left, because a name can still be
        // logged a little after its player has gone. Then it rebuilds the replacement list.
        internal static void RefreshNames(string departed = null)
        {
            try
            {
                DateTime now = DateTime.UtcNow;
                // The departed name is stamped now, so it is kept for RetainSeconds.
                if (!string.IsNullOrEmpty(departed)) SeenNames[departed] = now;
                foreach (Photon.Realtime.Player player in PhotonNetwork.PlayerList)
                    if (!string.IsNullOrEmpty(player.NickName)) SeenNames[player.NickName] = now;
                PublishNames(now);
                _nextRefresh = now.AddSeconds(1.0);
            }
            catch { }
        }

        static void PublishNames(DateTime now)
        {
            // The console stream can be replaced after this guard starts.
            int codePage = (ConsoleWriter()?.Encoding ?? Console.OutputEncoding).CodePage;
            CharacterMap characters = _characters;
            if (characters == null || characters.CodePage != codePage)
                _characters = characters = new CharacterMap(codePage);
            var copies = new List<NameCopy>();
            // Copied because entries are removed inside the loop.
            foreach (KeyValuePair<string, DateTime> entry in SeenNames.ToArray())
            {
                // Names not seen for a while are forgotten.
                if ((now - entry.Value).TotalSeconds > RetainSeconds)
                {
                    SeenNames.Remove(entry.Key);
                    continue;
                }
                // A name that can't be printed has only the characters that can't be printed replaced, so
                // the rest still identifies the player.
                //
                // Unsafe characters are counted per text element, so one emoji made of several
                // characters counts once.
                string original = entry.Key;
                int unsafeCharacters = 0;
                TextElementEnumerator elements = StringInfo.GetTextElementEnumerator(original);
                while (elements.MoveNext())
                {
                    string element = elements.GetTextElement();
                    for (int k = 0; k < element.Length; k++)
                        if (!CanPrint(element[k], characters)) { unsafeCharacters++; break; }
                }
                // Every name with at least one unsafe element gets a cleaned copy.
                if (unsafeCharacters == 0) continue;
                var pieces = new StringBuilder();
                // Stops at NameLimit output characters. A surrogate pair becomes a single '?'. A
                // 30-character name gives 24 characters plus "…".
                for (int j = 0; j < original.Length && pieces.Length < NameLimit; j++)
                {
                    char c = original[j];
                    pieces.Append(CanPrint(c, characters) ? c : '?');
                    if (char.IsHighSurrogate(c) && j + 1 < original.Length && char.IsLowSurrogate(original[j + 1]))
                        j++;
                }
                if (original.Length > NameLimit) pieces.Append("…");
                copies.Add(new NameCopy(original, pieces.ToString()));
            }
            _names = copies.ToArray();
        }

        // Replaces every listed name in a log line with its cleaned copy. When two names start at the same
        // place, the longer one wins. Returns null when there is nothing to change.
        internal static LogEventArgs Clean(LogEventArgs eventArgs)
        {
            NameCopy[] copies = _names;
            if (copies.Length == 0) return null;
            if (!(eventArgs.Data is string line) || string.IsNullOrEmpty(line)) return null;
            StringBuilder sb = null;
            int scan = 0;
            while (scan < line.Length)
            {
                int first = -1;
                NameCopy replacement = null;
                foreach (NameCopy copy in copies)
                {
                    int index = line.IndexOf(copy.Original, scan, StringComparison.Ordinal);
                    if (index < 0) continue;
                    // For example, with "Bob" and "Bobby" both at the same place, "Bobby" is
                    // replaced.
                    if (first < 0 || index < first ||
                        (index == first && copy.Original.Length > replacement.Original.Length))
                    {
                        first = index;
                        replacement = copy;
                    }
                }
                if (replacement == null) break;
                if (sb == null) sb = new StringBuilder(line.Length);
                sb.Append(line, scan, first - scan).Append(replacement.Cleaned);
                // Scanning resumes after the replaced name, so matches never overlap.
                scan = first + replacement.Original.Length;
            }
            // Null tells the caller to keep the original event.
            return sb == null ? null
                : new LogEventArgs(sb.Append(line, scan, line.Length - scan).ToString(),
                    eventArgs.Level, eventArgs.Source);
        }

        internal static void Tick()
        {
            // The pending listener is taken once. A second Tick finds nothing.
            ConsoleLogListener failed = Interlocked.Exchange(ref _failed, null);
            if (failed != null)
                try { Logger.Listeners.Remove(failed); } catch { }
            // Callbacks refresh at once. Otherwise this refreshes at most once a second.
            if (DateTime.UtcNow >= _nextRefresh) RefreshNames();
        }

        static ConsoleLogListener _failed;

        // Marks the console listener for removal on the next Tick and writes a one-time notice to the
        // disk log.
        internal static void Failed(ConsoleLogListener listener)
        {
            try
            {
                Interlocked.Exchange(ref _failed, listener);
                // Only the first failure writes the notice.
                if (Interlocked.Exchange(ref _reported, 1) == 0)
                {
                    LogEventArgs notice = new LogEventArgs(
                        "[Lobby Guard] Console window switched off: a player name had characters it can't show. " +
                        "Logs still go to LogOutput.log",
                        LogLevel.Warning, DiskSource);
                    // The listener list is copied, and an error from one disk listener doesn't
                    // stop the rest.
                    foreach (ILogListener disk in Logger.Listeners.ToArray())
                        if (disk is DiskLogListener)
                            try { disk.LogEvent(DiskSource, notice); } catch { }
                }
            }
            catch { }
        }
    }
}

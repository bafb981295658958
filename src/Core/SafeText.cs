using System;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace LateJoinPlus.Core
{
    /// <summary>
    /// Makes untrusted text (player and server names, log lines) safe to show and store: one
    /// line, no rich-text tags, no invisible or unprintable characters, and never cut between
    /// the two halves of a surrogate pair.
    /// </summary>
    internal static class SafeText
    {
        private static readonly Regex Tag = new Regex("<\\s*/?\\s*[a-zA-Z#][^<>]*>", RegexOptions.Compiled);
        private static readonly Regex Spaces = new Regex("\\s+", RegexOptions.Compiled);

        // More combining marks than this on one letter only pile up into an unreadable smear.
        private const int MarksPerLetter = 2;

        /// <summary>
        /// Cleans a name for display. odd counts the characters dropped or replaced as unprintable
        /// (control, invisible, private-use, unassigned or broken characters, and piled-up marks).
        /// A name longer than max is cut and ends in "…". Nothing left gives "#actor", or "?"
        /// without an actor.
        /// </summary>
        internal static string Name(string name, int actor, out int odd, int max = 64)
        {
            odd = 0;
            var text = new StringBuilder();
            int marks = 0;
            foreach (Rune rune in (name ?? "").EnumerateRunes())
            {
                switch (Rune.GetUnicodeCategory(rune))
                {
                    case UnicodeCategory.Control:
                    case UnicodeCategory.LineSeparator:
                    case UnicodeCategory.ParagraphSeparator:
                        odd++;
                        text.Append(' ');
                        break;
                    case UnicodeCategory.Format:
                    case UnicodeCategory.PrivateUse:
                    case UnicodeCategory.OtherNotAssigned:
                        odd++;
                        break;
                    case UnicodeCategory.NonSpacingMark:
                    case UnicodeCategory.SpacingCombiningMark:
                    case UnicodeCategory.EnclosingMark:
                        if (++marks > MarksPerLetter) odd++;
                        else text.Append(rune.ToString());
                        continue;
                    default:
                        // A broken surrogate half reads back as the replacement character.
                        if (rune == Rune.ReplacementChar) odd++;
                        else text.Append(rune.ToString());
                        break;
                }
                marks = 0;
            }
            // Tags go after the invisible characters, which could otherwise hide one. Brackets
            // that are left become look-alikes so nothing is read as a tag later.
            string clean = Spaces.Replace(Tag.Replace(text.ToString(), ""), " ").Trim()
                .Replace("<", "‹").Replace(">", "›");
            if (clean.Length == 0) return actor > 0 ? "#" + actor : "?";
            return clean.Length > max ? Cut(clean, Math.Max(0, max - 1)).TrimEnd() + "…" : clean;
        }

        /// <summary>
        /// The first length characters, one fewer when the last would be the first half of a
        /// surrogate pair.
        /// </summary>
        internal static string Cut(string s, int length)
        {
            if (string.IsNullOrEmpty(s) || length <= 0) return "";
            if (length >= s.Length) return s;
            if (char.IsHighSurrogate(s[length - 1])) length--;
            return s.Substring(0, length);
        }

        /// <summary>
        /// The text as it is when measure says it fits width; otherwise the longest start of it
        /// that fits with "…" after it. Empty when not even "…" fits.
        /// </summary>
        internal static string Fit(string text, float width, Func<string, float> measure)
        {
            if (string.IsNullOrEmpty(text) || measure(text) <= width) return text ?? "";
            int lo = 0, hi = text.Length - 1;
            while (lo < hi)
            {
                int mid = (lo + hi + 1) / 2;
                if (measure(Cut(text, mid).TrimEnd() + "…") <= width) lo = mid;
                else hi = mid - 1;
            }
            string fitted = Cut(text, lo).TrimEnd() + "…";
            return measure(fitted) <= width ? fitted : "";
        }
    }
}

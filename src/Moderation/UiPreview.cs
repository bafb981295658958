using System.Diagnostics;
using LateJoinPlus.Moderation;
using UnityEngine;

namespace LateJoinPlus.Moderation
{
    /// <summary>
    /// Development-only layout checks; calls to them compile away unless DEVTOOLS is defined.
    /// </summary>
    internal static class UiPreview
    {
        /// <summary>
        /// Conditional also drops evaluation of the arguments when DEVTOOLS is undefined, so
        /// callers pay nothing for building them.
        /// </summary>
        [Conditional("DEVTOOLS")]
        internal static void Report(string what)
        {
        }

        /// <summary>Text that outgrows the area it was measured for.</summary>
        [Conditional("DEVTOOLS")]
        internal static void CheckLabel(Rect r, string plain, GUIStyle style, string where)
        {
        }
    }
}

using UnityEngine;
using LateJoinPlus.Core;

namespace LateJoinPlus.Moderation;

// The keys the little phone games read. The arrows always work; with the
// WASD scheme chosen in the config, W A S D (and E for Ok) work as well.
internal static class PhoneKeys
{
    // True when the config asks for the WASD scheme.
    internal static bool Wasd =>
        ModConfig.PhoneControls != null
        && ModConfig.PhoneControls.Value == ModConfig.PhoneControlScheme.WASD;

    // Each pad's keys for both schemes. The WASD rows keep the arrow keys too.
    private static readonly KeyCode[] UpArrows = { KeyCode.UpArrow };
    private static readonly KeyCode[] DownArrows = { KeyCode.DownArrow };
    private static readonly KeyCode[] LeftArrows = { KeyCode.LeftArrow };
    private static readonly KeyCode[] RightArrows = { KeyCode.RightArrow };
    private static readonly KeyCode[] UpWasd = { KeyCode.UpArrow, KeyCode.W };
    private static readonly KeyCode[] DownWasd = { KeyCode.DownArrow, KeyCode.S };
    private static readonly KeyCode[] LeftWasd = { KeyCode.LeftArrow, KeyCode.A };
    private static readonly KeyCode[] RightWasd = { KeyCode.RightArrow, KeyCode.D };

    /// <summary>
    /// Reads the config on every call, so a scheme change applies from the next lookup.
    /// </summary>
    internal static KeyCode[] Of(Pad pad) => Of(pad, Wasd);

    internal static KeyCode[] Of(Pad pad, bool wasd)
    {
        switch (pad)
        {
            case Pad.Up: return wasd ? UpWasd : UpArrows;
            case Pad.Down: return wasd ? DownWasd : DownArrows;
            case Pad.Left: return wasd ? LeftWasd : LeftArrows;
            case Pad.Right: return wasd ? RightWasd : RightArrows;
            case Pad.Ok: return wasd ? OkWasd : OkArrows;
            // Any other pad reads Space in both schemes, which the legend names as the action key.
            default: return Space;
        }
    }

    // One press of a pad: true on the frame any of its keys went down.
    internal static bool Pressed(Pad pad) => Pressed(pad, Wasd);

    internal static bool Pressed(Pad pad, bool wasd)
    {
        // The arrays are shared statics. Callers must not change them, or every later lookup
        // changes too.
        foreach (KeyCode c in Of(pad, wasd))
            if (UnityEngine.Input.GetKeyDown(c)) return true;
        return false;
    }

    // The legend line that names the controls of the current scheme.
    internal static string Legend => Wasd
        ? L.T("W A S D steer, Space acts, E starts and pauses.")
        : L.T("The arrows steer, Space acts, Enter starts and pauses.");

    /// <summary>
    /// Ok keeps both Enter keys in the WASD scheme and adds E.
    /// </summary>
    private static readonly KeyCode[] OkArrows = { KeyCode.Return, KeyCode.KeypadEnter };
    private static readonly KeyCode[] OkWasd = { KeyCode.Return, KeyCode.KeypadEnter, KeyCode.E };
    private static readonly KeyCode[] Space = { KeyCode.Space };
}

namespace LateJoinPlus.Patches.Late;

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using HarmonyLib;
using LateJoinPlus.Lobby;

// Notes every write of the room's server name, together with who made it.
[HarmonyPatch(typeof(Photon.Realtime.Room), "SetCustomProperties")]
internal static class ServerNameWatchPatch
{
    private static void Prefix(ExitGames.Client.Photon.Hashtable __0)
    {
        try
        {
            // Only writes that carry a string under server_name are noted. Every other property
            // write passes through untouched.
            if (__0 != null && __0.ContainsKey("server_name") && __0["server_name"] is string name)
            {
                RoomNamePrefix.NoteSetHere(name, Caller());
            }
        }
        catch
        {
            // A watch that cannot run must never break the property write it is watching.
        }
    }

    // Up to three frames that are neither this watch nor the property write itself.
    private static string Caller()
    {
        List<string> frames = new();
        // Skips this method's own frame. A null frame array is read as no frames.
        StackFrame[] stack = new StackTrace(1, false).GetFrames() ?? Array.Empty<StackFrame>();
        foreach (StackFrame frame in stack)
        {
            MethodBase method = frame.GetMethod();
            // Frames of the property write itself and of this watch are skipped, so what remains
            // names who asked for the write.
            if (method == null || method.Name.Contains("SetCustomProperties") || method.DeclaringType == typeof(ServerNameWatchPatch))
            {
                continue;
            }

            frames.Add((method.DeclaringType?.Name ?? "?") + "." + method.Name);
            if (frames.Count == 3)
            {
                break;
            }
        }

        // Nearest caller first, joined as "A.b < C.d < E.f". "unknown" when no frame is left.
        return frames.Count > 0 ? string.Join(" < ", frames) : "unknown";
    }
}

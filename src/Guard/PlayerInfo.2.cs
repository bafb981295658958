using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using LateJoinPlus.Core;

namespace LateJoinPlus.Guard;

// What each player announced about themselves: their late-join mod, whether they carry GameTools,
// their host/mod/mute/cheat status.
internal static class PlayerInfo
{
    // The player's late-join mod: from the handshake, or else from their player property keys.
    internal static string LateJoinMod(int actor)
    {
        string hs = Join.Handshake.ModOf(actor);
        if (hs != null) return hs;
        var h = Props(actor);
        if (h == null) return null;
        // LateJoinNow publishes its version under this key, so it is read before the generic scan.
        if (h.TryGetValue("LateJoinNow.Version", out object v)) return "LateJoinNow " + v;
        // Any key naming a late-join mod: its first segment before '.' or '_' is the mod's name.
        foreach (object k in h.Keys)
            if (k is string s
                && (s.IndexOf("latejoin", System.StringComparison.OrdinalIgnoreCase) >= 0
                    || s.IndexOf("laterepo", System.StringComparison.OrdinalIgnoreCase) >= 0))
                return s.Split('.', '_')[0];
        return null;
    }

    // Any GT_* player property means GameTools, unless it carries this mod's lock mark.
    internal static bool HasGameTools(int actor)
    {
        var h = Props(actor);
        // Any marked player is reported as not having GameTools, even if other GT_* keys are set.
        if (h == null || h.ContainsKey("ljp.gtlock")) return false; // the GT_* key is our own lock claim, not GameTools
        foreach (object k in h.Keys)
            if (k is string s && s.StartsWith("GT_", System.StringComparison.Ordinal)) return true;
        return false;
    }

    // Short tags for the player list: host/mod/mute/cheat, their late-join mod, GT, and their mod version
    // when it differs from yours.
    internal static string Tags(int actor)
    {
        var parts = new System.Collections.Generic.List<string>();
        var p = Photon.Pun.PhotonNetwork.CurrentRoom?.GetPlayer(actor, false);
        // HOST and MOD exclude each other; the host tag wins.
        if (p != null && p.IsMasterClient) parts.Add("<color=#ffd84a>HOST</color>");
        else if (Moderation.Hub.IsModerator(actor)) parts.Add("<color=#5fd7ff>MOD</color>");
        if (Moderation.CallVoice.IsMuted(actor)) parts.Add("<color=#ff7a7a>MUTED</color>");
        if (CheatRpcFilter.IsCheating(actor)) parts.Add("<color=#ff5a5a>CHEAT</color>");
        string mod = LateJoinMod(actor);
        if (mod != null) parts.Add(ShortMod(mod));
        if (HasGameTools(actor)) parts.Add("GT");
        string theirs = Join.Handshake.VersionOf(actor), mine = Join.Handshake.MyVersion();
        // Version strings are compared exactly, so only identical text counts as the same version.
        if (theirs != null && mine != null && theirs != mine) parts.Add(theirs);
        return parts.Count == 0 ? "" : "  <size=55%><color=#c8d0d8>" + string.Join("  ", parts) + "</color></size>";
    }

    // The player's line: their late-join mod, or 'none'.
    internal static string LateJoinText(int actor)
    {
        return LateJoinMod(actor) ?? L.T("none");
    }

    internal static string ShortMod(string mod)
    {
        // Order matters: "LateJoinPlus" and "LateJoinNow" must be tested before the plain
        // "LateJoin" prefix.
        if (mod.StartsWith("LateJoinPlus", System.StringComparison.OrdinalIgnoreCase)) return "LJ+";
        if (mod.StartsWith("LateJoinNow", System.StringComparison.OrdinalIgnoreCase)) return "LJN";
        if (mod.StartsWith("LateRepo",    System.StringComparison.OrdinalIgnoreCase)) return "LR";
        if (mod.StartsWith("LateJoin", System.StringComparison.OrdinalIgnoreCase)
            || mod.StartsWith("Late Join", System.StringComparison.OrdinalIgnoreCase)) return "LJ";
        // Unknown names are cut to six characters to keep the tag short.
        return mod.Length <= 6 ? mod : mod.Substring(0, 6);
    }

    // The version line: their advertised version, flagged when it's not your own.
    internal static string VersionText(int actor)
    {
        string theirs = Join.Handshake.VersionOf(actor);
        if (theirs != null)
        {
            string mine = Join.Handshake.MyVersion();
            return theirs + " " + (mine != null && theirs != mine ? L.F("(yours: {0})", mine) : L.T("(same as yours)"));
        }
        return L.T("not sent (only players with LateJoinPlus send it)");
    }

    // Their CustomProperties hashtable, or null when they're no longer in the current room.
    private static Hashtable Props(int actor)
    {
        var p = PhotonNetwork.CurrentRoom?.GetPlayer(actor, false);
        return p?.CustomProperties;
    }
}

/*
 * Matches the loaded plugins against a fixed list of known problem mods by plugin ID, and returns
 * each match's name and version with the advice listed for it. An entry with no lower bound
 * matches any version of that mod.
 */
using System;
using System.Collections.Generic;
using BepInEx.Bootstrap;
using LateJoinPlus.Core;

namespace LateJoinPlus.Moderation;

// Loaded mods known to be outdated or to conflict, each with the advice shown for it.
internal static class KnownConflicts
{
    internal static readonly string TooOld = L.N(
        "This version is too old for this game: some of its patches fail. Update it.");
    internal static readonly string OldFixesPlus = L.N(
        "An old copy of R.E.P.O Fixes+. Remove it in r2modman and keep 1.3.10: the old one " +
        "sets off More Shop Items' red conflict warning.");

    static readonly (string guid, string below, string message)[] Listed =
    {
        ("brineno.repo.fixesplus", null, OldFixesPlus),
        ("REPOLib", "4.3.0", TooOld),
        ("ModAuthorA.REPOFidelity", "1.8.2", TooOld),
        ("ModAuthorA.SharedUpgradesPlus", "1.6.2", TooOld),
        ("ModAuthorB.NoItemSpawnLimit", "1.0.9", TooOld),
        ("ModAuthorC.MoreShopItems", "4.3.1", TooOld),
    };

    /// <summary>
    /// A null bound affects every version. Otherwise a missing version or an unparsable bound
    /// counts as unaffected. For example, 4.2.9 against "4.3.0" is affected, and 4.3.0 itself is
    /// not.
    /// </summary>
    internal static bool Affected(Version version, string below) =>
        below == null || version != null && Version.TryParse(below, out var b) && version < b;

    internal static List<(string name, string message)> Found()
    {
        var found = new List<(string, string)>();
        foreach (var (guid, below, message) in Listed)
        {
            // Listed mods that are not loaded are skipped.
            if (!Chainloader.PluginInfos.TryGetValue(guid, out var info)) continue;
            if (Affected(info.Metadata.Version, below))
                found.Add((info.Metadata.Name + " " + info.Metadata.Version, message));
        }
        return found;
    }
}

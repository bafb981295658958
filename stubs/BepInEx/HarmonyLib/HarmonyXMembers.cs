// Stand-in for HarmonyX-only members that Lib.Harmony lacks (Harmony.UnpatchID, Patches.ILManipulators, PatchProcessor.AddILManipulator), handed on to Lib.Harmony.
using System;
using System.Collections.ObjectModel;

namespace HarmonyLib
{
    public static class HarmonyXMembers
    {
        private static readonly ReadOnlyCollection<Patch> None = new ReadOnlyCollection<Patch>(Array.Empty<Patch>());

        extension(Harmony)
        {
            // Removes every patch made under this Harmony ID, and no other.
            public static void UnpatchID(string harmonyID)
            {
                // Lib.Harmony reads a null ID as "everyone", which UnpatchID never means.
                if (string.IsNullOrEmpty(harmonyID)) throw new ArgumentNullException(nameof(harmonyID));
                new Harmony(harmonyID).UnpatchAll(harmonyID);
            }
        }

        extension(Patches patches)
        {
            // Lib.Harmony has no IL manipulators, so a method never carries any.
            public ReadOnlyCollection<Patch> ILManipulators => None;
        }

        extension(PatchProcessor processor)
        {
            public PatchProcessor AddILManipulator(HarmonyMethod ilManipulator) =>
                throw new NotSupportedException("Lib.Harmony cannot apply IL manipulators: " + ilManipulator?.method);
        }
    }
}

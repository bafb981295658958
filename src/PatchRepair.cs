/*
 * Tracks each Harmony patch this plugin applies and reinstalls any that later vanish from their
 * targets. ApplyClass and ApplyPrefix record every patch method, its kind, its owner id and its
 * target in one shared registry. Copies then counts how often a recorded patch appears in
 * Harmony's live patch info, and Present, Missing, AnyMissing, ApplyClass and Restore all decide
 * from that count. Restore reinstalls every entry with zero copies and runs the RestoreRuntime,
 * RestoreListeners and RebuildMenu hooks around that work. CheckAfterStartup is a Unity coroutine
 * that calls Restore once after startup if anything is missing.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;
using Core = LateJoinPlus.Core;

namespace LateJoinPlus;

// Puts back LateJoinPlus's own patches when a mod removes them.
//
// Every patch is registered here the moment it is applied. Only these
// patches are put back, and only the ones that are actually missing.
internal static class PatchRepair
{
    // Static methods declared on the patch class itself.
    private const BindingFlags Methods = BindingFlags.DeclaredOnly | BindingFlags.Static
                                       | BindingFlags.Public | BindingFlags.NonPublic;

    /// <summary>
    /// One recorded patch: the Harmony id that owns it, its kind name, the class declaring it, the
    /// target it patches, and the HarmonyMethod used to reinstall it.
    /// </summary>
    internal sealed class Expected
    {
        internal string Owner;
        internal string Kind;
        internal Type Class;
        internal MethodBase Original;
        internal HarmonyMethod Method;
    }

    /// <summary>
    /// Entries are added but never removed. Remember keeps out duplicates keyed on owner, target,
    /// patch method and kind.
    /// </summary>
    private static readonly List<Expected> Registered = new();

    // Rebuilds the open main menu once patches have been put back.
    internal static Action RebuildMenu;

    // Resyncs the runtime settings before patches are put back.
    internal static Action RestoreRuntime;

    // Puts back listeners that were removed along with the patches.
    internal static Action RestoreListeners;

    internal static int Total => Registered.Count;
    /// <summary>
    /// Each read queries Harmony's patch info for every entry, so this is not cheap.
    /// </summary>
    internal static int Present => Registered.Count(e => Copies(e) > 0);

    /// <summary>
    /// Each line reads like "Namespace.Class.Prefix on Update (owner-id)", listing only entries
    /// with zero copies.
    /// </summary>
    internal static List<string> Missing() => Registered
        .Where(e => Copies(e) == 0)
        .Select(e => e.Class.FullName + "." + e.Method.method.Name
                     + " on " + e.Original.Name + " (" + e.Owner + ")")
        .ToList();

    // ------------------------------------------------------------------
    // REGISTRATION

    internal static void ApplyClass(Harmony harmony, Type type)
    {
        // Only methods declared on this class are seen, so patch methods inherited from a base
        // class are not registered.
        MethodInfo[] methods = type.GetMethods(Methods);

        // Prepare():false means nothing is patched at all, by Harmony or
        // by us.
        MethodInfo prepare = methods.FirstOrDefault(m =>
            m.IsDefined(typeof(HarmonyPrepare), true) || m.Name == "Prepare");
        // A Prepare that takes parameters is ignored here. A parameterless one returning false
        // ends the call before anything is registered, so that class never enters the registry.
        if (prepare != null && prepare.GetParameters().Length == 0
            && !(bool)prepare.Invoke(null, null))
        {
            return;
        }

        // TargetMethods wins over TargetMethod. If neither exists, resolved stays null and each
        // patch method's own target annotation is resolved instead.
        MethodInfo targets = methods.FirstOrDefault(m =>
            m.IsDefined(typeof(HarmonyTargetMethods), true) || m.Name == "TargetMethods");
        MethodInfo target = methods.FirstOrDefault(m =>
            m.IsDefined(typeof(HarmonyTargetMethod), true) || m.Name == "TargetMethod");

        // ToArray runs TargetMethods once, so every patch method in the class reuses the same set
        // of targets.
        IEnumerable<MethodBase> resolved = targets != null
            ? ((IEnumerable)targets.Invoke(null, null)).Cast<MethodBase>().ToArray()
            : target != null ? new[] { (MethodBase)target.Invoke(null, null) } : null;

        HarmonyMethod inherited = HarmonyMethodExtensions.GetMergedFromType(type);
        foreach (MethodInfo method in methods)
        {
            string kind = Kind(method);
            if (kind == null) continue;

            // Class-level attribute data is combined with the method's own. Setting method lets
            // Copies match PatchMethod against it later.
            HarmonyMethod hm = inherited.Merge(HarmonyMethodExtensions.GetMergedFromMethod(method));
            hm.method = method;

            foreach (MethodBase original in resolved ?? new[] { Resolve(hm) })
            {
                Remember(harmony, type, original, hm, kind);
            }
        }

        Expected[] own = Registered
            .Where(e => e.Class == type && e.Owner == harmony.Id)
            .ToArray();
        // If any of this class's patches survive, only the missing ones are installed, so the
        // surviving ones are not applied twice. Otherwise Harmony's class processor applies the
        // whole class.
        if (own.Any(e => Copies(e) > 0))
        {
            // Our patches are still in there; put back exactly the ones
            // that are missing.
            foreach (Expected e in own.Where(e => Copies(e) == 0))
            {
                Install(e);
            }
        }
        else
        {
            // First time, or every one of ours is gone: let Harmony apply
            // the class through its own processor.
            harmony.CreateClassProcessor(type).Patch();
        }
    }

    /// <summary>
    /// Checks in the order shown, and the first hit wins. For example, a method named Postfix that
    /// carries HarmonyPrefix returns "Prefix", because the Prefix pair is tested first. Helpers
    /// such as Prepare return null and are skipped.
    /// </summary>
    private static string Kind(MethodInfo m)
    {
        foreach (var k in new[]
        {
            ("Prefix", typeof(HarmonyPrefix)), ("Postfix", typeof(HarmonyPostfix)),
            ("Transpiler", typeof(HarmonyTranspiler)), ("Finalizer", typeof(HarmonyFinalizer)),
            ("ILManipulator", typeof(HarmonyILManipulator)),
        })
        {
            if (m.Name == k.Item1 || m.IsDefined(k.Item2, true)) return k.Item1;
        }
        return null;
    }

    /// <summary>
    /// A missing methodType becomes the enum default, Normal. Any kind not listed, such as
    /// Enumerator, throws.
    /// </summary>
    private static MethodBase Resolve(HarmonyMethod m) => m.methodType.GetValueOrDefault() switch
    {
        MethodType.Getter       => AccessTools.PropertyGetter(m.declaringType, m.methodName),
        MethodType.Setter       => AccessTools.PropertySetter(m.declaringType, m.methodName),
        MethodType.Constructor  => AccessTools.Constructor(m.declaringType, m.argumentTypes),
        MethodType.StaticConstructor => m.declaringType.TypeInitializer,
        MethodType.Normal       => AccessTools.Method(m.declaringType, m.methodName, m.argumentTypes, null),
        _ => throw new System.NotSupportedException($"Patch target kind: {m.methodType}"),
    };

    private static void Remember(Harmony h, Type type, MethodBase original,
                                 HarmonyMethod method, string kind)
    {
        // A target that cannot be resolved throws here. ApplyClass then stops before Harmony
        // patches that class.
        if (original == null) throw new MissingMethodException($"Patch target for {type.FullName}");

        // Applying the same class or prefix again adds no second entry.
        if (Registered.Any(e => e.Owner == h.Id && e.Original == original
                             && e.Method.method == method.method && e.Kind == kind)) return;

        HarmonyMethod copy = HarmonyMethodExtensions.Clone(method);
        copy.method = method.method;
        Registered.Add(new Expected
        {
            Owner = h.Id, Class = type, Original = original,
            Method = copy, Kind = kind,
        });
    }

    // For a single prefix that is patched outside a patch class.
    internal static void ApplyPrefix(Harmony h, MethodBase original, HarmonyMethod prefix)
    {
        // The prefix is patched only when none of its copies are present, so repeated calls do not
        // stack it. Single finds exactly one entry because Remember deduplicates on these same
        // four keys.
        Remember(h, prefix.method.DeclaringType, original, prefix, "Prefix");
        int copies = Copies(Registered.Single(p => p.Owner == h.Id && p.Original == original
                                                && p.Method.method == prefix.method && p.Kind == "Prefix"));
        if (copies == 0) h.Patch(original, prefix);
    }

    private static void Install(Expected e)
    {
        // The restored patch is created under the recorded owner id, which is what Copies checks.
        PatchProcessor pp = new Harmony(e.Owner).CreateProcessor(e.Original);
        switch (e.Kind)
        {
            case "Prefix":        pp.AddPrefix(e.Method);        break;
            case "Postfix":       pp.AddPostfix(e.Method);       break;
            case "Transpiler":    pp.AddTranspiler(e.Method);    break;
            case "Finalizer":     pp.AddFinalizer(e.Method);     break;
            case "ILManipulator": pp.AddILManipulator(e.Method); break;
        }
        pp.Patch();
    }

    internal static int Copies(Expected e)
    {
        HarmonyLib.Patches info = Harmony.GetPatchInfo(e.Original);
        // No patch info, or an info that does not list this owner, counts as zero copies.
        if (info == null || !info.Owners.Contains(e.Owner)) return 0;
        // The final branch serves ILManipulator, the only kind left.
        IEnumerable<Patch> mine = (e.Kind == "Prefix" ? info.Prefixes
                         : e.Kind == "Postfix"        ? info.Postfixes
                         : e.Kind == "Transpiler"     ? info.Transpilers
                         : e.Kind == "Finalizer"      ? info.Finalizers
                         :                              info.ILManipulators)
                        .Where(p => p.owner == e.Owner && p.PatchMethod == e.Method.method);
        // The count can exceed one if the same method was applied more than once.
        return mine.Count();
    }

    // ------------------------------------------------------------------
    // PUTTING THEM BACK

    internal static int Restore(string mod = null)
    {
        // Runtime settings first.
        try { RestoreRuntime?.Invoke(); }
        catch (System.Exception ex) { Core.Log.Warn($"Couldn't restore runtime settings: {ex.Message}"); }

        int restored = 0;
        // The snapshot is iterated, and grouping keeps each class's entries together.
        foreach (var group in Registered.ToArray().GroupBy(e => e.Class))
        {
            foreach (Expected e in group.Where(e => Copies(e) == 0))
            {
                try
                {
                    Install(e);
                    // restored counts only an entry that ends up with exactly one copy. Any other
                    // count is logged instead.
                    if (Copies(e) == 1) restored++;
                    else Core.Log.Warn($"Patch still missing: {e.Class.FullName}.{e.Method.method.Name}");
                }
                catch (System.Exception ex)
                {
                    Core.Log.Warn($"Couldn't put back {e.Class.FullName}: {ex.Message}");
                }
            }
        }

        // A named mod always gets an info line, even for zero. With no name, a warning appears
        // only when something was restored, listing the distinct plugin file names.
        if (mod != null) Core.Log.Info($"Put back {restored} of LateJoinPlus's patches that {mod} had removed.");
        else if (restored > 0)
            Core.Log.Warn($"Put back {restored} missing patches from {typeof(Plugin).Assembly.GetName().Name}.dll. The remover is unknown. Loaded plugin assemblies: {string.Join(", ", BepInEx.Bootstrap.Chainloader.PluginInfos.Values.Select(p => Path.GetFileName(p.Location)).Distinct())}.");

        try
        {
            RestoreListeners?.Invoke();
            // The menu is rebuilt when something was restored or a mod was named, even if nothing
            // came back.
            if (restored > 0 || mod != null) RebuildMenu?.Invoke();
        }
        catch (System.Exception ex) { Core.Log.Warn($"Couldn't restore the open main menu: {ex.Message}"); }
        return restored;
    }

    internal static bool AnyMissing => Registered.Any(e => Copies(e) == 0);

    // Runs whether or not any mod announces itself: checks once after
    // startup and puts back whatever is missing.
    internal static IEnumerator CheckAfterStartup()
    {
        // The real-time wait ignores Time.timeScale. After ten seconds it polls every second while
        // Waiting returns true, and a null Waiting adds no wait.
        yield return new WaitForSecondsRealtime(10f);
        while (Waiting?.Invoke() ?? false)
        {
            yield return new WaitForSecondsRealtime(1f);
        }
        // Restore runs without a mod name, so it takes the unknown-remover logging path.
        if (AnyMissing) Restore();
    }

    // True while the startup check should keep waiting.
    internal static Func<bool> Waiting;
}

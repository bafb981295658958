using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using LateJoinPlus.Core;
using UnityEngine;

namespace LateJoinPlus.Moderation
{
    /// <summary>
    /// Builds the extra text added to the game's in-game bug report.
    ///
    /// What it adds: 
    /// 1. the patch owners of the methods named in the console's errors, 
    /// 2. load/order problems it found, 
    /// 3. plugins that are present but not running, and installed patchers. 
    /// No save file, save location, account, or user data.
    /// </summary>
    internal static class BugReportSetup
    {
        private const int MaxSeveral = 14000;
        private const int MaxNamed = 12;

        /// <summary>
        /// The author's published plugin GUIDs, which may be named in a report.
        /// </summary>
        private static readonly HashSet<string> PublicGuids = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "brineno.repo.latejoinplus", "brineno.repo.fixes", "brineno.repo.fixesplus",
            "brineno.repo.hoverhauler", "brineno.repo.adminmenubuttonfix", "brineno.repo.mapsyncfix",
            "brineno.repo.lobbyguard"
        };

        /// <summary>
        /// The author's published package folder names, which may be named in a report.
        /// </summary>
        private static readonly HashSet<string> PublicPackages = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "LateJoinPlus", "REPO_Fixes_Antispam_Latency_Fix", "HoverHauler", "AdminMenuButtonPositionFix",
            "LatejoinMapSyncFix", "LobbyGuard", "Enhanced_Repo_PLUS"
        };

        private static readonly Regex AuthorIds = new Regex(@"brineno\.[\w.]+|BrineNo-[\w]+", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        private static readonly Regex Patched = new Regex(@"DMD<(?:[\w.+`]*\.)?(?<type>[\w+`]+)::(?<method>[\w`]+)>", RegexOptions.CultureInvariant);
        private static readonly Regex Ambiguous = new Regex(@"class=(?:[\w.+`]*\.)?(?<type>[\w+`]+), methodname=(?<method>[\w`]+)", RegexOptions.CultureInvariant);
        private static readonly Regex FailedPatch = new Regex(@"Failed to patch .*?(?:[\w.+`]*\.)?(?<type>[\w+`]+)::(?<method>[\w`]+)\s*\(", RegexOptions.CultureInvariant);

        /// <summary>
        /// Whether this plugin's GUID belongs to the author but is not one of the published ones.
        /// </summary>
        internal static bool PrivateGuid(string guid)
        {
            // A GUID is private when it starts with "brineno." and is neither a published GUID
            // nor a sub-id of one. For example "brineno.repo.fixes.extra" is public because it
            // starts with "brineno.repo.fixes.", while any other "brineno." id is private.
            return (guid ?? "").StartsWith("brineno.", StringComparison.OrdinalIgnoreCase) && !PublicGuids.Any(id => string.Equals(guid, id, StringComparison.OrdinalIgnoreCase) || guid.StartsWith(id + ".", StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// The names, assemblies and locations that are kept out of the report.
        /// </summary>
        internal sealed class Privacy
        {
            /// <summary>
            /// Records an unpublished package folder and the names of its dlls.
            /// </summary>
            internal void Package(string package, IEnumerable<string> dlls)
            {
                if (PublicPackages.Contains(package))
                {
                    return;
                }
                Names.Add(package);
                // A name written with spaces in place of underscores is caught as well.
                Names.Add(package.Replace('_', ' '));
                foreach (var file in dlls)
                {
                    Name(System.IO.Path.GetFileNameWithoutExtension(file));
                }
            }

            internal void Name(string name)
            {
                if (!string.IsNullOrEmpty(name))
                {
                    Names.Add(name);
                }
            }

            /// <summary>
            /// Whether the text names something that is kept out of the report.
            /// </summary>
            internal bool Detail(string text)
            {
                text = text ?? "";
                foreach (Match match in AuthorIds.Matches(text))
                {
                    // The id pattern can take in a sentence's closing period, so "brineno.x." is
                    // checked as "brineno.x".
                    var id = match.Value.TrimEnd('.');
                    var private_ = id.StartsWith("BrineNo-", StringComparison.OrdinalIgnoreCase)
                        ? !PublicPackages.Contains(id.Substring("BrineNo-".Length))
                        : PrivateGuid(id);
                    if (private_)
                    {
                        return true;
                    }
                }
                // This is a case-insensitive substring test, so a short recorded name hides every
                // text that contains it anywhere.
                return Names.Any(name => text.IndexOf(name, StringComparison.OrdinalIgnoreCase) >= 0);
            }

            /// <summary>
            /// Whether a patch's owner or the assembly declaring its method is kept out of the report.
            /// </summary>
            internal bool PatchPrivate(Patch patch)
            {
                return Detail(patch.owner) || AssemblyPrivate(patch.PatchMethod?.DeclaringType?.Assembly);
            }

            /// <summary>
            /// Whether the assembly is one of the recorded ones, by identity or by location.
            /// </summary>
            internal bool AssemblyPrivate(Assembly assembly)
            {
                if (assembly == null)
                {
                    return false;
                }
                if (Assemblies.Contains(assembly))
                {
                    return true;
                }
                try
                {
                    // Dynamic assemblies have no location and throw here, so they can only match
                    // by identity.
                    return Locations.Contains(assembly.Location);
                }
                catch (NotSupportedException)
                {
                    return false;
                }
            }

            internal readonly HashSet<string> Names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            internal readonly HashSet<Assembly> Assemblies = new HashSet<Assembly>();
            internal readonly HashSet<string> Locations = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// This is rebuilt on every call, scanning loaded plugins and the plugin folder tree each
        /// time.
        /// </summary>
        private static Privacy Snapshot()
        {
            var privacy = new Privacy();
            foreach (var plugin in Chainloader.PluginInfos.Values)
            {
                if (PrivateGuid(plugin.Metadata?.GUID))
                {
                    privacy.Name(plugin.Metadata.Name);
                    privacy.Name(System.IO.Path.GetFileNameWithoutExtension(plugin.Location));
                    if (!string.IsNullOrEmpty(plugin.Location))
                    {
                        privacy.Locations.Add(plugin.Location);
                    }
                    if (plugin.Instance != null)
                    {
                        privacy.Assemblies.Add(plugin.Instance.GetType().Assembly);
                    }
                }
            }
            if (System.IO.Directory.Exists(Paths.PluginPath))
            {
                // Folders are found at any depth. The search pattern guarantees the prefix that
                // the Substring below removes.
                foreach (var folder in System.IO.Directory.GetDirectories(Paths.PluginPath, "BrineNo-*", System.IO.SearchOption.AllDirectories))
                {
                    var package = System.IO.Path.GetFileName(folder).Substring("BrineNo-".Length);
                    privacy.Package(package, System.IO.Directory.GetFiles(folder, "*.dll", System.IO.SearchOption.AllDirectories));
                }
            }
            return privacy;
        }

        /// <summary>
        /// Whether the text names something that is kept out of the report.
        /// </summary>
        internal static bool PrivateDetail(string text)
        {
            return Snapshot().Detail(text);
        }

        internal static string Scrub(string text)
        {
            // This runs last over the whole report, so plugin names and dependency errors are
            // rewritten as well.
            return (text ?? "").Replace("Exception", "Excep.").Replace("[Error", "(Error").Replace("[Fatal", "(Fatal");
        }

        /// <summary>
        /// The text added to the report. A failure while building it is only logged locally.
        /// </summary>
        internal static string Text(string log)
        {
            var text = new StringBuilder();
            try
            {
                var privacy = Snapshot();
                text.Append("BepInEx: ").Append(typeof(Paths).Assembly.GetName().Version).Append('\n');
                AppendPatchers(text, privacy);
                AppendNotStarted(text, privacy);
                // Failed-patch and ambiguous-match lines feed the "Patches that failed" list.
                // Stack frames naming patched methods only feed the patch map.
                var failed = Targets(log, privacy, FailedPatch, Ambiguous);
                var inErrors = Targets(log, privacy, Patched);
                // these come before the map, which is long and would push them off the end
                if (failed.Count > 0)
                {
                    // Names are sorted ordinally and at most 12 are shown. With 15 names, 12
                    // appear followed by " +3".
                    text.Append("Patches that failed: ")
                        .Append(string.Join(", ", failed.OrderBy(n => n, StringComparer.Ordinal).Take(MaxNamed)))
                        .Append(failed.Count > MaxNamed ? " +" + (failed.Count - MaxNamed) : "")
                        .Append('\n');
                }
                foreach (var (what, note) in KnownConflicts.Found())
                {
                    text.Append("Known problem: ").Append(what).Append(": ").Append(note).Append('\n');
                }
                AppendPatchMap(text, inErrors, failed, privacy);
            }
            catch (Exception e)
            {
                // Sections appended before the failure stay in the returned text.
                Log.Debug("Report setup details: " + e.Message);
            }
            return Scrub(text.ToString());
        }

        private static void AppendPatchers(StringBuilder text, Privacy privacy)
        {
            var folder = Paths.PatcherPluginPath;
            if (!System.IO.Directory.Exists(folder))
            {
                return;
            }
            // The full path is tested, so a private name in any folder on the path drops the dll.
            // The line is written even when no patchers remain.
            var names = System.IO.Directory.GetFiles(folder, "*.dll", System.IO.SearchOption.AllDirectories)
                .Where(n => !privacy.Detail(n)).Select(System.IO.Path.GetFileNameWithoutExtension)
                .OrderBy(n => n, StringComparer.Ordinal);
            text.Append("Patchers: ").Append(string.Join(", ", names)).Append('\n');
        }

        private static void AppendNotStarted(StringBuilder text, Privacy privacy)
        {
            // A null Instance means the plugin was loaded but not started.
            foreach (var plugin in Chainloader.PluginInfos.Values.Where(p => p.Instance == null && !PrivateGuid(p.Metadata.GUID)))
            {
                text.Append("Didn't start: ").Append(plugin.Metadata.Name).Append(' ').Append(plugin.Metadata.Version).Append('\n');
            }
            foreach (var error in Chainloader.DependencyErrors ?? new List<string>())
            {
                if (!privacy.Detail(error))
                {
                    // Newlines are flattened so each error stays on one report line.
                    text.Append("Didn't load: ").Append(error.Replace('\n', ' ')).Append('\n');
                }
            }
        }

        /// <summary>
        /// The methods named in the console's lines, as "bare class.method".
        /// </summary>
        private static HashSet<string> Targets(string log, Privacy privacy, params Regex[] patterns)
        {
            // Ordinal set, so an error repeated across many log lines gives one entry.
            var names = new HashSet<string>(StringComparer.Ordinal);
            // only lines that can match are run through the patterns, which keeps this cheap on long logs
            foreach (var line in (log ?? "").Split('\n'))
            {
                // The class may be written as its full name, so the patterns strip it back to the bare name.
                if (line.IndexOf("DMD<", StringComparison.Ordinal) >= 0 ||
                    line.IndexOf("methodname=", StringComparison.Ordinal) >= 0 ||
                    line.IndexOf("Failed to patch", StringComparison.Ordinal) >= 0)
                {
                    // Every pattern is tried, so one line can add more than one name.
                    foreach (var pattern in patterns)
                    {
                        var match = pattern.Match(line);
                        // Only the matched text is checked for privacy, not the rest of the line.
                        if (match.Success && !privacy.Detail(match.Value))
                        {
                            // This "Type.Method" form is compared with the key built from
                            // the declaring type's name in the patch map.
                            names.Add(match.Groups["type"].Value + "." + match.Groups["method"].Value);
                        }
                    }
                }
            }
            return names;
        }

        /// <summary>
        /// The type's bare name, with any outer classes joined by '+' as the log writes them.
        /// </summary>
        private static string TypeKey(Type type)
        {
            var name = type.Name;
            for (var outer = type.DeclaringType; outer != null; outer = outer.DeclaringType)
            {
                name = outer.Name + "+" + name;
            }
            return name;
        }

        private static void Add(List<string> owners, IEnumerable<Patch> patches, string how, Privacy privacy)
        {
            foreach (var patch in patches ?? Enumerable.Empty<Patch>())
            {
                if (!privacy.PatchPrivate(patch))
                {
                    // The " (kind)" suffix is what the patch map later strips with LastIndexOf("
                    // (").
                    owners.Add(patch.owner + " (" + how + ")");
                }
            }
        }

        /// <summary>
        /// One method with its distinct patch owners.
        /// </summary>
        internal static string Describe(string method, List<string> owners)
        {
            // Distinct removes exact duplicates only, so one owner with two kinds appears twice.
            return method + ": " + string.Join(", ", owners.Distinct());
        }

        /// <summary>
        /// Lists who patches the methods named in the errors, then the game methods patched by several owners.
        /// </summary>
        private static void AppendPatchMap(StringBuilder text, HashSet<string> inErrors, HashSet<string> failed, Privacy privacy)
        {
            // the most contested methods are what is interesting when there is not room for them all,
            // and a list of every patched method in the game is not what anyone asked for
            var contested = new List<(string line, int count)>();
            var matched = new List<string>();
            // Both sets are merged here, so which set a name came from does not change this
            // section.
            var wanted = new HashSet<string>(inErrors.Concat(failed), StringComparer.Ordinal);
            foreach (var method in Harmony.GetAllPatchedMethods())
            {
                var info = Harmony.GetPatchInfo(method);
                // Methods declared in a private assembly or on a private type are left out
                // entirely, along with their owners.
                if (info == null || method.DeclaringType == null || privacy.AssemblyPrivate(method.DeclaringType.Assembly) || privacy.Detail(method.DeclaringType.FullName))
                {
                    continue;
                }
                var owners = new List<string>();
                Add(owners, info.Transpilers, "transpiler", privacy);
                // IL manipulators are reported and counted as transpilers.
                Add(owners, info.ILManipulators, "transpiler", privacy);
                // This is counted before prefixes, postfixes and finalizers are added, so it
                // counts distinct transpiler and IL-manipulator owners only. Owners "a
                // (transpiler)", "a (transpiler)" and "b (transpiler)" give 2.
                var transpilers = owners.Select(o => o.Substring(0, o.LastIndexOf(" (", StringComparison.Ordinal))).Distinct().Count();
                Add(owners, info.Prefixes, "prefix", privacy);
                Add(owners, info.Postfixes, "postfix", privacy);
                Add(owners, info.Finalizers, "finalizer", privacy);
                var key = TypeKey(method.DeclaringType) + "." + method.Name;
                // This happens when every patch on the method is private.
                if (owners.Count == 0)
                {
                    continue;
                }
                // Remove keeps a found name out of the "no patch on it now" list. It also means
                // that when overloads share a bare name, only the first one seen is listed.
                if (wanted.Remove(key))
                {
                    matched.Add(Describe(key, owners));
                }
                // Each owner's " (kind)" suffix is stripped, so one mod with both a prefix and a
                // postfix counts once. A method is listed only when two or more distinct owners
                // remain.
                if (owners.Select(o => o.Substring(0, o.LastIndexOf(" (", StringComparison.Ordinal))).Distinct().Count() >= 2)
                {
                    contested.Add((Describe(key, owners), transpilers));
                }
            }
            // the methods in this log's errors first, then the most transpiled methods
            if (matched.Count > 0 || wanted.Count > 0)
            {
                text.Append("Who patches the methods in this log's errors:\n");
                // Found and not-found names are each capped at 12, with no count of the rest.
                foreach (var line in matched.OrderBy(n => n, StringComparer.Ordinal).Take(MaxNamed))
                {
                    text.Append("  ").Append(line).Append('\n');
                }
                foreach (var line in wanted.OrderBy(n => n, StringComparer.Ordinal).Take(MaxNamed))
                {
                    text.Append("  ").Append(line).Append(": no patch on it now\n");
                }
            }
            // The count covers all contested methods, including those cut by the budget below.
            text.Append("Game methods several mods patch (").Append(contested.Count).Append("):\n");
            var spent = 0;
            var shown = 0;
            foreach (var (line, _) in contested.OrderByDescending(s => s.count).ThenBy(s => s.line, StringComparer.Ordinal))
            {
                // The budget counts line text only, not the indent or newline. Lines of 5000, 6000
                // and 4000 chars reach 15000 > 14000, so the third stops the loop and no later
                // line is tried, however short.
                if (spent + line.Length > MaxSeveral)
                {
                    break;
                }
                text.Append("  ").Append(line).Append('\n');
                spent += line.Length;
                shown++;
            }
            if (shown < contested.Count)
            {
                text.Append("  (").Append(contested.Count - shown).Append(" more left out)\n");
            }
        }
    }
}

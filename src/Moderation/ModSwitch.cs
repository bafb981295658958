/*
 * Switches a loaded plugin off at runtime through reflection. It removes the plugin's Harmony
 * patches and disables, quiets and destroys its components. It also strips delegates that point
 * into its assembly from static fields, scene components, config entries, Unity's before-render
 * list, scene events, Photon clients and this plugin's own static events. Off starts the work
 * through StopRuntime, which records the assembly in Disabled; later Sweep calls from Tick, scene
 * loads, Photon start-up and a delayed coroutine then repeat the stop. Every step runs inside
 * Attempt, so a failure goes into the shared Stopped report instead of ending the run, and
 * RepairNow then restores this plugin's own patches and switches.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Bootstrap;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using Photon.Voice;
using Photon.Voice.Unity;
using UnityEngine;
using LateJoinPlus.Core;
using LateJoinPlus.Join;
using Hashtable = ExitGames.Client.Photon.Hashtable;
using Player = Photon.Realtime.Player;

namespace LateJoinPlus.Moderation
{
    // Turns another mod off for this game, without guessing from its source.
    //
    // The runtime scan is field-shaped, not mod-shaped: static callbacks and
    // callback containers, static Steam callbacks and call results, static
    // timers/threads, Unity's before-render list, scene callbacks, plugin
    // components and Config callbacks. Components are stopped in guarded
    // stages.
    internal static class ModSwitch
    {
        /// <summary>
        /// Compares by object identity and hashes with RuntimeHelpers.GetHashCode, so objects that
        /// override Equals, such as delegates (equal when target and method match) or collections,
        /// are still tracked as separate instances in the seen and resource sets.
        /// </summary>
        private sealed class ReferenceComparer : IEqualityComparer<object>
        {
            internal static readonly ReferenceComparer Instance = new ReferenceComparer();
            public bool Equals(object x, object y) { return ReferenceEquals(x, y); }
            public int GetHashCode(object obj)
            {
                return System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(obj);
            }
        }

        /// <summary>
        /// DeclaredOnly means GetFields returns only the fields a type declares itself, so any code
        /// that needs inherited fields walks BaseType on its own, as DropObjectCallbacks,
        /// DropInvokableCall and the Unity event branch do.
        /// </summary>
        private const BindingFlags Members = BindingFlags.Public | BindingFlags.NonPublic
            | BindingFlags.Static | BindingFlags.Instance | BindingFlags.DeclaredOnly;

        /// <summary>
        /// An assembly's presence here is what marks its plugin as switched off: Sweep re-stops
        /// every key, and IsStopped searches the values, which may be null when StopRuntime was
        /// called without plugin info.
        /// </summary>
        private static readonly Dictionary<Assembly, PluginInfo> Disabled = new Dictionary<Assembly, PluginInfo>();
        /// <summary>
        /// Captured by Remember while the plugin instance still exists, so the config's callbacks
        /// can still be cleared on later sweeps after the component has been destroyed.
        /// </summary>
        private static readonly Dictionary<Assembly, ConfigFile> Configs = new Dictionary<Assembly, ConfigFile>();

        /// <summary>
        /// Per referenced assembly, the static callback-storage fields found by one full type scan;
        /// only the field list is cached, and field values are read fresh on every sweep.
        /// </summary>
        private static readonly Dictionary<Assembly, FieldInfo[]> PublishedFields =
            new Dictionary<Assembly, FieldInfo[]>();
        /// <summary>
        /// Per runtime type, the instance callback-storage fields along its whole BaseType chain,
        /// filled on first use by DropObjectCallbacks.
        /// </summary>
        private static readonly Dictionary<Type, FieldInfo[]> InstanceCallbackFields =
            new Dictionary<Type, FieldInfo[]>();
        /// <summary>
        /// Found by name, so it can be null; list entries are then handled only as delegates or
        /// nested containers.
        /// </summary>
        private static readonly Type InvokableCall = typeof(UnityEngine.Events.UnityEventBase).Assembly
            .GetType("UnityEngine.Events.BaseInvokableCall");
        /// <summary>
        /// Disposed stored resources and stopped voice peers, by identity, so later sweeps neither
        /// stop them twice nor count them again.
        /// </summary>
        private static readonly HashSet<object> StoppedResources = new HashSet<object>(ReferenceComparer.Instance);
        /// <summary>
        /// The joined problem text from the last sweep of each assembly; Sweep logs only when that
        /// text differs, so an unchanged problem is not logged every five seconds.
        /// </summary>
        private static readonly Dictionary<Assembly, string> LastProblems = new Dictionary<Assembly, string>();
        /// <summary>
        /// Destroy takes effect later, so info.Instance can still look alive on the next sweep;
        /// this set stops the same instance from being queued and counted twice.
        /// </summary>
        private static readonly HashSet<MonoBehaviour> DestructionQueued = new HashSet<MonoBehaviour>();

        // Behaviours whose coroutines have been stopped once, so later sweeps
        // don't count them again.
        private static readonly HashSet<MonoBehaviour> Quiesced = new HashSet<MonoBehaviour>();

        /// <summary>
        /// A report for one stop run: the counters hold what that run changed and Problems holds
        /// the failed steps written by Attempt. The same type also serves as the running total per
        /// assembly in Totals.
        /// </summary>
        internal sealed class Stopped
        {
            internal readonly List<string> Problems = new List<string>();
            internal int Patches, Plugins, Behaviours, Coroutines, Voices, Targets;

            internal int Delegates, Properties, Invokes, Resources;
            /// <summary>
            /// Null on the first run for an assembly; from the second run on, RecordStop fills it
            /// with the totals text from before this run.
            /// </summary>
            internal string Earlier;
            /// <summary>
            /// Only the counters count, not Problems or Earlier; a sweep that changes nothing but
            /// hits a new failure has Changed false, and Sweep logs it through its own problem-text
            /// check instead.
            /// </summary>
            internal bool Changed
            {
                get
                {
                    return Patches + Plugins + Behaviours + Coroutines + Voices + Targets + Delegates + Properties + Invokes
                        + Resources > 0;
                }
            }
            public override string ToString()
            {
                return Patches + " patch(es) removed, " + Plugins + " plugin(s) marked for destruction, "
                    + Behaviours + " behaviour(s) disabled, "
                    + Coroutines + " first coroutine-stop call(s), "
                    + Invokes + " behaviour(s) with invokes cancelled, "
                    + Voices + " voice connection(s) disconnected, "
                    + Targets + " Photon target(s)"
                    + ", " + Delegates + " delegate(s) removed"
                    + ", " + Properties + " player property(s) cleared"
                    + ", " + Resources + " resource stop/disposal call(s)"
                    + (Earlier == null ? "" : "; earlier stops this session: " + Earlier)
                    + (Problems.Count == 0 ? "" : "; incomplete: " + string.Join("; ", Problems.ToArray()));
            }
        }

        /// <summary>
        /// When some types fail to load, GetTypes throws ReflectionTypeLoadException; e.Types holds
        /// the types that did load and null for the rest, so the loaded ones are kept and the scan
        /// goes on.
        /// </summary>
        private static Type[] ReadTypes(Assembly assembly)
        {
            try { return assembly.GetTypes(); }
            catch (ReflectionTypeLoadException e)
            {
                return e.Types.Where(t => t != null).ToArray();
            }
        }

        // Delegates, Unity events, and arrays or generic collections of them.
        private static bool CallbackStorage(Type type, int depth = 0)
        {
            // A delegate or Unity event is storage by itself; any other type counts only when it
            // contains one within four levels of arrays or generic collections.
            if (typeof(Delegate).IsAssignableFrom(type)) return true;
            if (typeof(UnityEngine.Events.UnityEventBase).IsAssignableFrom(type)) return true;
            // The depth cap ends the recursion, e.g. Dictionary<string, List<Action>> is found at
            // depth 2 (Action inside List), while nesting deeper than four levels is treated as no
            // storage.
            if (depth >= 4) return false;
            if (type.IsArray) return CallbackStorage(type.GetElementType(), depth + 1);
            // Only generic enumerables qualify, so string, ArrayList and other non-generic
            // collections are never counted, even though they are IEnumerable.
            return typeof(IEnumerable).IsAssignableFrom(type) && type.IsGenericType
                && type.GetGenericArguments().Any(t => CallbackStorage(t, depth + 1));
        }

        // Static callback storage in every assembly the mod references, callback
        // fields on scene components, and the mod's config entries.
        private static void DropPublishedHooks(Assembly code, Stopped stopped)
        {
            // This plugin's own assembly is never treated as a mod to strip, and a null assembly
            // has nothing to find.
            if (code == null || code == typeof(Plugin).Assembly) return;
            // Shared by every step of this call, so a container or object reachable from several
            // fields is walked only once.
            var seen = new HashSet<object>(ReferenceComparer.Instance);
            // Assembly names from the mod's metadata; only these assemblies are scanned for static
            // storage, matched by simple name.
            var referenced = new HashSet<string>(code.GetReferencedAssemblies().Select(a => a.Name));
            foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                string name = assembly.GetName().Name;
                // Framework, Mono and Harmony assemblies are skipped, as is the mod's own
                // assembly, which StopStoredResources covers for its stored resources.
                if (!referenced.Contains(name) || assembly == code || name == "mscorlib" || name == "netstandard"
                    || name == "System" || name.StartsWith("System.", StringComparison.Ordinal)
                    || name.StartsWith("Mono.", StringComparison.Ordinal) || name == "0Harmony")
                    continue;
                Attempt(stopped, "find published callbacks in " + name, () =>
                {
                    FieldInfo[] fields;
                    // The type scan runs once per assembly; later sweeps reuse the cached field
                    // list.
                    if (!PublishedFields.TryGetValue(assembly, out fields))
                    {
                        // Open generic types are left out because their fields cannot be read
                        // without type arguments, and SafeToRead leaves out game types that have
                        // static constructors.
                        fields = ReadTypes(assembly)
                            .Where(t => !t.ContainsGenericParameters && SafeToRead(t))
                            .SelectMany(t =>
                            {
                                // A type whose field types cannot be resolved throws here; it is
                                // treated as having no fields instead of failing the whole
                                // assembly.
                                try { return t.GetFields(Members); }
                                catch { return new FieldInfo[0]; }
                            })
                            .Where(f => f.IsStatic && !f.IsLiteral && CallbackStorage(f.FieldType))
                            .ToArray();
                        PublishedFields[assembly] = fields;
                    }
                    foreach (var field in fields)
                    {
                        // Each field gets its own Attempt, so one unreadable or read-only field
                        // does not stop the rest of the assembly from being cleaned.
                        Attempt(stopped, "remove published callback " + field.DeclaringType.FullName + "." + field.Name,
                            () => DropCallbackField(field, null, code, stopped, seen));
                    }
                });
            }
            Attempt(stopped, "find scene callback owners", () =>
            {
                // FindObjectsOfTypeAll also returns inactive objects, prefabs and assets; the
                // scene.IsValid check keeps only components that live in a loaded scene.
                foreach (var behaviour in Resources.FindObjectsOfTypeAll<MonoBehaviour>())
                {
                    Attempt(stopped, "inspect scene callback owner", () =>
                    {
                        if (behaviour != null && behaviour.gameObject.scene.IsValid())
                            DropObjectCallbacks(behaviour, code, stopped, seen);
                    });
                }
            });
            ConfigFile config;
            // Present only after Remember has captured the plugin's config file.
            if (Configs.TryGetValue(code, out config))
            {
                Attempt(stopped, "remove config callbacks", () =>
                {
                    DropObjectCallbacks(config, code, stopped, seen);
                    // Each config entry is walked as well as the file itself, because change
                    // handlers can be attached to either one.
                    foreach (var entry in config)
                        DropObjectCallbacks(entry.Value, code, stopped, seen);
                });
            }
            // These two run on every deep pass, after the reference scan, and neither depends on
            // the other.
            DropBeforeRender(code, stopped);
            StopStoredResources(code, stopped);
        }

        /// <summary>
        /// Reaches Unity's internal before-render helper by name; its static list fields hold order
        /// entries, each with a delegate field for the callbacks.
        /// </summary>
        private static void DropBeforeRender(Assembly code, Stopped stopped)
        {
            Type helper = typeof(Application).Assembly.GetType("UnityEngine.BeforeRenderHelper");
            if (helper == null)
            {
                // A Unity build without this helper is reported as a problem rather than skipped
                // silently.
                stopped.Problems.Add("Unity before-render callback storage unavailable");
                return;
            }
            foreach (var field in helper.GetFields(Members)
                .Where(f => f.IsStatic && typeof(IList).IsAssignableFrom(f.FieldType)))
            {
                Attempt(stopped, "remove before-render callbacks", () =>
                {
                    var list = field.GetValue(null) as IList;
                    if (list == null) return;
                    // Walks backwards so RemoveAt never shifts an index that has not been visited
                    // yet.
                    for (int i = list.Count - 1; i >= 0; i--)
                    {
                        object order = list[i];
                        if (order == null) continue;
                        foreach (var callback in order.GetType().GetFields(Members)
                            .Where(f => !f.IsStatic && typeof(Delegate).IsAssignableFrom(f.FieldType)))
                        {
                            var handlers = callback.GetValue(order) as Delegate;
                            if (handlers == null) continue;
                            int count;
                            Delegate rest = WithoutOwned(handlers, code, out count);
                            if (count == 0) continue;
                            // An entry is removed only when all of its handlers were owned and the
                            // list can shrink; otherwise the delegate field is set to what
                            // remains, which is null for a fixed-size list.
                            if (rest == null && !list.IsFixedSize) list.RemoveAt(i);
                            else
                            {
                                callback.SetValue(order, rest);
                                // Written back because the entry may be a struct: GetValue
                                // returned a boxed copy, SetValue changed that box, and only
                                // assigning the box to the list updates the stored entry.
                                list[i] = order;
                            }
                            stopped.Delegates += count;
                            // Only the first delegate field on an entry that held owned handlers
                            // is changed, then the loop moves on to the previous entry.
                            break;
                        }
                    }
                });
            }
        }

        private static void DropObjectCallbacks(object root, Assembly code, Stopped stopped, HashSet<object> seen)
        {
            // Null roots and roots already in seen are skipped, which also stops cycles between
            // objects.
            if (root == null || !seen.Add(root)) return;
            Type type = root.GetType();
            FieldInfo[] fields;
            if (!InstanceCallbackFields.TryGetValue(type, out fields))
            {
                var collected = new List<FieldInfo>();
                // Walks the base types by hand because Members is DeclaredOnly, so callback fields
                // inherited from base classes are found too.
                for (Type level = type; level != null; level = level.BaseType)
                    collected.AddRange(level.GetFields(Members).Where(f => !f.IsStatic && CallbackStorage(f.FieldType)));
                InstanceCallbackFields[type] = fields = collected.ToArray();
            }
            foreach (var field in fields)
            {
                Attempt(stopped, "remove callback " + field.DeclaringType.FullName + "." + field.Name,
                    () => DropCallbackField(field, root, code, stopped, seen));
            }
        }

        // The handlers that stay once every part owned by the mod is taken out.
        // Wrapped delegates are unwrapped and rebuilt around what remains.
        private static Delegate WithoutOwned(Delegate handlers, Assembly code, out int count)
        {
            count = 0;
            Delegate kept = null;
            foreach (var part in handlers.GetInvocationList())
            {
                var inner = part.Target as Delegate;
                // A part whose target is another delegate and whose method is Invoke wraps that
                // delegate, so the inner list is cleaned on its own.
                if (inner != null && part.Method.Name == "Invoke")
                {
                    int removed;
                    Delegate rest = WithoutOwned(inner, code, out removed);
                    Delegate rebuilt = part;
                    // A rebuild is needed only when something was removed and something is left; a
                    // wrapper that had nothing removed is kept as it is.
                    if (removed > 0 && rest != null)
                    {
                        // Binds the same Invoke method to the reduced inner delegate, keeping the
                        // wrapper's delegate type.
                        try { rebuilt = Delegate.CreateDelegate(part.GetType(), rest, part.Method); }
                        catch (ArgumentException)
                        {
                            rebuilt = part;
                            // If the rebuild fails, the old wrapper stays and removed is set to
                            // zero, so the count never claims a removal that did not happen.
                            removed = 0;
                        }
                    }
                    count += removed;
                    // When the whole inner list was owned, rest is null and the wrapper is dropped
                    // entirely.
                    if (rest != null) kept = Delegate.Combine(kept, rebuilt);
                }
                else if (Owns(code, part)) count++;
                else kept = Delegate.Combine(kept, part);
            }
            // Null when every part was removed, which callers use to decide whether an entry can
            // be deleted.
            return kept;
        }

        private static void DropCallbackField(FieldInfo field, object root, Assembly code, Stopped stopped,
            HashSet<object> seen)
        {
            // A delegate field is rewritten in place; any other storage is walked as a container
            // without replacing the field itself.
            if (typeof(Delegate).IsAssignableFrom(field.FieldType))
            {
                DropDelegates(field, root, code, stopped);
                return;
            }
            DropCallbackContainer(field.GetValue(root), code, stopped, seen);
        }

        /// <summary>
        /// The order of checks matters: a type that is both a dictionary and a list is handled only
        /// as a dictionary, and the enumerable and Unity event branches apply only when the earlier
        /// ones do not.
        /// </summary>
        private static void DropCallbackContainer(object value, Assembly code, Stopped stopped, HashSet<object> seen)
        {
            if (value == null || !seen.Add(value)) return;

            var dictionary = value as IDictionary;
            if (dictionary != null)
            {
                // The keys are copied first, because removing or replacing values while
                // enumerating the live key collection would throw.
                foreach (object key in dictionary.Keys.Cast<object>().ToArray())
                {
                    var handlers = dictionary[key] as Delegate;
                    if (handlers != null)
                    {
                        int count;
                        Delegate rest = WithoutOwned(handlers, code, out count);
                        if (count == 0) continue;
                        // A key left with no handlers is removed instead of being set to a null
                        // value.
                        if (rest == null) dictionary.Remove(key);
                        else dictionary[key] = rest;
                        stopped.Delegates += count;
                    }
                    else DropCallbackContainer(dictionary[key], code, stopped, seen);
                }
                return;
            }

            var list = value as IList;
            if (list != null)
            {
                for (int i = list.Count - 1; i >= 0; i--)
                {
                    if (list[i] != null && InvokableCall != null && InvokableCall.IsInstanceOfType(list[i]))
                    {
                        // An invokable call is removed from the list only when DropInvokableCall
                        // reports it held nothing but owned handlers and the list can shrink.
                        if (DropInvokableCall(list[i], code, stopped) && !list.IsFixedSize) list.RemoveAt(i);
                        continue;
                    }
                    var handlers = list[i] as Delegate;
                    if (handlers != null)
                    {
                        int count;
                        Delegate rest = WithoutOwned(handlers, code, out count);
                        if (count == 0) continue;
                        // On a fixed-size list such as an array, an emptied slot is set to null
                        // because it cannot be removed.
                        if (rest == null && !list.IsFixedSize) list.RemoveAt(i);
                        else list[i] = rest;
                        stopped.Delegates += count;
                    }
                    else DropCallbackContainer(list[i], code, stopped, seen);
                }
                return;
            }

            var items = value as IEnumerable;
            if (items != null)
            {
                // Works on a snapshot, because the loop calls Remove and Add on the live
                // collection, as with a HashSet of delegates.
                foreach (object item in items.Cast<object>().ToArray())
                {
                    var handlers = item as Delegate;
                    if (handlers != null && handlers.GetInvocationList().Any(d => Owns(code, d)))
                    {
                        // Remove and Add are looked up by name using the item's runtime type as
                        // the parameter type.
                        MethodInfo remove = value.GetType().GetMethod("Remove", new[] { item.GetType() });
                        MethodInfo add = value.GetType().GetMethod("Add", new[] { item.GetType() });
                        int count;
                        Delegate rest = WithoutOwned(handlers, code, out count);
                        // Remove is always required, and Add is required only when handlers remain
                        // to be put back (&& binds tighter than ||); otherwise the throw lets
                        // Attempt record the problem.
                        if (remove == null || rest != null && add == null)
                            throw new MissingMethodException("Callback collection cannot remove a handler");
                        remove.Invoke(value, new[] { item });
                        // The remaining handlers go back as one combined delegate, so a partly
                        // owned entry keeps its other handlers.
                        if (rest != null) add.Invoke(value, new object[] { rest });
                        stopped.Delegates += count;
                        continue;
                    }
                    DropCallbackContainer(item, code, stopped, seen);
                }
                return;
            }

            // Unity events and their helper types in the same namespace are walked field by field
            // through the class hierarchy; the persistent-call field is skipped.
            if (value is UnityEngine.Events.UnityEventBase || value.GetType().Namespace == "UnityEngine.Events")
            {
                int before = stopped.Delegates;
                for (Type level = value.GetType(); level != null; level = level.BaseType)
                {
                    foreach (var field in level.GetFields(Members).Where(f => !f.IsStatic && f.Name != "m_PersistentCalls"))
                    {
                        if (typeof(Delegate).IsAssignableFrom(field.FieldType))
                            DropDelegates(field, value, code, stopped);
                        else
                            DropCallbackContainer(field.GetValue(value), code, stopped, seen);
                    }
                }
                // The update flag is set only when this walk removed something, and the ?. makes
                // it a no-op on types that have no such field.
                if (stopped.Delegates > before)
                    value.GetType().GetField("m_NeedsUpdate", Members)?.SetValue(value, true);
            }
        }

        // Reading the game's own types with static constructors could run them.
        private static bool SafeToRead(Type type)
        {
            // Returns false only for types in Assembly-CSharp that have a static constructor;
            // every other type, including game types without one, may be read.
            return type.TypeInitializer == null || type.Assembly.GetName().Name != "Assembly-CSharp";
        }

        // True when the call held nothing but the mod's handlers and can go.
        private static bool DropInvokableCall(object call, Assembly code, Stopped stopped)
        {
            // The chain is walked by hand because of DeclaredOnly. The first delegate field that
            // holds handlers decides the result: nothing owned returns false, everything owned
            // returns true so the caller can remove the call, and a partial match rewrites the
            // field and returns false.
            for (Type level = call.GetType(); level != null && level != typeof(object); level = level.BaseType)
            {
                foreach (var field in level.GetFields(Members)
                    .Where(f => !f.IsStatic && typeof(Delegate).IsAssignableFrom(f.FieldType)))
                {
                    var handlers = field.GetValue(call) as Delegate;
                    if (handlers == null) continue;
                    int count;
                    Delegate rest = WithoutOwned(handlers, code, out count);
                    if (count == 0) return false;
                    stopped.Delegates += count;
                    if (rest == null) return true;
                    field.SetValue(call, rest);
                    return false;
                }
            }
            return false;
        }

        // Static Steam callbacks and call results, timers and threads the mod keeps.
        private static void StopStoredResources(Assembly code, Stopped stopped)
        {
            // Scans only static fields declared in the mod's own assembly; open generic types are
            // skipped because their statics cannot be read.
            foreach (var type in ReadTypes(code).Where(t => !t.ContainsGenericParameters))
            {
                FieldInfo[] fields;
                try
                {
                    fields = type.GetFields(Members).Where(f => f.IsStatic).ToArray();
                }
                catch (Exception e)
                {
                    stopped.Problems.Add("read stored resources on " + type.FullName + ": " + e.GetType().Name);
                    continue;
                }
                foreach (var field in fields)
                {
                    Type fieldType = field.FieldType;
                    string fullName = fieldType.FullName;
                    // Steam types are matched by full-name prefix, with the backtick of a generic
                    // type name, so no compile-time reference to Steamworks is needed.
                    bool steam = fullName != null
                        && (fullName.StartsWith("Steamworks.Callback`", StringComparison.Ordinal)
                            || fullName.StartsWith("Steamworks.CallResult`", StringComparison.Ordinal));
                    if (!steam && fieldType != typeof(System.Threading.Timer) && fieldType != typeof(System.Timers.Timer)
                        && fieldType != typeof(System.Threading.Thread))
                        continue;
                    Attempt(stopped, "stop stored resource " + type.FullName + "." + field.Name, () =>
                    {
                        object resource = field.GetValue(null);
                        // A resource already disposed on an earlier sweep is skipped, which keeps
                        // Dispose and the count to one call per object.
                        if (resource == null || StoppedResources.Contains(resource)) return;
                        var thread = resource as System.Threading.Thread;
                        if (thread != null)
                        {
                            // Threads are never aborted; a live thread is reported on every sweep
                            // as a problem, and a finished one is ignored.
                            if (thread.IsAlive)
                                stopped.Problems.Add("live thread on " + type.FullName + "." + field.Name
                                    + " needs cooperative shutdown");
                            return;
                        }
                        var disposable = resource as IDisposable;
                        // Anything that reaches this point without IDisposable is reported through
                        // the exception, since there is no other stop call to use.
                        if (disposable == null)
                            throw new InvalidOperationException("Stored callback has no disposal API");
                        disposable.Dispose();
                        StoppedResources.Add(resource);
                        stopped.Resources++;
                    });
                }
            }
        }

        // A voice connection the mod owns: stop its own recorder and its own
        // client, but never the game's shared client.
        private static void StopVoice(VoiceConnection voice, Assembly code, Stopped stopped)
        {
            Attempt(stopped, "stop private voice capture", () =>
            {
                Recorder recorder = voice.PrimaryRecorder;
                if (recorder == null) return;
                // A recorder outside the voice object's hierarchy is treated as shared and left
                // running, with a problem noted.
                if (!recorder.transform.IsChildOf(voice.transform))
                {
                    stopped.Problems.Add("private voice recorder is outside its owned hierarchy; left shared recording alone");
                    return;
                }
                if (recorder.RecordingEnabled)
                {
                    recorder.RecordingEnabled = false;
                    stopped.Resources++;
                }
                recorder.TransmitEnabled = false;
                // The input factory is cleared only when Owns says it comes from the mod's
                // assembly.
                if (Owns(code, recorder.InputFactory)) recorder.InputFactory = null;
            });
            Attempt(stopped, "stop private voice client", () =>
            {
                LoadBalancingTransport client = voice.Client;
                if (client == null) return;
                // Compared by reference with PUN's main client, which is shared with the game and
                // must keep running.
                if (ReferenceEquals(client, PhotonNetwork.NetworkingClient))
                {
                    stopped.Problems.Add("owned voice connection references the shared game client; kept that client running");
                    return;
                }
                // The mod's Photon callbacks are removed from this private client before it is
                // disconnected and its dispatch thread stopped.
                DropPhoton(client, code, stopped);
                client.StopBackgroundDispatch();
                // Disconnect is called, and counted, only when the client is in a state other than
                // disconnected or just created.
                if (client.State != ClientState.Disconnected && client.State != ClientState.PeerCreated)
                {
                    client.Disconnect();
                    stopped.Voices++;
                }
                // The peer is disconnected and its thread stopped once; StoppedResources keeps
                // later sweeps from repeating it.
                if (client.LoadBalancingPeer != null && !StoppedResources.Contains(client.LoadBalancingPeer))
                {
                    client.LoadBalancingPeer.Disconnect();
                    client.LoadBalancingPeer.StopThread();
                    StoppedResources.Add(client.LoadBalancingPeer);
                    stopped.Resources++;
                }
            });
        }

        // The patches currently owned by one assembly, with which method each
        // one is on. Read fresh for everything Harmony gets asked, so a patch
        // another mod adds later is still found.
        internal static List<(MethodBase, Patch)> PatchesOf(Assembly assembly)
        {
            // A null assembly owns nothing, so an empty list comes back.
            var found = new List<(MethodBase, Patch)>();
            if (assembly == null) return found;
            // A snapshot of the patched methods, taken fresh on every call, so patches added after
            // an earlier call are seen.
            foreach (var method in Harmony.GetAllPatchedMethods().ToList())
            {
                var info = Harmony.GetPatchInfo(method);
                if (info == null) continue;
                foreach (var patch in info.Prefixes.Concat(info.Postfixes).Concat(info.Transpilers)
                    .Concat(info.Finalizers).Concat(info.ILManipulators))
                {
                    if (patch == null) continue;
                    // Ownership is decided by the assembly of the patch method, not by the Harmony
                    // owner id, so patches a mod registers under a shared or borrowed id are still
                    // found.
                    if (patch.PatchMethod != null && patch.PatchMethod.Module.Assembly == assembly)
                        found.Add((method, patch));
                }
            }
            return found;
        }

        /// <summary>
        /// Returns at once with a problem when the plugin has no running instance, and returns an
        /// empty report for this plugin's own assembly.
        /// </summary>
        internal static Stopped Off(PluginInfo info)
        {
            var stopped = new Stopped();
            var plugin = info?.Instance;
            if (plugin == null) { stopped.Problems.Add("its plugin isn't running"); return stopped; }
            var code = plugin.GetType().Assembly;
            if (code == typeof(Plugin).Assembly) return stopped;
            // Opens a 120-second watch window with the first timed sweep five seconds away; e.g.
            // at 30 s the window ends at 150 s and Tick first sweeps at 35 s.
            _watchUntil = UnityEngine.Time.realtimeSinceStartup + 120f;
            _nextSweep = UnityEngine.Time.realtimeSinceStartup + 5f;
            StopRuntime(info, code, stopped, true);
            RecheckLater();
            return stopped;
        }

        /// <summary>
        /// Matches by plugin GUID among the disabled entries; null info values never match.
        /// </summary>
        internal static bool IsStopped(string guid)
        {
            return Disabled.Values.Any(info => info?.Metadata.GUID == guid);
        }

        /// <summary>
        /// Runs one step and turns any exception into a problem line that holds the step name and
        /// the base exception's type name, so the caller's next steps still run.
        /// </summary>
        private static void Attempt(Stopped stopped, string step, System.Action action)
        {
            try { action(); }
            catch (System.Exception e)
            {
                stopped.Problems.Add(step + ": " + e.GetBaseException().GetType().Name);
            }
        }

        private static void Remember(PluginInfo info, Assembly code, Stopped stopped)
        {
            // The watch window is reset only the first time an assembly is registered; repeat
            // registrations from sweeps do not extend it.
            if (!Disabled.ContainsKey(code)) _watchUntil = UnityEngine.Time.realtimeSinceStartup + 120f;
            Disabled[code] = info;
            // For the special-cased GUID, Hub.RestoreOwnRuntime is called on every registration,
            // including repeat ones from sweeps.
            if (info?.Metadata.GUID == "RED.SharePermissions") Hub.RestoreOwnRuntime();
            // The config is captured once, while the plugin instance still exists, so it stays
            // reachable after the instance has been destroyed.
            if (!Configs.ContainsKey(code) && info?.Instance != null)
            {
                Attempt(stopped, "remember plugin config callbacks", () =>
                {
                    Configs[code] = info.Instance.Config;
                });
            }
            KeyClashes.Invalidate();
            Attempt(stopped, "watch scenes", () =>
            {
                // Both event subscriptions are made once per session; the flag is set only after
                // both have succeeded, so a failed attempt is tried again on the next call.
                if (_watchScenes) return;
                UnityEngine.SceneManagement.SceneManager.sceneLoaded += SceneLoaded;
                LateJoinPlus.Core.PunGate.Initialised += PhotonStarted;
                _watchScenes = true;
            });
        }

        private static void PhotonStarted()
        {
            // A deep sweep right away, then the one-frame and five-second rechecks.
            Sweep(true);
            RecheckLater();
        }

        // Called from the timer tick: keep sweeping while there is anything to
        // watch, so a mod that joins the list late is not missed.
        private static bool _watchScenes;
        /// <summary>
        /// True while a SweepAfterStart coroutine is queued or running, so only one is scheduled at
        /// a time.
        /// </summary>
        private static bool _laterPending;
        /// <summary>
        /// Re-entry guard for RepairNow, which can be reached from Tick, Sweep and Off.
        /// </summary>
        private static bool _repairing;
        /// <summary>
        /// Tick stops its timed sweeps once the realtime clock passes this value.
        /// </summary>
        private static float _watchUntil;
        private static float _nextSweep;
        private static float _nextOwnershipCheck;

        /// <summary>
        /// Every five seconds, checks the special-cased plugin's GUID: if it is loaded and running
        /// but not yet stopped, it is switched off and a repair runs; if it is already stopped, a
        /// shallow sweep runs. That plugin is therefore re-checked even after the watch window has
        /// closed.
        /// </summary>
        internal static void Tick()
        {
            if (UnityEngine.Time.realtimeSinceStartup >= _nextOwnershipCheck)
            {
                _nextOwnershipCheck = UnityEngine.Time.realtimeSinceStartup + 5f;
                PluginInfo share;
                if (!IsStopped("RED.SharePermissions")
                    && Chainloader.PluginInfos.TryGetValue("RED.SharePermissions", out share) && share.Instance != null)
                {
                    Off(share);
                    RepairNow();
                }
                else if (IsStopped("RED.SharePermissions"))
                {
                    // Pushing _nextSweep forward means the general sweep below skips this tick, so
                    // two sweeps never run in the same tick.
                    _nextSweep = UnityEngine.Time.realtimeSinceStartup + 5f;
                    Sweep(false);
                }
            }
            // The general sweep runs only while something is disabled, the watch window is open
            // and the five-second gap has passed.
            if (Disabled.Count == 0 || UnityEngine.Time.realtimeSinceStartup > _watchUntil
                || UnityEngine.Time.realtimeSinceStartup < _nextSweep) return;
            _nextSweep = UnityEngine.Time.realtimeSinceStartup + 5f;
            Sweep(false);
        }

        private static void SceneLoaded(UnityEngine.SceneManagement.Scene scene,
            UnityEngine.SceneManagement.LoadSceneMode mode)
        {
            // A shallow sweep on each scene load, followed by the scheduled rechecks for
            // components the new scene sets up later.
            Sweep(false);
            RecheckLater();
        }

        // Runtime event arrays can be filled after Awake/Start/OnEnable. Give
        // that setup one frame before clearing it, then check once more five
        // seconds later.
        private static void RecheckLater()
        {
            try
            {
                // Needs the join queue's runner to host the coroutine; without one no recheck is
                // scheduled, and the flag stays clear so a later call can try again.
                if (_laterPending || JoinQueue.Runner == null) return;
                _laterPending = true;
                JoinQueue.Runner.StartCoroutine(SweepAfterStart());
            }
            catch (System.Exception e)
            {
                // The flag is cleared on failure so that a later call can schedule the recheck.
                _laterPending = false;
                Log.Warn("[Conflicts] Couldn't schedule the scene recheck: " + e.Message);
            }
        }

        private static IEnumerator SweepAfterStart()
        {
            try
            {
                // Waiting one frame lets components created in the current frame finish their
                // setup before the deep sweep.
                yield return null;
                Sweep(true);
                yield return new WaitForSecondsRealtime(5f);
                Sweep(false);
            }
            finally
            {
                // The flag is cleared when the iterator ends or is disposed, so another recheck
                // can be scheduled afterwards.
                _laterPending = false;
            }
        }

        private static void Sweep(bool deep = true)
        {
            bool restoreLjp = false;
            // A snapshot, because StopRuntime calls Remember, which writes back into Disabled
            // while the loop runs.
            foreach (var item in Disabled.ToArray())
            {
                var stopped = new Stopped();
                StopRuntime(item.Value, item.Key, stopped, deep);
                string issues = string.Join("; ", stopped.Problems.ToArray());
                string previous;
                // A result is logged when the run changed something or when its problem text is
                // new or different; e.g. the same failure on every sweep is logged once, and
                // clearing all problems stores an empty string without logging.
                bool added = issues.Length > 0 &&
                    (!LastProblems.TryGetValue(item.Key, out previous) || previous != issues);
                LastProblems[item.Key] = issues;
                if (stopped.Changed || added)
                {
                    restoreLjp = true;
                    Log.Info("[Conflicts] Kept " + (item.Value?.Metadata.Name ?? item.Key.GetName().Name)
                        + " switched off: " + stopped + ".");
                }
            }
            // A repair runs after any logged sweep, when PatchRepair reports missing patches, or
            // when fewer than five runtime switches are in place.
            if (restoreLjp || PatchRepair.AnyMissing || Parts.CheckRuntimeSwitches(new List<string>()) < 5)
                RepairNow();
        }

        internal static void RepairNow()
        {
            // Returns at once if a repair is already running, so nested calls do nothing.
            if (_repairing) return;
            _repairing = true;
            try
            {
                // The names of the disabled plugins are passed as one comma-separated string, or
                // null when nothing is disabled.
                PatchRepair.Restore(Disabled.Count == 0 ? null
                    : string.Join(", ", Disabled.Select(p => p.Value?.Metadata.Name ?? p.Key.GetName().Name)));
                var missing = PatchRepair.Missing();
                int parts = Parts.CheckRuntimeSwitches(missing);
                // Patches that a disabled mod still holds on this plugin's own methods are listed
                // as blocked, by owner id and target method.
                foreach (var code in Disabled.Keys)
                    foreach (var patch in PatchesOf(code))
                        if (patch.Item1.Module.Assembly == typeof(Plugin).Assembly)
                            missing.Add("foreign patch " + patch.Item2.owner + " on "
                                + patch.Item1.DeclaringType?.FullName + "." + patch.Item1.Name);
                string summary = PatchRepair.Present + " of " + PatchRepair.Total + " patches, " + parts + " of 5 switches.";
                // Logs success only when no patch, switch or foreign patch is missing; otherwise
                // the summary and the missing list are logged together.
                if (missing.Count == 0) Log.Info("LateJoinPlus is whole again: " + summary);
                else Log.Warn("LateJoinPlus repair incomplete: " + summary + " Still missing or blocked: "
                    + string.Join("; ", missing.ToArray()));
            }
            catch (System.Exception e) { Log.Warn("LateJoinPlus repair failed: " + e); }
            finally { _repairing = false; }
        }

        /// <summary>
        /// Counts patches under a Harmony owner id across all assemblies, so RemovePatches can tell
        /// whether the mod is that id's only user.
        /// </summary>
        private static int OwnerPatchCount(string owner)
        {
            int count = 0;
            foreach (var method in Harmony.GetAllPatchedMethods().ToList())
            {
                var info = Harmony.GetPatchInfo(method);
                if (info != null)
                    count += info.Prefixes.Concat(info.Postfixes).Concat(info.Transpilers)
                        .Concat(info.Finalizers).Concat(info.ILManipulators)
                        .Count(p => p != null && p.owner == owner);
            }
            return count;
        }

        private static void RemovePatches(Assembly code, Stopped stopped)
        {
            if (code == null || code == typeof(Plugin).Assembly) return;
            var groups = new List<string>();
            Attempt(stopped, "find patches", () =>
            {
                // Group names come from the patches whose methods are in the mod's assembly;
                // Distinct gives one unpatch step per owner id.
                groups.AddRange(PatchesOf(code).Select(p => p.Item2.owner).Distinct().ToList());
            });
            foreach (var owner in groups)
            {
                Attempt(stopped, "unpatch " + owner, () =>
                {
                    var before = PatchesOf(code);
                    var owned = before.Where(p => p.Item2.owner == owner).ToList();
                    if (owned.Count == 0) return;
                    // When every patch under the id belongs to the mod, the whole id is unpatched
                    // at once; otherwise each patch is removed one by one, so other assemblies
                    // using the same id keep theirs.
                    if (OwnerPatchCount(owner) == owned.Count) Harmony.UnpatchID(owner);
                    else
                    {
                        var harmony = new Harmony(owner);
                        foreach (var patch in owned)
                            harmony.Unpatch(patch.Item1, patch.Item2.PatchMethod);
                    }
                    var after = PatchesOf(code);
                    int leftover = after.Count(p => p.Item2.owner == owner);
                    // The count is the drop in the mod's patches over all owners, clamped at zero;
                    // e.g. 7 before and 4 after adds 3, while patches added in the meantime could
                    // make the difference negative.
                    stopped.Patches += Math.Max(0, before.Count - after.Count);
                    if (leftover > 0) stopped.Problems.Add(leftover + " patches remain under " + owner);
                });
            }
        }

        /// <summary>
        /// Runs one full stop pass and returns the report, creating one when none was passed in.
        /// The order is: register, remove patches, quiet and destroy components, strip event
        /// handlers, and on deep passes scan for references; then patches and Photon callbacks are
        /// checked again.
        /// </summary>
        internal static Stopped StopRuntime(PluginInfo info, Assembly code,
            Stopped stopped = null, bool deep = true)
        {
            stopped = stopped ?? new Stopped();
            if (code == null || code == typeof(Plugin).Assembly) return stopped;
            // Read before Remember adds the assembly, so only the first pass for an assembly logs
            // the switch-off messages.
            bool firstStop = !Disabled.ContainsKey(code);
            Remember(info, code, stopped);

            // Patches first, before any of the mod's components are touched.
            RemovePatches(code, stopped);

            var found = new HashSet<MonoBehaviour>();
            Attempt(stopped, "find components", () =>
            {
                // Only components whose runtime type is declared in the mod's assembly and that
                // live in a loaded scene are collected.
                foreach (var behaviour in Resources.FindObjectsOfTypeAll<MonoBehaviour>())
                    if (behaviour != null && behaviour.GetType().Assembly == code
                        && behaviour.gameObject.scene.IsValid())
                        found.Add(behaviour);
            });
            // The plugin instance is added by itself too, so it is handled even if the component
            // scan failed.
            if (info?.Instance != null && info.Instance.GetType().Assembly == code
                && info.Instance.gameObject.scene.IsValid()) found.Add(info.Instance);

            foreach (var behaviour in found)
            {
                // Disable first: changing .enabled stops Unity's per-frame
                // messages to the component.
                Attempt(stopped, "disable " + behaviour.GetType().Name, () =>
                {
                    if (behaviour.enabled)
                    {
                        behaviour.enabled = false;
                        stopped.Behaviours++;
                    }
                });
                // Coroutines are stopped on every sweep but counted once per
                // behaviour.
                Attempt(stopped, "stop coroutines on " + behaviour.GetType().Name, () =>
                {
                    behaviour.StopAllCoroutines();
                    // Quiesced.Add returns false for a behaviour already seen, so the counter
                    // rises only once per behaviour.
                    if (Quiesced.Add(behaviour)) stopped.Coroutines++;
                });
                Attempt(stopped, "cancel invokes on " + behaviour.GetType().Name, () =>
                {
                    if (behaviour.IsInvoking()) { behaviour.CancelInvoke(); stopped.Invokes++; }
                });
                // A voice connection the mod owns gets its own capture and
                // client stopped.
                var voice = behaviour as VoiceConnection;
                // Only components that are voice connections get this extra stop.
                if (voice != null) StopVoice(voice, code, stopped);
            }

            Attempt(stopped, "destroy plugin", () =>
            {
                // Destroy rather than DestroyImmediate: the component may be
                // mid-way through its own Awake/Start, and Destroy waits for a
                // safe point in the frame.
                if (info?.Instance != null && info.Instance.GetType().Assembly == code
                    && info.Instance.gameObject.scene.IsValid() && !DestructionQueued.Contains(info.Instance))
                {
                    UnityEngine.Object.Destroy(info.Instance);
                    DestructionQueued.Add(info.Instance);
                    stopped.Plugins++;
                }
            });

            // SceneManager's static scene events can hold the mod's handlers.
            foreach (var name in new[] { "sceneLoaded", "activeSceneChanged" })
                Attempt(stopped, "remove " + name, () =>
                    DropDelegates(typeof(UnityEngine.SceneManagement.SceneManager)
                        .GetField(name, Members), null, code, stopped));
            // PUN's client and local player are used only after PunGate reports Photon as
            // initialised.
            if (LateJoinPlus.Core.PunGate.PhotonInitialised)
            {
                Attempt(stopped, "Photon callbacks", () => DropPhoton(client: PhotonNetwork.NetworkingClient,
                    code: code, stopped: stopped));
                if (info != null) Attempt(stopped, "player properties", () => ClearProperties(info, stopped));
            }
            if (deep)
            {
                // The reference scan is timed and logged on the first stop, or on any pass that
                // takes 100 ms or more.
                Stopwatch stepTimer = Stopwatch.StartNew();
                DropPublishedHooks(code, stopped);
                long elapsedMs = stepTimer.ElapsedMilliseconds;
                if (firstStop || elapsedMs >= 100)
                    Log.Info("Timing: the callback check for "
                        + (info?.Metadata.Name ?? code.GetName().Name)
                        + " took " + elapsedMs + " ms.");
            }
            // Runs on shallow passes as well as deep ones, because these are plain static fields
            // and cheap to check.
            DropOwnHooks(code, stopped);
            if (info?.Metadata.GUID == "RED.SharePermissions")
            {
                // For the special-cased GUID, its entry points also get a prefix gate that keeps
                // them from running while it is stopped.
                GuardStoppedRemovals(code, stopped);
            }

            // Some setup code patches during the same early frame. Remove
            // those new ones now too.
            RemovePatches(code, stopped);
            if (LateJoinPlus.Core.PunGate.PhotonInitialised)
            {
                Attempt(stopped, "Photon callbacks after teardown", () => DropPhoton(client: PhotonNetwork.NetworkingClient,
                    code: code, stopped: stopped));
            }
            // Forget behaviours that have been destroyed.
            Quiesced.RemoveWhere(b => b == null);
            RecordStop(code, stopped);
            if (firstStop) Log.Info("[Conflicts] Switched off " + (info?.Metadata.Name ?? code.GetName().Name)
                + " for this game: " + stopped + ".");
            if (firstStop && info?.Metadata.GUID == "RED.SharePermissions")
                Log.Info("SharePermissions is switched off for this game. Its Y/N/End call keys are inactive; "
                    + "LateJoinPlus handles moderation and calls.");
            return stopped;
        }

        // A mod can be switched off more than once in a session. Keep one
        // record per assembly, so repeated work stays visible without being
        // lost.
        private static readonly Dictionary<Assembly, Stopped> Totals = new Dictionary<Assembly, Stopped>();

        /// <summary>
        /// Earlier is filled from the totals before this run is added, so it describes only the
        /// earlier passes.
        /// </summary>
        private static void RecordStop(Assembly code, Stopped stopped)
        {
            Stopped so_far;
            if (!Totals.TryGetValue(code, out so_far)) Totals[code] = so_far = new Stopped();
            else stopped.Earlier = so_far.ToString();
            so_far.Patches += stopped.Patches;
            so_far.Plugins += stopped.Plugins;
            so_far.Behaviours += stopped.Behaviours;
            so_far.Coroutines += stopped.Coroutines;
            so_far.Voices += stopped.Voices;
            so_far.Targets += stopped.Targets;
            so_far.Delegates += stopped.Delegates;
            so_far.Properties += stopped.Properties;
            so_far.Invokes += stopped.Invokes;
            so_far.Resources += stopped.Resources;
        }

        // While SharePermissions is switched off, its kick and player-binding
        // entry points return before doing anything.
        private static void GuardStoppedRemovals(Assembly code, Stopped stopped)
        {
            // When a named type is missing, code.GetType returns null and GuardEntryPoint reports
            // a missing method instead of failing.
            GuardEntryPoint(stopped, code.GetType("SharePermissions.Core.GameActions"), "KickByActorNumber");
            Type registry = code.GetType("SharePermissions.Players.PlayerRegistry");
            foreach (var name in new[] { "Resolve", "ResolveNow", "BindIfAbsent", "BindClaimIfAbsent" })
                GuardEntryPoint(stopped, registry, name);
        }

        private static void GuardEntryPoint(Stopped stopped, Type type, string name)
        {
            Attempt(stopped, "guard SharePermissions entry point " + name, () =>
            {
                // Every overload with the name is gated, except generic method definitions and
                // abstract ones, which cannot be patched directly.
                var methods = type?.GetMethods(Members)
                    .Where(m => m.Name == name && !m.IsGenericMethodDefinition && !m.IsAbstract)
                    .ToArray();
                if (methods == null || methods.Length == 0) throw new MissingMethodException();
                foreach (var method in methods)
                {
                    Attempt(stopped, "guard " + type.FullName + "." + name + " ("
                        + method.GetParameters().Length + " arguments)", () => AddStopGate(method));
                }
            });
        }

        /// <summary>
        /// Adds the gate as a prefix with first priority under this plugin's own Harmony id, unless
        /// this gate is already a prefix on the method, so repeated passes never stack it.
        /// </summary>
        private static void AddStopGate(MethodInfo target)
        {
            var gate = AccessTools.Method(typeof(ModSwitch), "AllowSharePermissionsRemoval");
            var info = Harmony.GetPatchInfo(target);
            if (info != null && info.Prefixes.Any(p => p.PatchMethod == gate)) return;
            new Harmony("brineno.repo.latejoinplus.stepaside")
                .Patch(target, prefix: new HarmonyMethod(gate) { priority = Priority.First });
        }

        /// <summary>
        /// As a bool Harmony prefix, returning false skips the original method; it returns false
        /// only while the special-cased GUID is disabled.
        /// </summary>
        private static bool AllowSharePermissionsRemoval()
        {
            return !IsStopped("RED.SharePermissions");
        }

        /// <summary>
        /// A delegate is owned when any part's target type or method is in the assembly, or when a
        /// part wraps an owned delegate; e.g. a static method of the mod has a null target but its
        /// method module matches. Any other object is owned by its runtime type; null and this
        /// plugin's own assembly are never owned.
        /// </summary>
        internal static bool Owns(Assembly code, object target)
        {
            if (code == null || code == typeof(Plugin).Assembly) return false;
            var handlers = target as Delegate;
            if (handlers != null)
            {
                return handlers.GetInvocationList().Any(part =>
                {
                    if (part.Target?.GetType().Assembly == code || part.Method.Module.Assembly == code) return true;
                    var inner = part.Target as Delegate;
                    return inner != null && Owns(code, inner);
                });
            }
            return target != null && target.GetType().Assembly == code;
        }

        // Handlers the mod added to LateJoinPlus's own static events.
        internal static void DropOwnHooks(Assembly code, Stopped stopped)
        {
            if (code == null || code == typeof(Plugin).Assembly) return;
            Type[] types;
            try
            {
                // Reads this plugin's own types, keeping the loaded ones when some fail and
                // reporting any other failure as a problem.
                types = typeof(Plugin).Assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException e)
            {
                types = e.Types.Where(t => t != null).ToArray();
            }
            catch (Exception e)
            {
                stopped.Problems.Add("read LJ+ callbacks: " + e.GetType().Name);
                return;
            }
            foreach (var type in types.Where(t => !t.ContainsGenericParameters))
            {
                Attempt(stopped, "read callbacks on " + type.FullName, () =>
                {
                    // Only plain static delegate fields are handled here, not collections of
                    // delegates.
                    foreach (var field in type.GetFields(Members)
                        .Where(f => f.IsStatic && typeof(Delegate).IsAssignableFrom(f.FieldType)))
                    {
                        Attempt(stopped, "remove callback " + type.FullName + "." + field.Name,
                            () => DropDelegates(field, null, code, stopped));
                    }
                });
            }
        }

        private static void DropDelegates(FieldInfo field, object owner, Assembly code, Stopped stopped)
        {
            // A field that is not found arrives as null, e.g. a renamed SceneManager event, and
            // the exception makes Attempt report it.
            if (field == null) throw new MissingFieldException("Callback delegate field is missing");
            var handlers = field.GetValue(owner) as Delegate;
            if (handlers == null) return;
            int count;
            Delegate rest = WithoutOwned(handlers, code, out count);
            if (count == 0) return;
            // The field is written only when something was removed; rest may be null, which clears
            // the field.
            field.SetValue(owner, rest);
            stopped.Delegates += count;
        }

        // Callback targets the mod registered on a Photon client, including
        // ones still queued for registration.
        private static void DropPhoton(LoadBalancingClient client, Assembly code, Stopped stopped)
        {
            if (client == null) return;
            var targets = new HashSet<object>();
            Type change = typeof(LoadBalancingClient).GetNestedType("CallbackTargetChange",
                BindingFlags.Public | BindingFlags.NonPublic);
            FieldInfo changeTarget = change?.GetField("Target", Members);
            FieldInfo changeAdd = change?.GetField("AddTarget", Members);
            foreach (var field in typeof(LoadBalancingClient).GetFields(Members))
            {
                if (field.IsStatic) continue;
                Attempt(stopped, "Photon " + field.Name, () =>
                {
                    object value = field.GetValue(client);
                    if (value is Delegate)
                    {
                        DropDelegates(field, client, code, stopped);
                        return;
                    }
                    var entries = value as IEnumerable;
                    if (entries == null || value is string) return;
                    foreach (object entry in entries.Cast<object>().ToArray())
                    {
                        // A queued change is recognised by its exact nested type, and its Target
                        // field holds the object that is waiting to be added.
                        bool queued = entry != null && entry.GetType() == change;
                        object target = queued ? changeTarget?.GetValue(entry) : entry;
                        if (!Owns(code, target)) continue;
                        Attempt(stopped, "remove Photon " + target.GetType().Name, () =>
                        {
                            if (queued)
                            {
                                if (changeAdd == null) throw new MissingFieldException("CallbackTargetChange.AddTarget");
                                // A queued entry that is already a removal is left alone and not
                                // added to targets.
                                if (!(bool)changeAdd.GetValue(entry)) return;
                                changeAdd.SetValue(entry, false);
                            }
                            else
                            {
                                // The Remove overload is chosen by one parameter that can accept
                                // the entry, since the collection's element type is not known
                                // here.
                                MethodInfo remove = value.GetType().GetMethods().FirstOrDefault(m =>
                                    m.Name == "Remove" && m.GetParameters().Length == 1
                                    && m.GetParameters()[0].ParameterType.IsInstanceOfType(entry));
                                if (remove == null) throw new MissingMethodException(value.GetType().Name, "Remove");
                                remove.Invoke(value, new[] { entry });
                            }
                            targets.Add(target);
                        });
                        // Direct entries are added even when their removal failed, so the client's
                        // own RemoveCallbackTarget is still tried on them.
                        if (!queued) targets.Add(target);
                    }
                });
            }
            foreach (object target in targets)
            {
                Attempt(stopped, "unregister Photon target", () =>
                {
                    client.RemoveCallbackTarget(target);
                    stopped.Targets++;
                });
            }
        }

        // Local player properties the mod published under its own name.
        private static void ClearProperties(PluginInfo info, Stopped stopped)
        {
            Player local = PhotonNetwork.LocalPlayer;
            if (local == null) return;
            // The prefix is the plugin's display name without spaces plus a dot, matched
            // case-insensitively; e.g. "My Mod" gives "MyMod.".
            string prefix = info.Metadata.Name.Replace(" ", "") + ".";
            bool share = info.Metadata.GUID == "RED.SharePermissions";
            var cleared = new Hashtable();
            foreach (object key in local.CustomProperties.Keys)
            {
                var name = key as string;
                // Keys that are not strings and values already null are skipped, so keys cleared
                // before are not counted again.
                if (name == null || local.CustomProperties[key] == null) continue;
                if (name.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)
                    || share && (name == "spmod" || name == "spcol" || name == "spm"))
                    cleared[key] = null;
            }
            if (cleared.Count == 0) return;
            // Reports the update as a problem through the exception when Photon does not accept
            // it.
            if (!local.SetCustomProperties(cleared))
                throw new InvalidOperationException("Photon rejected the player property update");
            stopped.Properties += cleared.Count;
        }
    }
}

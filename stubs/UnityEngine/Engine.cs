// Stand-in for Unity's native player loop internals: message dispatch, activation, destruction and the coroutine scheduler.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    internal static class Engine
    {
        internal static readonly List<(Object Obj, float At)> PendingDestroy = new List<(Object, float)>();
        internal static readonly List<Coroutine> Coroutines = new List<Coroutine>();
        internal static readonly List<Invoked> Invokes = new List<Invoked>();

        internal sealed class Invoked
        {
            internal readonly MonoBehaviour Target;
            internal readonly string Method;
            internal readonly float At;
            internal Invoked(MonoBehaviour target, string method, float at) { Target = target; Method = method; At = at; }
        }

        // Unity messages are found by name on the type and its bases, whatever their visibility.
        private static readonly Dictionary<(Type, string), MethodInfo> Messages = new Dictionary<(Type, string), MethodInfo>();

        internal static MethodInfo Message(Type type, string name)
        {
            if (Messages.TryGetValue((type, name), out var m)) return m;
            for (Type level = type; level != null && level != typeof(MonoBehaviour) && level != typeof(ScriptableObject); level = level.BaseType)
            {
                // Because of Type.EmptyTypes, only parameterless methods match, so a message
                // declared with parameters is never found. Unity also calls messages that take an
                // argument, such as OnApplicationPause(bool).
                m = level.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly,
                    null, Type.EmptyTypes, null);
                if (m != null) break;
            }
            return Messages[(type, name)] = m;
        }

        // Runs a message; an exception is logged as Unity does and does not stop the frame.
        internal static void Invoke(Object target, string name)
        {
            MethodInfo m = Message(target.GetType(), name);
            if (m == null) return;
            try { m.Invoke(target, null); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
        }

        internal static void Wake(Component c)
        {
            if (c is not MonoBehaviour mb) return;
            if (!mb.m_Awoken)
            {
                mb.m_Awoken = true;
                Invoke(mb, "Awake");
            }
            if (mb.m_Enabled && !mb.m_Destroyed && mb.m_GameObject.activeInHierarchy) Invoke(mb, "OnEnable");
        }

        internal static void EnabledChanged(Behaviour b, bool enabled)
        {
            if (b is not MonoBehaviour mb) return;
            if (enabled) Wake(mb);
            else if (mb.m_Awoken) Invoke(mb, "OnDisable");
        }

        // Called for every object in go's tree whose activeInHierarchy flipped.
        internal static void ActivationChanged(GameObject go, bool nowActive)
        {
            foreach (var c in go.m_Components.ToArray())
            {
                if (c.m_Destroyed || c is not MonoBehaviour mb) continue;
                if (nowActive) Wake(mb);
                else
                {
                    mb.StopAllCoroutines();
                    if (mb.m_Awoken && mb.m_Enabled) Invoke(mb, "OnDisable");
                }
            }
            foreach (var child in go.transform.m_Children.ToArray())
                if (child.gameObject.m_ActiveSelf) ActivationChanged(child.gameObject, nowActive);
        }

        internal static void Unload(Component c, bool active)
        {
            if (c is not MonoBehaviour mb) return;
            mb.StopAllCoroutines();
            Invokes.RemoveAll(i => i.Target == mb);
            if (!mb.m_Awoken) return;
            if (active && mb.m_Enabled) Invoke(mb, "OnDisable");
            Invoke(mb, "OnDestroy");
        }

        internal static void FlushDestroyed()
        {
            // Destroying one object can queue others (OnDestroy handlers), so this runs until nothing due is left.
            while (PendingDestroy.Exists(p => p.At <= Time.time))
            {
                var due = PendingDestroy.Where(p => p.At <= Time.time).ToArray();
                PendingDestroy.RemoveAll(p => p.At <= Time.time);
                foreach (var (o, _) in due) if (!o.m_Destroyed) o.DestroyNow();
            }
            Object.Registry.RemoveAll(o => o.m_Destroyed);
        }

        internal static IEnumerable<MonoBehaviour> Running()
            => Object.Registry.OfType<MonoBehaviour>().Where(b => !b.m_Destroyed && b.m_Awoken && b.isActiveAndEnabled).ToArray();

        // Start runs once, before a behaviour's first Update; an IEnumerator Start runs as a coroutine.
        internal static void StartPending()
        {
            foreach (var b in Running())
            {
                if (b.m_Started || b.m_Destroyed || !b.isActiveAndEnabled) continue;
                b.m_Started = true;
                MethodInfo m = Message(b.GetType(), "Start");
                if (m == null) continue;
                try
                {
                    if (m.Invoke(b, null) is System.Collections.IEnumerator routine) b.StartCoroutine(routine);
                }
                catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
            }
        }

        internal static void Broadcast(string message)
        {
            foreach (var b in Running())
                if (!b.m_Destroyed && b.isActiveAndEnabled) Invoke(b, message);
        }

        // Resumes every coroutine whose wait is over; endOfFrame picks those waiting for WaitForEndOfFrame.
        internal static void RunCoroutines(bool endOfFrame)
        {
            foreach (var co in Coroutines.ToArray())
            {
                if (co.Done || co.Owner.m_Destroyed || co.StartedFrame == Time.frameCount && co.Waiting is not WaitForEndOfFrame) continue;
                if ((co.Waiting is WaitForEndOfFrame) != endOfFrame) continue;
                if (co.Waiting is WaitForSeconds && Time.time < co.ResumeAt) continue;
                if (co.Waiting is Coroutine inner && !inner.Done) continue;
                if (co.Waiting is CustomYieldInstruction custom && custom.keepWaiting) continue;
                Step(co);
            }
            Coroutines.RemoveAll(c => c.Done || c.Owner.m_Destroyed);
        }

        internal static void Step(Coroutine co)
        {
            bool more;
            try { more = co.Routine.MoveNext(); }
            catch (Exception e)
            {
                Debug.LogException(e);
                more = false;
            }
            if (!more || co.Done)
            {
                co.Stop();
                return;
            }
            co.Waiting = co.Routine.Current;
            if (co.Waiting is WaitForSeconds w) co.ResumeAt = Time.time + w.m_Seconds;
            // Unity asks a custom instruction at once, so a realtime wait counts from the yield.
            if (co.Waiting is CustomYieldInstruction custom) _ = custom.keepWaiting;
        }

        internal static void RunInvokes()
        {
            foreach (var i in Invokes.Where(i => Time.time >= i.At).ToArray())
            {
                Invokes.Remove(i);
                if (!i.Target.m_Destroyed)
                    try { i.Target.GetType().GetMethod(i.Method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(i.Target, null); }
                    catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
            }
        }
    }
}

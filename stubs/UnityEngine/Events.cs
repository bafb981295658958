// Stand-in for UnityEngine.Events: UnityEvent with Unity's run-time call list layout.
using System;
using System.Collections.Generic;

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);
    public delegate void UnityAction<T0, T1>(T0 arg0, T1 arg1);
    public delegate void UnityAction<T0, T1, T2>(T0 arg0, T1 arg1, T2 arg2);

    internal abstract class BaseInvokableCall
    {
        internal abstract void Invoke(object[] args);
        internal abstract bool Find(Delegate d);
    }

    internal sealed class InvokableCall : BaseInvokableCall
    {
        private Delegate Delegate;
        internal InvokableCall(Delegate d) { Delegate = d; }
        internal override void Invoke(object[] args) => Delegate?.DynamicInvoke(args);
        internal override bool Find(Delegate d) => Equals(Delegate, d);
    }

    internal sealed class InvokableCallList
    {
        private readonly List<BaseInvokableCall> m_RuntimeCalls = new List<BaseInvokableCall>();
        internal void Add(BaseInvokableCall call) => m_RuntimeCalls.Add(call);
        internal void Remove(Delegate d) => m_RuntimeCalls.RemoveAll(c => c.Find(d));
        internal void Clear() => m_RuntimeCalls.Clear();
        internal BaseInvokableCall[] Calls => m_RuntimeCalls.ToArray();
        internal int Count => m_RuntimeCalls.Count;
    }

    public abstract class UnityEventBase
    {
        private InvokableCallList m_Calls = new InvokableCallList();
        /// <summary>
        /// Nothing reads this field, so persistent listeners set up in the Inspector are never
        /// called. Unity invokes them together with the run-time listeners on Invoke.
        /// </summary>
        private object m_PersistentCalls;
        private bool m_NeedsUpdate;

        internal void AddCall(Delegate d) => m_Calls.Add(new InvokableCall(d));
        internal void RemoveCall(Delegate d) => m_Calls.Remove(d);
        public void RemoveAllListeners() => m_Calls.Clear();

        protected void InvokeAll(params object[] args)
        {
            foreach (var call in m_Calls.Calls) call.Invoke(args);
        }
    }

    public class UnityEvent : UnityEventBase
    {
        public void AddListener(UnityAction call) => AddCall(call);
        public void RemoveListener(UnityAction call) => RemoveCall(call);
        public void Invoke() => InvokeAll();
    }

    public class UnityEvent<T0> : UnityEventBase
    {
        public void AddListener(UnityAction<T0> call) => AddCall(call);
        public void RemoveListener(UnityAction<T0> call) => RemoveCall(call);
        public void Invoke(T0 arg0) => InvokeAll(arg0);
    }

    public class UnityEvent<T0, T1> : UnityEventBase
    {
        public void AddListener(UnityAction<T0, T1> call) => AddCall(call);
        public void RemoveListener(UnityAction<T0, T1> call) => RemoveCall(call);
        public void Invoke(T0 arg0, T1 arg1) => InvokeAll(arg0, arg1);
    }
}

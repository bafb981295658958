// Stand-in for UnityEngine's MonoBehaviour, coroutines and yield instructions.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Imitates the coroutine and delayed-call side of MonoBehaviour. StartCoroutine records a
    /// Coroutine on the behaviour and in Engine.Coroutines, then steps it once. Stop drops a
    /// Coroutine from its owner's list. Invoke queues the method name with a due time of Time.time
    /// plus the delay. The yield classes only hold their wait values.
    /// </summary>
    public class MonoBehaviour : Behaviour
    {
        internal bool m_Awoken;
        internal bool m_Started;
        internal List<Coroutine> m_Coroutines = new List<Coroutine>();

        internal override void ResetCopy()
        {
            m_Awoken = false;
            m_Started = false;
            // The copy must not share the original's list of running coroutines.
            m_Coroutines = new List<Coroutine>();
        }

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null) throw new NullReferenceException("routine is null");
            if (m_Destroyed || m_GameObject == null || !m_GameObject.activeInHierarchy)
            {
                Debug.LogError("Coroutine couldn't be started because the the game object '" + name + "' is inactive!");
                return null;
            }
            var co = new Coroutine(this, routine);
            m_Coroutines.Add(co);
            Engine.Coroutines.Add(co);
            // Unity runs a new coroutine up to its first yield at once.
            Engine.Step(co);
            return co;
        }

        public void StopAllCoroutines()
        {
            foreach (var co in m_Coroutines.ToArray()) co.Stop();
        }

        public void Invoke(string methodName, float time) => Engine.Invokes.Add(new Engine.Invoked(this, methodName, Time.time + time));
        public void CancelInvoke() => Engine.Invokes.RemoveAll(i => i.Target == this);
        public bool IsInvoking() => Engine.Invokes.Exists(i => i.Target == this);
        public static void print(object message) => Debug.Log(message);
    }

    public class YieldInstruction { }

    public sealed class Coroutine : YieldInstruction
    {
        internal readonly MonoBehaviour Owner;
        internal readonly IEnumerator Routine;
        internal bool Done;
        // What the routine last yielded and, for a timed wait, when it ends.
        internal object Waiting;
        internal float ResumeAt;
        internal int StartedFrame;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            Owner = owner;
            Routine = routine;
            StartedFrame = Time.frameCount;
        }

        internal void Stop()
        {
            Done = true;
            Owner.m_Coroutines.Remove(this);
        }
    }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal float m_Seconds;
        public WaitForSeconds(float seconds) { m_Seconds = seconds; }
    }

    public sealed class WaitForEndOfFrame : YieldInstruction { }
    public sealed class WaitForFixedUpdate : YieldInstruction { }

    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public virtual void Reset() { }
    }

    public class WaitForSecondsRealtime : CustomYieldInstruction
    {
        private float m_WaitUntilTime = -1f;

        public WaitForSecondsRealtime(float time) { waitTime = time; }

        public float waitTime { get; set; }

        public override bool keepWaiting
        {
            get
            {
                if (m_WaitUntilTime < 0f) m_WaitUntilTime = Time.realtimeSinceStartup + waitTime;
                bool wait = Time.realtimeSinceStartup < m_WaitUntilTime;
                if (!wait) m_WaitUntilTime = -1f;
                return wait;
            }
        }

        public override void Reset() => m_WaitUntilTime = -1f;
    }
}

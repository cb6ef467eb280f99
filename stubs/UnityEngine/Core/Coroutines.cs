// Stand-in for Unity's coroutines and yield instructions: null (next frame), WaitForSeconds (game time),
// WaitForSecondsRealtime, WaitUntil, a nested IEnumerator or Coroutine, and AsyncOperation. A coroutine runs
// to its first yield when started, resumes after Update, and stops with its behaviour's GameObject
// (deactivated or destroyed).
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine.StandIn;

namespace UnityEngine
{
    public class YieldInstruction { }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }

    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public virtual void Reset() { }
    }

    public class WaitForSecondsRealtime : CustomYieldInstruction
    {
        float until = -1f;
        public WaitForSecondsRealtime(float time) { waitTime = time; }
        public float waitTime { get; set; }
        public override bool keepWaiting
        {
            get
            {
                if (until < 0f) until = Time.realtimeSinceStartup + waitTime;
                if (Time.realtimeSinceStartup < until) return true;
                until = -1f;
                return false;
            }
        }
    }

    public sealed class WaitUntil : CustomYieldInstruction
    {
        readonly Func<bool> predicate;
        public WaitUntil(Func<bool> predicate) { this.predicate = predicate; }
        public override bool keepWaiting => !predicate();
    }

    public class AsyncOperation : YieldInstruction
    {
        bool done;
        Action<AsyncOperation> completedHandlers;

        public bool isDone => done;

        public event Action<AsyncOperation> completed
        {
            add { if (done) value?.Invoke(this); else completedHandlers += value; }
            remove => completedHandlers -= value;
        }

        internal void Complete()
        {
            if (done) return;
            done = true;
            completedHandlers?.Invoke(this);
        }
    }

    public sealed class Coroutine : YieldInstruction
    {
        internal readonly MonoBehaviour owner;
        internal readonly IEnumerator routine;
        internal bool done;
        internal object waitingOn;
        internal int readyFrame;
        internal float readyTime;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            this.owner = owner;
            this.routine = routine;
        }
    }
}

namespace UnityEngine.StandIn
{
    internal static class Coroutines
    {
        static readonly List<Coroutine> running = new List<Coroutine>();

        internal static void Clear() => running.Clear();

        internal static Coroutine Start(MonoBehaviour owner, IEnumerator routine)
        {
            var co = new Coroutine(owner, routine);
            running.Add(co);
            Advance(co);
            return co;
        }

        internal static void Stop(Coroutine co)
        {
            if (co == null) return;
            co.done = true;
            running.Remove(co);
        }

        internal static void Stop(MonoBehaviour owner, IEnumerator routine)
        {
            foreach (var co in running.ToArray())
                if (co.owner == owner && co.routine == routine) Stop(co);
        }

        internal static void StopAll(MonoBehaviour owner)
        {
            foreach (var co in running.ToArray())
                if (ReferenceEquals(co.owner, owner)) Stop(co);
        }

        static void Advance(Coroutine co)
        {
            while (!co.done)
            {
                bool more;
                try { more = co.routine.MoveNext(); }
                catch (Exception e)
                {
                    Debug.LogException(e);
                    more = false;
                }
                if (!more)
                {
                    co.done = true;
                    running.Remove(co);
                    return;
                }
                if (!Wait(co, co.routine.Current)) return;
            }
        }

        /// <summary>Sets what the coroutine waits for; true when it may go on at once.</summary>
        static bool Wait(Coroutine co, object current)
        {
            co.waitingOn = null;
            co.readyFrame = Time.frameCount + 1;
            co.readyTime = float.NegativeInfinity;
            switch (current)
            {
                case WaitForSeconds w:
                    co.readyTime = Time.time + w.seconds;
                    return false;
                case CustomYieldInstruction c:
                    if (!c.keepWaiting) return true;
                    co.waitingOn = c;
                    return false;
                case Coroutine other:
                    if (other.done) return true;
                    co.waitingOn = other;
                    co.readyFrame = 0;
                    return false;
                case IEnumerator nested:
                    var child = Start(co.owner, nested);
                    if (child.done) return true;
                    co.waitingOn = child;
                    co.readyFrame = 0;
                    return false;
                case AsyncOperation op:
                    if (op.isDone) return true;
                    co.waitingOn = op;
                    co.readyFrame = 0;
                    return false;
                default:
                    return false;
            }
        }

        /// <summary>After Update: each coroutine whose wait is over goes on to its next yield.</summary>
        internal static void Resume()
        {
            if (running.Count == 0) return;
            foreach (var co in running.ToArray())
            {
                if (co.done) continue;
                if (co.owner == null || !co.owner.gameObject.activeInHierarchy) { Stop(co); continue; }
                if (Time.frameCount < co.readyFrame || Time.time < co.readyTime) continue;
                switch (co.waitingOn)
                {
                    case CustomYieldInstruction c when c.keepWaiting:
                        continue;
                    case Coroutine other when !other.done:
                        continue;
                    case AsyncOperation op when !op.isDone:
                        continue;
                }
                Advance(co);
            }
        }
    }
}

// Stand-in for Unity's coroutines and yield instructions (Unity engine core): Coroutine, WaitForSeconds,
// WaitForSecondsRealtime, WaitUntil, WaitWhile, WaitForEndOfFrame, WaitForFixedUpdate,
// CustomYieldInstruction and AsyncOperation, stepped by the frame loop as Unity steps them.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class YieldInstruction { }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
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
        float until = -1;
        public float waitTime { get; set; }
        public WaitForSecondsRealtime(float time) { waitTime = time; }
        public override bool keepWaiting
        {
            get
            {
                if (until < 0) until = Time.realtimeSinceStartup + waitTime;
                if (Time.realtimeSinceStartup < until) return true;
                until = -1;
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

    public sealed class WaitWhile : CustomYieldInstruction
    {
        readonly Func<bool> predicate;
        public WaitWhile(Func<bool> predicate) { this.predicate = predicate; }
        public override bool keepWaiting => predicate();
    }

    public class AsyncOperation : YieldInstruction
    {
        bool done;
        Action<AsyncOperation> completedHandlers;

        public bool isDone => done;
        public float progress { get; protected set; }

        // Like Unity, a handler added after completion is called at once.
        public event Action<AsyncOperation> completed
        {
            add { if (done) value(this); else completedHandlers += value; }
            remove { completedHandlers -= value; }
        }

        // Called on the main thread when the operation ends.
        protected internal void Complete()
        {
            if (done) return;
            done = true;
            progress = 1f;
            completedHandlers?.Invoke(this);
        }
    }

    public sealed class Coroutine : YieldInstruction
    {
        readonly MonoBehaviour owner;
        readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        internal Func<bool> waitOver;
        internal bool endOfFrame;
        internal string InvokeName;
        internal IEnumerator Root { get; }
        internal string MethodName { get; }
        internal bool Done { get; private set; }

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            this.owner = owner;
            Root = routine;
            var typeName = routine.GetType().Name;
            MethodName = typeName.StartsWith("<") ? typeName.Substring(1, Math.Max(0, typeName.IndexOf('>') - 1)) : typeName;
            stack.Push(routine);
            FrameLoop.coroutines.Add(this);
        }

        internal void Stop()
        {
            Done = true;
            stack.Clear();
            owner.coroutines.Remove(this);
            FrameLoop.coroutines.Remove(this);
        }

        // Runs the routine until it yields something to wait for, or ends.
        internal void Step()
        {
            waitOver = null;
            endOfFrame = false;
            while (!Done)
            {
                if (stack.Count == 0) { Stop(); return; }
                var top = stack.Peek();
                bool moved;
                try { moved = top.MoveNext(); }
                catch (Exception e) { Debug.LogException(e); Stop(); return; }
                if (Done) return; // stopped during its own step: it just ends, as in Unity
                if (!moved) { stack.Pop(); continue; }
                if (top is CustomYieldInstruction) { WaitFor(() => !top.MoveNext()); return; }
                switch (top.Current)
                {
                    case null:
                    // Unity resumes a routine that yields WaitForFixedUpdate after the next
                    // physics step. Here it waits exactly as for a null yield, so it resumes on a
                    // later frame with no tie to FixedUpdate.
                    case WaitForFixedUpdate _:
                        WaitFor(null);
                        return;
                    case WaitForSeconds w:
                        var until = Time.time + w.seconds;
                        WaitFor(() => Time.time >= until, until);
                        return;
                    case WaitForEndOfFrame _:
                        endOfFrame = true;
                        WaitFrame = Time.frameCount - 1;
                        FrameLoop.Activity();
                        return;
                    case Coroutine c:
                        if (c.Done) continue;
                        WaitFor(() => c.Done);
                        return;
                    case AsyncOperation op:
                        if (op.isDone) continue;
                        WaitFor(() => op.isDone);
                        return;
                    case IEnumerator nested:
                        stack.Push(nested);
                        continue;
                    default:
                        WaitFor(null);
                        return;
                }
            }
        }

        void WaitFor(Func<bool> condition, float dueTime = -1)
        {
            waitOver = condition;
            WaitFrame = Time.frameCount;
            Due = condition == null ? Time.time : dueTime;
        }

        // The game time at which the wait ends, or -1 where it waits on a condition.
        internal float Due { get; private set; }
        internal int WaitFrame { get; private set; }
    }
}

// Stands in for the Unity engine: yield instructions for coroutines and AsyncOperation.
using System;
using System.Collections;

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
        double until = -1;
        public float waitTime { get; set; }
        public WaitForSecondsRealtime(float time) { waitTime = time; }
        public override bool keepWaiting
        {
            get
            {
                if (until < 0) until = Time.unscaledTimeD + waitTime - 1e-6;
                if (Time.unscaledTimeD < until) return true;
                until = -1;
                return false;
            }
        }
        public override void Reset() { until = -1; }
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

    // An operation the code can yield on or await. Stand-in classes finish it with MarkDone (from any thread).
    public class AsyncOperation : YieldInstruction
    {
        volatile bool done;
        float prog;
        Action<AsyncOperation> handlers;
        public virtual bool isDone => done;
        public virtual float progress { get => done ? 1f : prog; protected internal set => prog = value; }
        public int priority { get; set; }
        public bool allowSceneActivation { get; set; } = true;
        public event Action<AsyncOperation> completed
        {
            add { if (isDone) value?.Invoke(this); else handlers += value; }
            remove { handlers -= value; }
        }
        protected internal void MarkDone()
        {
            if (done) return;
            done = true;
            var h = handlers; handlers = null;
            if (h == null) return;
            if (EngineLoop.IsMainThread) h(this); else EngineLoop.Post(() => h(this));
        }
    }

    public class ResourceRequest : AsyncOperation
    {
        internal Object loaded;
        public Object asset => loaded;
    }
}

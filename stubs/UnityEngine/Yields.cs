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

    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public virtual void Reset() { }
    }

    // An operation the code can yield on or await. Stand-in classes finish it with MarkDone (from any thread).
    public class AsyncOperation : YieldInstruction
    {
        volatile bool done;
        Action<AsyncOperation> handlers;
        public virtual bool isDone => done;
        protected internal void MarkDone()
        {
            if (done) return;
            done = true;
            var h = handlers; handlers = null;
            if (h == null) return;
            if (EngineLoop.IsMainThread) h(this); else EngineLoop.Post(() => h(this));
        }
    }
}

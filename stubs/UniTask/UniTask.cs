// Stand-in for Cysharp.Threading.Tasks (UniTask; not served on NuGet).
// A small replacement over System.Threading.Tasks.Task and the stand-in engine loop (UnityEngine.EngineLoop):
// - UniTask / UniTask<T> wrap a Task (null = already completed) and have async method builders, so
//   `async UniTask`, `async UniTask<T>` and `async UniTaskVoid` methods compile and run like Task methods;
// - awaiting a UniTask from the main thread continues on the main thread; from another thread it continues
//   where the awaited work completes (as UniTask does for work that ends off the main thread);
// - Delay / Yield / NextFrame run on the loop's simulated clock (EngineLoop.Until/NextFrame);
// - SwitchToThreadPool runs the rest of the method on the thread pool and counts each stretch that runs
//   there in EngineLoop.Pending, so EngineLoop.Step waits for it; SwitchToMainThread posts the rest to the
//   loop (EngineLoop.Post);
// - Forget() and `async UniTaskVoid` log an unhandled exception with Debug.LogException
//   (OperationCanceledException is ignored, as UniTask does by default).
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;

namespace Cysharp.Threading.Tasks
{
    /// <summary>
    /// Keeps every UniTask and UniTask&lt;T&gt; a thin shell over a Task. The builders make that
    /// Task through the BCL's AsyncTaskMethodBuilder, Status reads its state, and each of their
    /// awaiters hands its continuation to Continue.On, so one rule decides on which thread an
    /// awaiting method resumes. A null Task counts as a finished success, which is why the awaiters
    /// and Status test for null before touching it. Delay and RunOnThreadPool are themselves async
    /// UniTask methods, built on EngineLoop.Until and the two thread-switch awaitables, so the same
    /// rules apply to them.
    /// </summary>
    public enum PlayerLoopTiming
    {
        /// <summary>
        /// Only Update is defined in this stub; the real enum also lists the other player-loop
        /// phases, such as Initialization, FixedUpdate and PostLateUpdate, with Update at the same
        /// value 8.
        /// </summary>
        Update = 8
    }

    public enum DelayType { DeltaTime, UnscaledDeltaTime, Realtime }

    public enum UniTaskStatus { Pending = 0, Succeeded = 1, Faulted = 2, Canceled = 3 }

    internal static class Continue
    {
        // Awaited on the main thread: the continuation runs on the main thread (inline if the work
        // completes there, else posted to the loop). Awaited elsewhere: it runs where the work completes.
        public static void On(Task task, Action continuation)
        {
            // The loop's main SynchronizationContext inlines a continuation when the work completes on the
            // main thread and posts it to the loop otherwise. (ConfigureAwait(false) continuations are sent to
            // the pool by .NET whenever a custom SynchronizationContext is current, so they are not used here.)
            if (EngineLoop.IsMainThread && SynchronizationContext.Current != null)
                task.GetAwaiter().UnsafeOnCompleted(continuation);
            else if (EngineLoop.IsMainThread)
                task.ConfigureAwait(false).GetAwaiter().UnsafeOnCompleted(() =>
                {
                    if (EngineLoop.IsMainThread) continuation();
                    else EngineLoop.Post(continuation);
                });
            else
                task.ConfigureAwait(false).GetAwaiter().UnsafeOnCompleted(continuation);
        }

        public static UniTaskStatus Status(Task task)
        {
            if (task == null || task.IsCompletedSuccessfully) return UniTaskStatus.Succeeded;
            if (task.IsCanceled) return UniTaskStatus.Canceled;
            if (task.IsFaulted) return UniTaskStatus.Faulted;
            return UniTaskStatus.Pending;
        }

        public static void Publish(Exception e)
        {
            if (e is OperationCanceledException) return;
            UnityEngine.Debug.LogException(e);
        }
    }

    [AsyncMethodBuilder(typeof(AsyncUniTaskMethodBuilder))]
    public readonly partial struct UniTask
    {
        readonly Task _task;

        public UniTask(Task task) { _task = task; }

        public UniTaskStatus Status { get { return Continue.Status(_task); } }

        public Awaiter GetAwaiter() { return new Awaiter(_task); }

        public readonly struct Awaiter : ICriticalNotifyCompletion
        {
            readonly Task _task;
            public Awaiter(Task task) { _task = task; }
            public bool IsCompleted { get { return _task == null || _task.IsCompleted; } }
            public void GetResult() { _task?.GetAwaiter().GetResult(); }
            public void OnCompleted(Action continuation) { UnsafeOnCompleted(continuation); }

            public void UnsafeOnCompleted(Action continuation)
            {
                if (_task == null) continuation();
                else Continue.On(_task, continuation);
            }
        }

        // ---- time and frames (simulated clock) ----

        public static UniTask Delay(int millisecondsDelay, bool ignoreTimeScale = false, PlayerLoopTiming delayTiming = PlayerLoopTiming.Update,
            CancellationToken cancellationToken = default, bool cancelImmediately = false)
        {
            // This stub ignores delayTiming and cancelImmediately, unlike UniTask, which waits in
            // the named player-loop phase and, with cancelImmediately, ends the delay as soon as
            // the token is cancelled; here a cancelled token is only noticed when the loop next
            // checks the Until condition.
            return DelayCore(millisecondsDelay / 1000f, ignoreTimeScale ? DelayType.UnscaledDeltaTime : DelayType.DeltaTime, cancellationToken);
        }

        public static UniTask Delay(TimeSpan delayTimeSpan, DelayType delayType, PlayerLoopTiming delayTiming = PlayerLoopTiming.Update,
            CancellationToken cancellationToken = default, bool cancelImmediately = false)
        {
            return DelayCore((float)delayTimeSpan.TotalSeconds, delayType, cancellationToken);
        }

        static Func<float> Clock(DelayType type)
        {
            switch (type)
            {
                case DelayType.UnscaledDeltaTime: return () => Time.unscaledTime;
                case DelayType.Realtime: return () => Time.realtimeSinceStartup;
                default: return () => Time.time;
            }
        }

        static async UniTask DelayCore(float seconds, DelayType type, CancellationToken ct)
        {
            ct.ThrowIfCancellationRequested();
            var clock = Clock(type);
            float end = clock() + seconds;
            await EngineLoop.Until(() => clock() >= end - 1e-4f || ct.IsCancellationRequested); // 1e-4: float steps of 0.02 s
            ct.ThrowIfCancellationRequested();
        }

        // Continues on the main thread in the next frame.
        public static UniTask Yield() { return NextFrame(); }
        public static UniTask NextFrame() { return new UniTask(EngineLoop.NextFrame()); }

        // ---- threads ----

        public static SwitchToThreadPoolAwaitable SwitchToThreadPool() { return default; }

        public static SwitchToMainThreadAwaitable SwitchToMainThread(CancellationToken cancellationToken = default)
        {
            return new SwitchToMainThreadAwaitable(cancellationToken);
        }

        public static async UniTask RunOnThreadPool(Action action, bool configureAwait = true, CancellationToken cancellationToken = default)
        {
            cancellationToken.ThrowIfCancellationRequested();
            await SwitchToThreadPool();
            try { action(); }
            finally { if (configureAwait) await SwitchToMainThread(); }
            cancellationToken.ThrowIfCancellationRequested();
        }

        public static async UniTask<T> RunOnThreadPool<T>(Func<T> func, bool configureAwait = true, CancellationToken cancellationToken = default)
        {
            cancellationToken.ThrowIfCancellationRequested();
            await SwitchToThreadPool();
            T result;
            try { result = func(); }
            finally { if (configureAwait) await SwitchToMainThread(); }
            cancellationToken.ThrowIfCancellationRequested();
            return result;
        }

        public override string ToString() { return "UniTask(" + Status + ")"; }
    }

    [AsyncMethodBuilder(typeof(AsyncUniTaskMethodBuilder<>))]
    public readonly struct UniTask<T>
    {
        readonly Task<T> _task;
        readonly T _result;
        public UniTask(Task<T> task) { _task = task; _result = default; }

        public UniTaskStatus Status { get { return Continue.Status(_task); } }

        public Awaiter GetAwaiter() { return new Awaiter(_task, _result); }

        public readonly struct Awaiter : ICriticalNotifyCompletion
        {
            readonly Task<T> _task;
            readonly T _result;
            public Awaiter(Task<T> task, T result) { _task = task; _result = result; }
            public bool IsCompleted { get { return _task == null || _task.IsCompleted; } }
            public T GetResult() { return _task == null ? _result : _task.GetAwaiter().GetResult(); }
            public void OnCompleted(Action continuation) { UnsafeOnCompleted(continuation); }

            public void UnsafeOnCompleted(Action continuation)
            {
                if (_task == null) continuation();
                else Continue.On(_task, continuation);
            }
        }

        public override string ToString() { return _task == null ? "(" + _result + ")" : "UniTask<" + typeof(T).Name + ">(" + Status + ")"; }
    }

    // Return type of fire-and-forget async methods; exceptions are logged by its builder.
    [AsyncMethodBuilder(typeof(AsyncUniTaskVoidMethodBuilder))]
    public readonly struct UniTaskVoid
    {
        public void Forget() { }
    }

    public readonly struct SwitchToThreadPoolAwaitable
    {
        public Awaiter GetAwaiter() { return default; }

        public readonly struct Awaiter : ICriticalNotifyCompletion
        {
            public bool IsCompleted { get { return false; } }
            public void GetResult() { }
            public void OnCompleted(Action continuation) { UnsafeOnCompleted(continuation); }

            // The stretch of the method that runs on the pool counts in EngineLoop.Pending until it
            // returns (ends, or awaits something such as SwitchToMainThread).
            public void UnsafeOnCompleted(Action continuation)
            {
                Interlocked.Increment(ref EngineLoop.Pending);
                ThreadPool.UnsafeQueueUserWorkItem(_ =>
                {
                    try { continuation(); }
                    finally { Interlocked.Decrement(ref EngineLoop.Pending); }
                }, null);
            }
        }
    }

    public readonly struct SwitchToMainThreadAwaitable
    {
        readonly CancellationToken _ct;
        public SwitchToMainThreadAwaitable(CancellationToken ct) { _ct = ct; }
        public Awaiter GetAwaiter() { return new Awaiter(_ct); }

        public readonly struct Awaiter : ICriticalNotifyCompletion
        {
            readonly CancellationToken _ct;
            public Awaiter(CancellationToken ct) { _ct = ct; }
            public bool IsCompleted { get { return EngineLoop.IsMainThread; } }
            public void GetResult() { _ct.ThrowIfCancellationRequested(); }
            public void OnCompleted(Action continuation) { UnsafeOnCompleted(continuation); }
            public void UnsafeOnCompleted(Action continuation) { EngineLoop.Post(continuation); }
        }
    }

    public static class UniTaskExtensions
    {
        public static void Forget(this UniTask task)
        {
            var a = task.GetAwaiter();
            if (a.IsCompleted) Observe(a);
            else a.UnsafeOnCompleted(() => Observe(a));
        }

        public static void Forget<T>(this UniTask<T> task)
        {
            var a = task.GetAwaiter();
            if (a.IsCompleted) Observe(a);
            else a.UnsafeOnCompleted(() => Observe(a));
        }

        static void Observe(UniTask.Awaiter a)
        {
            try { a.GetResult(); }
            catch (Exception e) { Continue.Publish(e); }
        }

        static void Observe<T>(UniTask<T>.Awaiter a)
        {
            try { a.GetResult(); }
            catch (Exception e) { Continue.Publish(e); }
        }
    }

    // ---- async method builders (over the BCL's AsyncTaskMethodBuilder) ----

    public struct AsyncUniTaskMethodBuilder
    {
        AsyncTaskMethodBuilder _inner;

        public static AsyncUniTaskMethodBuilder Create() { return new AsyncUniTaskMethodBuilder { _inner = AsyncTaskMethodBuilder.Create() }; }
        public UniTask Task { get { return new UniTask(_inner.Task); } }
        public void Start<TStateMachine>(ref TStateMachine stateMachine) where TStateMachine : IAsyncStateMachine { _inner.Start(ref stateMachine); }
        public void SetStateMachine(IAsyncStateMachine stateMachine) { _inner.SetStateMachine(stateMachine); }
        public void SetResult() { _inner.SetResult(); }
        public void SetException(Exception exception) { _inner.SetException(exception); }

        public void AwaitOnCompleted<TAwaiter, TStateMachine>(ref TAwaiter awaiter, ref TStateMachine stateMachine)
            where TAwaiter : INotifyCompletion where TStateMachine : IAsyncStateMachine
        { _inner.AwaitOnCompleted(ref awaiter, ref stateMachine); }

        public void AwaitUnsafeOnCompleted<TAwaiter, TStateMachine>(ref TAwaiter awaiter, ref TStateMachine stateMachine)
            where TAwaiter : ICriticalNotifyCompletion where TStateMachine : IAsyncStateMachine
        { _inner.AwaitUnsafeOnCompleted(ref awaiter, ref stateMachine); }
    }

    public struct AsyncUniTaskMethodBuilder<T>
    {
        AsyncTaskMethodBuilder<T> _inner;

        public static AsyncUniTaskMethodBuilder<T> Create() { return new AsyncUniTaskMethodBuilder<T> { _inner = AsyncTaskMethodBuilder<T>.Create() }; }
        public UniTask<T> Task { get { return new UniTask<T>(_inner.Task); } }
        public void Start<TStateMachine>(ref TStateMachine stateMachine) where TStateMachine : IAsyncStateMachine { _inner.Start(ref stateMachine); }
        public void SetStateMachine(IAsyncStateMachine stateMachine) { _inner.SetStateMachine(stateMachine); }
        public void SetResult(T result) { _inner.SetResult(result); }
        public void SetException(Exception exception) { _inner.SetException(exception); }

        public void AwaitOnCompleted<TAwaiter, TStateMachine>(ref TAwaiter awaiter, ref TStateMachine stateMachine)
            where TAwaiter : INotifyCompletion where TStateMachine : IAsyncStateMachine
        { _inner.AwaitOnCompleted(ref awaiter, ref stateMachine); }

        public void AwaitUnsafeOnCompleted<TAwaiter, TStateMachine>(ref TAwaiter awaiter, ref TStateMachine stateMachine)
            where TAwaiter : ICriticalNotifyCompletion where TStateMachine : IAsyncStateMachine
        { _inner.AwaitUnsafeOnCompleted(ref awaiter, ref stateMachine); }
    }

    public struct AsyncUniTaskVoidMethodBuilder
    {
        AsyncTaskMethodBuilder _inner;

        public static AsyncUniTaskVoidMethodBuilder Create() { return new AsyncUniTaskVoidMethodBuilder { _inner = AsyncTaskMethodBuilder.Create() }; }
        public UniTaskVoid Task { get { return default; } }
        public void Start<TStateMachine>(ref TStateMachine stateMachine) where TStateMachine : IAsyncStateMachine { _inner.Start(ref stateMachine); }
        public void SetStateMachine(IAsyncStateMachine stateMachine) { _inner.SetStateMachine(stateMachine); }
        public void SetResult() { _inner.SetResult(); }

        public void SetException(Exception exception)
        {
            Continue.Publish(exception);
            _inner.SetResult();
        }

        public void AwaitOnCompleted<TAwaiter, TStateMachine>(ref TAwaiter awaiter, ref TStateMachine stateMachine)
            where TAwaiter : INotifyCompletion where TStateMachine : IAsyncStateMachine
        { _inner.AwaitOnCompleted(ref awaiter, ref stateMachine); }

        public void AwaitUnsafeOnCompleted<TAwaiter, TStateMachine>(ref TAwaiter awaiter, ref TStateMachine stateMachine)
            where TAwaiter : ICriticalNotifyCompletion where TStateMachine : IAsyncStateMachine
        { _inner.AwaitUnsafeOnCompleted(ref awaiter, ref stateMachine); }
    }
}

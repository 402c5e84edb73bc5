// Stand-in for Cysharp.Threading.Tasks (UniTask; not served on NuGet).
// A small replacement over System.Threading.Tasks.Task and the stand-in engine loop (UnityEngine.EngineLoop):
// - UniTask / UniTask<T> wrap a Task (null = already completed) and have async method builders, so
//   `async UniTask`, `async UniTask<T>` and `async UniTaskVoid` methods compile and run like Task methods;
// - awaiting a UniTask from the main thread continues on the main thread; from another thread it continues
//   where the awaited work completes (as UniTask does for work that ends off the main thread);
// - Delay / Yield / NextFrame / WaitUntil run on the loop's simulated clock (EngineLoop.Until/NextFrame);
// - SwitchToThreadPool runs the rest of the method on the thread pool and counts each stretch that runs
//   there in EngineLoop.Pending, so EngineLoop.Step waits for it; SwitchToMainThread posts the rest to the
//   loop (EngineLoop.Post);
// - ToUniTask()/WithCancellation() on AsyncOperation and UnityWebRequestAsyncOperation wait for isDone on the
//   loop (a failed web request throws UnityWebRequestException, as UniTask does);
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
    public enum PlayerLoopTiming
    {
        Initialization = 0, LastInitialization = 1,
        EarlyUpdate = 2, LastEarlyUpdate = 3,
        FixedUpdate = 4, LastFixedUpdate = 5,
        PreUpdate = 6, LastPreUpdate = 7,
        Update = 8, LastUpdate = 9,
        PreLateUpdate = 10, LastPreLateUpdate = 11,
        PostLateUpdate = 12, LastPostLateUpdate = 13,
        TimeUpdate = 14, LastTimeUpdate = 15,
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

        public static readonly UniTask CompletedTask = default;

        public UniTaskStatus Status { get { return Continue.Status(_task); } }

        public Awaiter GetAwaiter() { return new Awaiter(_task); }

        public Task AsTask() { return _task ?? Task.CompletedTask; }

        public UniTask Preserve() { return this; }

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

        // ---- factories ----

        public static UniTask<T> FromResult<T>(T value) { return new UniTask<T>(value); }
        public static UniTask FromException(Exception e) { return new UniTask(Task.FromException(e)); }
        public static UniTask<T> FromException<T>(Exception e) { return new UniTask<T>(Task.FromException<T>(e)); }

        public static UniTask FromCanceled(CancellationToken ct = default)
        {
            return new UniTask(Task.FromCanceled(ct.IsCancellationRequested ? ct : new CancellationToken(true)));
        }

        public static UniTask Never(CancellationToken ct = default)
        {
            var tcs = new TaskCompletionSource<bool>();
            if (ct.CanBeCanceled) ct.Register(() => tcs.TrySetCanceled(ct));
            return new UniTask(tcs.Task);
        }

        // ---- time and frames (simulated clock) ----

        public static UniTask Delay(int millisecondsDelay, bool ignoreTimeScale = false, PlayerLoopTiming delayTiming = PlayerLoopTiming.Update,
            CancellationToken cancellationToken = default, bool cancelImmediately = false)
        {
            return DelayCore(millisecondsDelay / 1000f, ignoreTimeScale ? DelayType.UnscaledDeltaTime : DelayType.DeltaTime, cancellationToken);
        }

        public static UniTask Delay(TimeSpan delayTimeSpan, bool ignoreTimeScale = false, PlayerLoopTiming delayTiming = PlayerLoopTiming.Update,
            CancellationToken cancellationToken = default, bool cancelImmediately = false)
        {
            return DelayCore((float)delayTimeSpan.TotalSeconds, ignoreTimeScale ? DelayType.UnscaledDeltaTime : DelayType.DeltaTime, cancellationToken);
        }

        public static UniTask Delay(int millisecondsDelay, DelayType delayType, PlayerLoopTiming delayTiming = PlayerLoopTiming.Update,
            CancellationToken cancellationToken = default, bool cancelImmediately = false)
        {
            return DelayCore(millisecondsDelay / 1000f, delayType, cancellationToken);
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

        public static async UniTask DelayFrame(int delayFrameCount, PlayerLoopTiming delayTiming = PlayerLoopTiming.Update, CancellationToken cancellationToken = default)
        {
            for (int i = 0; i < delayFrameCount; i++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                await EngineLoop.NextFrame();
            }
            cancellationToken.ThrowIfCancellationRequested();
        }

        // Continues on the main thread in the next frame.
        public static UniTask Yield() { return NextFrame(); }
        public static UniTask Yield(PlayerLoopTiming timing) { return NextFrame(); }
        public static UniTask Yield(CancellationToken cancellationToken) { return NextFrame(cancellationToken); }
        public static UniTask Yield(PlayerLoopTiming timing, CancellationToken cancellationToken) { return NextFrame(cancellationToken); }
        public static UniTask NextFrame() { return new UniTask(EngineLoop.NextFrame()); }
        public static UniTask NextFrame(PlayerLoopTiming timing) { return NextFrame(); }
        public static UniTask NextFrame(PlayerLoopTiming timing, CancellationToken cancellationToken) { return NextFrame(cancellationToken); }
        public static UniTask WaitForEndOfFrame() { return NextFrame(); }
        public static UniTask WaitForFixedUpdate() { return NextFrame(); }

        public static async UniTask NextFrame(CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            await EngineLoop.NextFrame();
            cancellationToken.ThrowIfCancellationRequested();
        }

        public static async UniTask WaitUntil(Func<bool> predicate, PlayerLoopTiming timing = PlayerLoopTiming.Update, CancellationToken cancellationToken = default)
        {
            cancellationToken.ThrowIfCancellationRequested();
            await EngineLoop.Until(() => predicate() || cancellationToken.IsCancellationRequested);
            cancellationToken.ThrowIfCancellationRequested();
        }

        public static UniTask WaitWhile(Func<bool> predicate, PlayerLoopTiming timing = PlayerLoopTiming.Update, CancellationToken cancellationToken = default)
        {
            return WaitUntil(() => !predicate(), timing, cancellationToken);
        }

        // ---- threads ----

        public static SwitchToThreadPoolAwaitable SwitchToThreadPool() { return default; }

        public static SwitchToMainThreadAwaitable SwitchToMainThread(CancellationToken cancellationToken = default)
        {
            return new SwitchToMainThreadAwaitable(cancellationToken);
        }

        public static SwitchToMainThreadAwaitable SwitchToMainThread(PlayerLoopTiming timing, CancellationToken cancellationToken = default)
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

        public static async UniTask RunOnThreadPool(Func<UniTask> func, bool configureAwait = true, CancellationToken cancellationToken = default)
        {
            cancellationToken.ThrowIfCancellationRequested();
            await SwitchToThreadPool();
            try { await func(); }
            finally { if (configureAwait) await SwitchToMainThread(); }
            cancellationToken.ThrowIfCancellationRequested();
        }

        public static async UniTask<T> RunOnThreadPool<T>(Func<UniTask<T>> func, bool configureAwait = true, CancellationToken cancellationToken = default)
        {
            cancellationToken.ThrowIfCancellationRequested();
            await SwitchToThreadPool();
            T result;
            try { result = await func(); }
            finally { if (configureAwait) await SwitchToMainThread(); }
            cancellationToken.ThrowIfCancellationRequested();
            return result;
        }

        // ---- combinators ----

        public static UniTask WhenAll(params UniTask[] tasks) { return new UniTask(Task.WhenAll(tasks.Select(t => t.AsTask()))); }
        public static UniTask WhenAll(System.Collections.Generic.IEnumerable<UniTask> tasks) { return WhenAll(tasks.ToArray()); }

        public static UniTask<T[]> WhenAll<T>(params UniTask<T>[] tasks) { return new UniTask<T[]>(Task.WhenAll(tasks.Select(t => t.AsTask()))); }
        public static UniTask<T[]> WhenAll<T>(System.Collections.Generic.IEnumerable<UniTask<T>> tasks) { return WhenAll(tasks.ToArray()); }

        public static async UniTask<int> WhenAny(params UniTask[] tasks)
        {
            var all = tasks.Select(t => t.AsTask()).ToArray();
            var won = await Task.WhenAny(all);
            await won;
            return Array.IndexOf(all, won);
        }

        public static async UniTask<(int winArgumentIndex, T result)> WhenAny<T>(params UniTask<T>[] tasks)
        {
            var all = tasks.Select(t => t.AsTask()).ToArray();
            var won = await Task.WhenAny(all);
            return (Array.IndexOf(all, won), await won);
        }

        public override string ToString() { return "UniTask(" + Status + ")"; }
    }

    [AsyncMethodBuilder(typeof(AsyncUniTaskMethodBuilder<>))]
    public readonly struct UniTask<T>
    {
        readonly Task<T> _task;
        readonly T _result;

        public UniTask(T result) { _task = null; _result = result; }
        public UniTask(Task<T> task) { _task = task; _result = default; }

        public UniTaskStatus Status { get { return Continue.Status(_task); } }

        public Awaiter GetAwaiter() { return new Awaiter(_task, _result); }

        public Task<T> AsTask() { return _task ?? Task.FromResult(_result); }

        public UniTask AsUniTask() { return new UniTask(_task); }

        public UniTask<T> Preserve() { return this; }

        public static implicit operator UniTask(UniTask<T> task) { return task.AsUniTask(); }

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

    public class UniTaskCompletionSource
    {
        readonly TaskCompletionSource<bool> _tcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        public UniTask Task { get { return new UniTask(_tcs.Task); } }
        public bool TrySetResult() { return _tcs.TrySetResult(true); }
        public bool TrySetException(Exception e) { return _tcs.TrySetException(e); }
        public bool TrySetCanceled(CancellationToken ct = default) { return _tcs.TrySetCanceled(ct); }
    }

    public class UniTaskCompletionSource<T>
    {
        readonly TaskCompletionSource<T> _tcs = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        public UniTask<T> Task { get { return new UniTask<T>(_tcs.Task); } }
        public bool TrySetResult(T result) { return _tcs.TrySetResult(result); }
        public bool TrySetException(Exception e) { return _tcs.TrySetException(e); }
        public bool TrySetCanceled(CancellationToken ct = default) { return _tcs.TrySetCanceled(ct); }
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

        public static UniTask AsUniTask(this Task task, bool useCurrentSynchronizationContext = true) { return new UniTask(task); }
        public static UniTask<T> AsUniTask<T>(this Task<T> task, bool useCurrentSynchronizationContext = true) { return new UniTask<T>(task); }
        public static UniTask AsUniTask<T>(this UniTask<T> task) { return task.AsUniTask(); }
        public static Task AsTask(this UniTask task) { return task.AsTask(); }
        public static Task<T> AsTask<T>(this UniTask<T> task) { return task.AsTask(); }
        public static UniTask ToUniTask(this Task task) { return new UniTask(task); }
        public static UniTask<T> ToUniTask<T>(this Task<T> task) { return new UniTask<T>(task); }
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

namespace Cysharp.Threading.Tasks
{
    using UnityEngine.Networking;

    // Thrown by awaiting UnityWebRequestAsyncOperation.ToUniTask() when the request ends in an error.
    public class UnityWebRequestException : Exception
    {
        public UnityWebRequestException(UnityWebRequest unityWebRequest)
            : base(unityWebRequest.error + (string.IsNullOrEmpty(SafeText(unityWebRequest)) ? "" : Environment.NewLine + SafeText(unityWebRequest)))
        {
            UnityWebRequest = unityWebRequest;
            Result = unityWebRequest.result;
            Error = unityWebRequest.error;
            Text = SafeText(unityWebRequest);
            ResponseCode = unityWebRequest.responseCode;
        }

        public UnityWebRequest UnityWebRequest { get; }
        public UnityWebRequest.Result Result { get; }
        public string Error { get; }
        public string Text { get; }
        public long ResponseCode { get; }

        static string SafeText(UnityWebRequest r)
        {
            try { return r.downloadHandler?.text; } catch { return null; }
        }
    }

    // UniTask's extensions for the engine's async operations (the engine stand-in gives them GetAwaiter itself).
    public static class UnityAsyncExtensions
    {
        public static async UniTask ToUniTask(this UnityEngine.AsyncOperation asyncOperation, IProgress<float> progress = null,
            PlayerLoopTiming timing = PlayerLoopTiming.Update, CancellationToken cancellationToken = default, bool cancelImmediately = false)
        {
            await EngineLoop.Until(() => asyncOperation.isDone || cancellationToken.IsCancellationRequested);
            cancellationToken.ThrowIfCancellationRequested();
            progress?.Report(1f);
        }

        public static UniTask WithCancellation(this UnityEngine.AsyncOperation asyncOperation, CancellationToken cancellationToken)
        {
            return asyncOperation.ToUniTask(cancellationToken: cancellationToken);
        }

        public static async UniTask<UnityWebRequest> ToUniTask(this UnityWebRequestAsyncOperation asyncOperation, IProgress<float> progress = null,
            PlayerLoopTiming timing = PlayerLoopTiming.Update, CancellationToken cancellationToken = default, bool cancelImmediately = false)
        {
            await EngineLoop.Until(() =>
            {
                progress?.Report(asyncOperation.progress);
                return asyncOperation.isDone || cancellationToken.IsCancellationRequested;
            });
            var request = asyncOperation.webRequest;
            if (cancellationToken.IsCancellationRequested && !asyncOperation.isDone)
            {
                request.Abort();
                throw new OperationCanceledException(cancellationToken);
            }
            if (request.result == UnityWebRequest.Result.ConnectionError || request.result == UnityWebRequest.Result.ProtocolError
                || request.result == UnityWebRequest.Result.DataProcessingError)
                throw new UnityWebRequestException(request);
            return request;
        }

        public static UniTask<UnityWebRequest> WithCancellation(this UnityWebRequestAsyncOperation asyncOperation, CancellationToken cancellationToken)
        {
            return asyncOperation.ToUniTask(cancellationToken: cancellationToken);
        }
    }
}

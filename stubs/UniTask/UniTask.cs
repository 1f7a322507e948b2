// Stand-in for UniTask (Cysharp.Threading.Tasks): UniTask / UniTask<T> wrap a System.Threading.Tasks.Task;
// awaiting one resumes on the awaiting thread's SynchronizationContext (the frame loop's on the main thread).
// Delay counts game time and NextFrame/WaitUntil run on the frame loop.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;

namespace Cysharp.Threading.Tasks
{
    public enum DelayType { DeltaTime, UnscaledDeltaTime, Realtime }

    public enum PlayerLoopTiming
    {
        Initialization, LastInitialization, EarlyUpdate, LastEarlyUpdate, FixedUpdate, LastFixedUpdate,
        PreUpdate, LastPreUpdate, Update, LastUpdate, PreLateUpdate, LastPreLateUpdate, PostLateUpdate, LastPostLateUpdate
    }

    [AsyncMethodBuilder(typeof(CompilerServices.AsyncUniTaskMethodBuilder))]
    public readonly struct UniTask
    {
        readonly Task task; // null: already completed

        public UniTask(Task task) { this.task = task; }

        public static UniTask CompletedTask => default;

        /// <summary>
        /// Awaiting goes through a Task, so a UniTask in this stub can be awaited more than once,
        /// whereas a real UniTask may be awaited only once.
        /// </summary>
        public TaskAwaiter GetAwaiter() => AsTask().GetAwaiter();
        public Task AsTask() => task ?? Task.CompletedTask;

        public static UniTask FromCanceled(CancellationToken token = default) => new UniTask(Task.FromCanceled(token.IsCancellationRequested ? token : new CancellationToken(true)));

        /// <summary>
        /// timing is ignored and the action goes to the frame loop, while UniTask queues it at the
        /// given player loop timing.
        /// </summary>
        public static void Post(Action action, PlayerLoopTiming timing = PlayerLoopTiming.Update) => FrameLoop.Post(action);

        public static UniTask Delay(int millisecondsDelay, bool ignoreTimeScale = false, PlayerLoopTiming delayTiming = PlayerLoopTiming.Update, CancellationToken cancellationToken = default) =>
            Delay(TimeSpan.FromMilliseconds(millisecondsDelay), ignoreTimeScale, delayTiming, cancellationToken);

        /// <summary>
        /// ignoreTimeScale and delayTiming are not passed on, so the wait runs in the frame loop's
        /// time either way, and DelayType (mapped below to ignoreTimeScale) has no effect either.
        /// UniTask waits in unscaled time when ignoreTimeScale is true and in real time for
        /// DelayType.Realtime.
        /// </summary>
        public static UniTask Delay(TimeSpan delayTimeSpan, bool ignoreTimeScale = false, PlayerLoopTiming delayTiming = PlayerLoopTiming.Update, CancellationToken cancellationToken = default) =>
            Wait(cancellationToken, tcs => FrameLoop.After((float)delayTimeSpan.TotalSeconds, () => tcs.TrySetResult()));

        public static UniTask Delay(int millisecondsDelay, DelayType delayType, PlayerLoopTiming delayTiming = PlayerLoopTiming.Update, CancellationToken cancellationToken = default) =>
            Delay(TimeSpan.FromMilliseconds(millisecondsDelay), delayType, delayTiming, cancellationToken);

        public static UniTask Delay(TimeSpan delayTimeSpan, DelayType delayType, PlayerLoopTiming delayTiming = PlayerLoopTiming.Update, CancellationToken cancellationToken = default) =>
            Delay(delayTimeSpan, delayType != DelayType.DeltaTime, delayTiming, cancellationToken);

        // Completes on a later frame than the one it was called in.
        public static UniTask NextFrame(CancellationToken cancellationToken = default) => NextFrame(PlayerLoopTiming.Update, cancellationToken);
        /// <summary>
        /// In this stub Yield waits for a later frame, as NextFrame does, while UniTask's Yield
        /// resumes at the next Update of the player loop, which can fall in the same frame.
        /// </summary>
        public static UniTask Yield() => NextFrame();

        /// <summary>
        /// timing is ignored here, while UniTask resumes at that player loop timing.
        /// </summary>
        public static UniTask NextFrame(PlayerLoopTiming timing, CancellationToken cancellationToken = default)
        {
            int frame = Time.frameCount;
            return Wait(cancellationToken, tcs => FrameLoop.EveryFrame(() =>
            {
                if (tcs.Task.IsCompleted) return false;
                if (Time.frameCount <= frame) return true;
                tcs.TrySetResult();
                return false;
            }));
        }

        // The predicate is checked once a frame.
        public static UniTask WaitUntil(Func<bool> predicate, PlayerLoopTiming timing = PlayerLoopTiming.Update, CancellationToken cancellationToken = default) =>
            Wait(cancellationToken, tcs => FrameLoop.EveryFrame(() =>
            {
                if (tcs.Task.IsCompleted) return false;
                bool done;
                try { done = predicate(); }
                catch (Exception e) { tcs.TrySetException(e); return false; }
                if (done) tcs.TrySetResult();
                return !done;
            }));

        public static UniTask WhenAll(params UniTask[] tasks) => new UniTask(Task.WhenAll(tasks.Select(t => t.AsTask())));
        public static UniTask WhenAll(IEnumerable<UniTask> tasks) => new UniTask(Task.WhenAll(tasks.Select(t => t.AsTask())));
        public static UniTask<T[]> WhenAll<T>(params UniTask<T>[] tasks) => new UniTask<T[]>(Task.WhenAll(tasks.Select(t => t.AsTask())));
        public static UniTask<T[]> WhenAll<T>(IEnumerable<UniTask<T>> tasks) => new UniTask<T[]>(Task.WhenAll(tasks.Select(t => t.AsTask())));

        // A task completed by `start` (run on the main thread) or cancelled by the token.
        static UniTask Wait(CancellationToken cancellationToken, Action<TaskCompletionSource> start)
        {
            if (cancellationToken.IsCancellationRequested) return FromCanceled(cancellationToken);
            var tcs = new TaskCompletionSource();
            if (cancellationToken.CanBeCanceled)
            {
                var registration = cancellationToken.Register(() => tcs.TrySetCanceled(cancellationToken));
                tcs.Task.ContinueWith(_ => registration.Dispose(), TaskContinuationOptions.ExecuteSynchronously);
            }
            if (FrameLoop.IsMainThread) start(tcs); else FrameLoop.Post(() => start(tcs));
            return new UniTask(tcs.Task);
        }
    }

    [AsyncMethodBuilder(typeof(CompilerServices.AsyncUniTaskMethodBuilder<>))]
    public readonly struct UniTask<T>
    {
        readonly Task<T> task;

        public UniTask(Task<T> task) { this.task = task; }

        public TaskAwaiter<T> GetAwaiter() => AsTask().GetAwaiter();
        public Task<T> AsTask() => task ?? Task.FromResult(default(T));
    }

    // The result of an `async UniTaskVoid` method: it runs by itself; an exception is logged.
    [AsyncMethodBuilder(typeof(CompilerServices.AsyncUniTaskVoidMethodBuilder))]
    public readonly struct UniTaskVoid
    {
        public void Forget() { }
    }

    public static class UniTaskExtensions
    {
        /// <summary>
        /// useCurrentSynchronizationContext is ignored here, while in UniTask true makes the
        /// continuation run on the captured synchronization context.
        /// </summary>
        public static UniTask AsUniTask(this Task task, bool useCurrentSynchronizationContext = true) => new UniTask(task);
        public static UniTask<T> AsUniTask<T>(this Task<T> task, bool useCurrentSynchronizationContext = true) => new UniTask<T>(task);

        // Runs the coroutine on `coroutineRunner`; completes when it ends.
        public static UniTask ToUniTask(this IEnumerator enumerator, MonoBehaviour coroutineRunner)
        {
            var tcs = new TaskCompletionSource();
            IEnumerator Run()
            {
                yield return coroutineRunner.StartCoroutine(enumerator);
                tcs.TrySetResult();
            }
            coroutineRunner.StartCoroutine(Run());
            return new UniTask(tcs.Task);
        }

        // A coroutine that waits for the task; its exception goes to the handler, else is thrown in the coroutine.
        public static IEnumerator ToCoroutine(this UniTask task, Action<Exception> exceptionHandler = null)
        {
            var t = task.AsTask();
            while (!t.IsCompleted) yield return null;
            try { t.GetAwaiter().GetResult(); }
            catch (Exception e) when (exceptionHandler != null) { exceptionHandler(e); }
        }

        public static UniTask AttachExternalCancellation(this UniTask task, CancellationToken cancellationToken) =>
            cancellationToken.CanBeCanceled ? new UniTask(task.AsTask().WaitAsync(cancellationToken)) : task;

        public static UniTask<T> AttachExternalCancellation<T>(this UniTask<T> task, CancellationToken cancellationToken) =>
            cancellationToken.CanBeCanceled ? new UniTask<T>(task.AsTask().WaitAsync(cancellationToken)) : task;

        public static void Forget(this UniTask task) => Observe(task.AsTask());
        public static void Forget<T>(this UniTask<T> task) => Observe(task.AsTask());

        static void Observe(Task task)
        {
            if (task.IsCompletedSuccessfully) return;
            task.ContinueWith(t => UniTaskScheduler.PublishUnobservedTaskException(t.Exception.InnerException),
                TaskContinuationOptions.OnlyOnFaulted | TaskContinuationOptions.ExecuteSynchronously);
        }
    }

    public static class UniTaskScheduler
    {
        // Like UniTask, cancellations are not reported and the exception is logged on the main thread.
        public static void PublishUnobservedTaskException(Exception ex)
        {
            if (ex == null || ex is OperationCanceledException) return;
            if (FrameLoop.IsMainThread) Debug.LogException(ex);
            else FrameLoop.Post(() => Debug.LogException(ex));
        }
    }
}

namespace Cysharp.Threading.Tasks.CompilerServices
{
    public struct AsyncUniTaskMethodBuilder
    {
        AsyncTaskMethodBuilder builder;

        public static AsyncUniTaskMethodBuilder Create() => new AsyncUniTaskMethodBuilder { builder = AsyncTaskMethodBuilder.Create() };
        public UniTask Task => new UniTask(builder.Task);
        public void Start<TStateMachine>(ref TStateMachine stateMachine) where TStateMachine : IAsyncStateMachine => builder.Start(ref stateMachine);
        public void SetStateMachine(IAsyncStateMachine stateMachine) => builder.SetStateMachine(stateMachine);
        public void SetResult() => builder.SetResult();
        public void SetException(Exception exception) => builder.SetException(exception);
        public void AwaitOnCompleted<TAwaiter, TStateMachine>(ref TAwaiter awaiter, ref TStateMachine stateMachine)
            where TAwaiter : INotifyCompletion where TStateMachine : IAsyncStateMachine => builder.AwaitOnCompleted(ref awaiter, ref stateMachine);
        public void AwaitUnsafeOnCompleted<TAwaiter, TStateMachine>(ref TAwaiter awaiter, ref TStateMachine stateMachine)
            where TAwaiter : ICriticalNotifyCompletion where TStateMachine : IAsyncStateMachine => builder.AwaitUnsafeOnCompleted(ref awaiter, ref stateMachine);
    }

    public struct AsyncUniTaskMethodBuilder<T>
    {
        AsyncTaskMethodBuilder<T> builder;

        public static AsyncUniTaskMethodBuilder<T> Create() => new AsyncUniTaskMethodBuilder<T> { builder = AsyncTaskMethodBuilder<T>.Create() };
        public UniTask<T> Task => new UniTask<T>(builder.Task);
        public void Start<TStateMachine>(ref TStateMachine stateMachine) where TStateMachine : IAsyncStateMachine => builder.Start(ref stateMachine);
        public void SetStateMachine(IAsyncStateMachine stateMachine) => builder.SetStateMachine(stateMachine);
        public void SetResult(T result) => builder.SetResult(result);
        public void SetException(Exception exception) => builder.SetException(exception);
        public void AwaitOnCompleted<TAwaiter, TStateMachine>(ref TAwaiter awaiter, ref TStateMachine stateMachine)
            where TAwaiter : INotifyCompletion where TStateMachine : IAsyncStateMachine => builder.AwaitOnCompleted(ref awaiter, ref stateMachine);
        public void AwaitUnsafeOnCompleted<TAwaiter, TStateMachine>(ref TAwaiter awaiter, ref TStateMachine stateMachine)
            where TAwaiter : ICriticalNotifyCompletion where TStateMachine : IAsyncStateMachine => builder.AwaitUnsafeOnCompleted(ref awaiter, ref stateMachine);
    }

    public struct AsyncUniTaskVoidMethodBuilder
    {
        AsyncTaskMethodBuilder builder;

        public static AsyncUniTaskVoidMethodBuilder Create() => new AsyncUniTaskVoidMethodBuilder { builder = AsyncTaskMethodBuilder.Create() };
        public UniTaskVoid Task => default;
        public void Start<TStateMachine>(ref TStateMachine stateMachine) where TStateMachine : IAsyncStateMachine => builder.Start(ref stateMachine);
        public void SetStateMachine(IAsyncStateMachine stateMachine) => builder.SetStateMachine(stateMachine);
        public void SetResult() => builder.SetResult();
        public void SetException(Exception exception) { builder.SetResult(); UniTaskScheduler.PublishUnobservedTaskException(exception); }
        public void AwaitOnCompleted<TAwaiter, TStateMachine>(ref TAwaiter awaiter, ref TStateMachine stateMachine)
            where TAwaiter : INotifyCompletion where TStateMachine : IAsyncStateMachine => builder.AwaitOnCompleted(ref awaiter, ref stateMachine);
        public void AwaitUnsafeOnCompleted<TAwaiter, TStateMachine>(ref TAwaiter awaiter, ref TStateMachine stateMachine)
            where TAwaiter : ICriticalNotifyCompletion where TStateMachine : IAsyncStateMachine => builder.AwaitUnsafeOnCompleted(ref awaiter, ref stateMachine);
    }
}

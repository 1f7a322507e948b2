using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Cysharp.Threading.Tasks;
using UnityEngine;

namespace Aldalix
{
    /// <summary>
    /// Sequential / parallel <b>coroutine</b> orchestrator. <br/>
    /// Provides helpers to run a queue of <see cref="IEnumerator"/> coroutines one-after-another
    /// or all-at-once, via Cysharp UniTask.
    /// </summary>
    public static class UniTaskUtility
    {
        public enum ResponseCacheType { CacheOverrideResponse }

        public enum LoadOrder { CompanyOnly, Both }

        private static readonly List<IEnumerator> pendingTasks = new List<IEnumerator>();
        private static readonly Dictionary<MonoBehaviour, Scope> scopes = new Dictionary<MonoBehaviour, Scope>();

        /// <summary>
        /// One UI/network operation per owner+key; older work is cancelled.
        /// </summary>
        public static CancellationToken BeginExclusive(this MonoBehaviour owner, string key)
        {
            var gate = (owner, key);
            if (exclusives.TryGetValue(gate, out var old))
            {
                old.Cancel();
                old.Dispose();
            }
            var cts = new CancellationTokenSource();
            exclusives[gate] = cts;
            return cts.Token;
        }

        private static readonly Dictionary<(MonoBehaviour, string), CancellationTokenSource> exclusives = new Dictionary<(MonoBehaviour, string), CancellationTokenSource>();

        /// <summary>
        /// Fire-and-forget await with a completion callback. Cancellation and errors do not
        /// run the callback; UI code should normally check its own cancellation token first.
        /// </summary>
        public static void Notify(this UniTask task, Action completed)
        {
            NotifyAsync(task, completed).Forget();
        }

        public static void Notify<T>(this UniTask<T> task, Action<T> completed)
        {
            NotifyAsync(task, completed).Forget();
        }

        private static async UniTask NotifyAsync(UniTask task, Action completed)
        {
            try { await task; }
            catch (OperationCanceledException) { return; }
            catch (Exception e) { Debug.LogException(e); return; }
            completed?.Invoke();
        }

        private static async UniTask NotifyAsync<T>(UniTask<T> task, Action<T> completed)
        {
            T result;
            try { result = await task; }
            catch (OperationCanceledException) { return; }
            catch (Exception e) { Debug.LogException(e); return; }
            completed?.Invoke(result);
        }

        /// <summary>
        /// Add an enumerator to the pending queue.
        /// The actual execution occurs with <see cref="WaitAllInSequence"/> (or the parallel call).
        /// </summary>
        public static void AddToList(IEnumerator task)
        {
            if (task == null)
                throw new ArgumentNullException(nameof(task));

            pendingTasks.Add(task);
        }

        public static void Clear()
        {
            pendingTasks.Clear();
        }

        /// <summary>
        /// Run queued coroutines one-by-one, then invoke <paramref name="callback"/>.
        /// Any exception inside a coroutine propagates immediately.
        /// </summary>
        public static UniTask WaitAllInSequence(MonoBehaviour owner, Action callback)
            => Run(owner, callback, true);

        /// <summary>
        /// Run queued coroutines concurrently, then invoke <paramref name="onSuccess"/>.
        /// Any exception inside a coroutine propagates immediately.
        /// </summary>
        public static UniTask WaitAllInParallel(MonoBehaviour owner, Action onSuccess)
            => Run(owner, onSuccess, false);

        /// <summary>
        /// Every <paramref name="seconds"/> seconds, run <paramref name="task"/>
        /// while <paramref name="condition"/> remains true.
        /// </summary>
        public static UniTask RunEveryNSeconds(int seconds, Func<bool> condition, Action task)
        {
            return RunEveryNSecondsAsync(seconds, condition, task, CancellationToken.None);
        }

        /// <summary>
        /// Stop the existing *detached* operation.
        /// This doesn't *actually* stop any currently-running coroutine, only the completion callback.
        /// </summary>
        public static void StopRun(MonoBehaviour owner)
        {
            pendingTasks.Clear();
            if (!scopes.TryGetValue(owner, out Scope scope))
            {
                return;
            }
            scope.Cancellation.Cancel();
            scope.Cancellation.Dispose();
            scopes.Remove(owner);
        }

        private sealed class Scope
        {
            public readonly CancellationTokenSource Cancellation = new CancellationTokenSource();
        }

        private static async UniTask Run(MonoBehaviour owner, Action callback, bool sequence)
        {
            if (owner == null)
                throw new ArgumentNullException(nameof(owner));

            if (scopes.TryGetValue(owner, out Scope old))
            {
                old.Cancellation.Cancel();
                old.Cancellation.Dispose();
                scopes.Remove(owner);
            }

            Scope scope = new Scope();
            scopes[owner] = scope;

            // Grab a *copy* so future AddToList calls don’t affect the current run
            List<IEnumerator> work = new List<IEnumerator>(pendingTasks);
            pendingTasks.Clear();

            try
            {
                if (sequence)
                {
                    foreach (IEnumerator r in work)
                    {
                        await r.ToUniTask(owner).AttachExternalCancellation(scope.Cancellation.Token);
                    }
                }
                else
                {
                    await UniTask.WhenAll(
                        work.Select(task => task.ToUniTask(owner).AttachExternalCancellation(scope.Cancellation.Token)).ToArray());
                }

                scope.Cancellation.Token.ThrowIfCancellationRequested();

                callback?.Invoke();
            }
            finally
            {
                if (scopes.TryGetValue(owner, out Scope current) && ReferenceEquals(current, scope))
                {
                    scopes.Remove(owner);
                    scope.Cancellation.Dispose();
                }
            }
        }

        private static async UniTask RunEveryNSecondsAsync(
            int seconds,
            Func<bool> condition,
            Action task,
            CancellationToken cancellationToken)
        {
            while (condition())
            {
                await UniTask.Delay(
                    TimeSpan.FromSeconds(seconds),
                    DelayType.DeltaTime,
                    PlayerLoopTiming.Update,
                    cancellationToken);
                cancellationToken.ThrowIfCancellationRequested();

                if (condition())
                {
                    task();
                }
            }
        }
    }

    /// <summary>
    /// The queue helpers of <see cref="UniTaskUtility"/> in extension form (task.AddToList(), owner.StopRun()).
    /// Kept apart so that files importing UniTaskUtility with <c>using static</c> can still call them bare.
    /// </summary>
    public static class UniTaskUtilityExtensions
    {
        public static void AddToList(this IEnumerator task) => UniTaskUtility.AddToList(task);

        public static UniTask WaitAllInParallel(this MonoBehaviour owner, Action onSuccess) => UniTaskUtility.WaitAllInParallel(owner, onSuccess);

        public static void StopRun(this MonoBehaviour owner) => UniTaskUtility.StopRun(owner);
    }
}

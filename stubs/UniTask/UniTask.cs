// Replacement for Cysharp UniTask: UniTask, UniTaskVoid and their awaiting, resumed by the engine stand-in's player loop, on one thread.
using System;
using System.Runtime.CompilerServices;
using System.Threading;
using UnityEngine;

namespace Cysharp.Threading.Tasks
{
    public enum PlayerLoopTiming
    {
        Update
    }

    [AsyncMethodBuilder(typeof(AsyncUniTaskMethodBuilder))]
    public readonly struct UniTask
    {
        readonly Promise promise;

        internal UniTask(Promise promise) => this.promise = promise;

        public Awaiter GetAwaiter() => new Awaiter(promise);

        /// <summary>Runs on unobserved: a fault is logged, a cancellation is not.</summary>
        public void Forget()
        {
            Promise p = promise;
            p?.OnCompleted(() => Promise.Report(p.Exception));
        }

        /// <summary>Completes once that many milliseconds of the player loop's time have passed.</summary>
        public static UniTask Delay(int millisecondsDelay, bool ignoreTimeScale = false, PlayerLoopTiming delayTiming = PlayerLoopTiming.Update, CancellationToken cancellationToken = default)
        {
            if (cancellationToken.IsCancellationRequested) return new UniTask(Promise.Canceled(cancellationToken));
            var promise = new Promise();
            // ignoreTimeScale is ignored: the wait always counts Time.timeAsDouble, where UniTask
            // with ignoreTimeScale true counts unscaled time.
            double until = Time.timeAsDouble + millisecondsDelay / 1000.0;
            Loop.Add(() =>
            {
                if (cancellationToken.IsCancellationRequested) promise.SetException(new OperationCanceledException(cancellationToken));
                else if (Time.timeAsDouble >= until - 1e-6) promise.SetResult();
                else return false;
                return true;
            });
            return new UniTask(promise);
        }

        /// <summary>Completes in the next frame, after its Update calls.</summary>
        public static UniTask Yield()
        {
            var promise = new Promise();
            int frame = Time.frameCount;
            Loop.Add(() =>
            {
                if (Time.frameCount <= frame) return false;
                promise.SetResult();
                return true;
            });
            return new UniTask(promise);
        }

        public readonly struct Awaiter : ICriticalNotifyCompletion
        {
            readonly Promise promise;

            internal Awaiter(Promise promise) => this.promise = promise;

            public bool IsCompleted => promise == null || promise.IsDone;
            public void GetResult() => promise?.GetResult();
            public void OnCompleted(Action continuation) => UnsafeOnCompleted(continuation);
            public void UnsafeOnCompleted(Action continuation)
            {
                if (promise == null) continuation();
                else promise.OnCompleted(continuation);
            }
        }
    }

    [AsyncMethodBuilder(typeof(AsyncUniTaskVoidMethodBuilder))]
    public readonly struct UniTaskVoid
    {
        /// <summary>Nothing to do: an async UniTaskVoid method logs its own faults.</summary>
        public void Forget() { }
    }

    public static class UnityAsyncExtensions
    {
        /// <summary>Completes in the first frame that finds the operation done.</summary>
        public static UniTask ToUniTask(this AsyncOperation asyncOperation, IProgress<float> progress = null, PlayerLoopTiming timing = PlayerLoopTiming.Update, CancellationToken cancellationToken = default)
        {
            if (asyncOperation == null) throw new ArgumentNullException(nameof(asyncOperation));
            if (cancellationToken.IsCancellationRequested) return new UniTask(Promise.Canceled(cancellationToken));
            if (asyncOperation.isDone) { progress?.Report(1); return default; }
            var promise = new Promise();
            // Progress is reported only as 1 on completion, whereas UniTask reports the
            // operation's progress each frame while it waits.
            Loop.Add(() =>
            {
                if (cancellationToken.IsCancellationRequested) promise.SetException(new OperationCanceledException(cancellationToken));
                else if (asyncOperation.isDone) { progress?.Report(1); promise.SetResult(); }
                else return false;
                return true;
            });
            return new UniTask(promise);
        }
    }
}

// Replacement for Cysharp UniTask's internals: the completion source behind a UniTask, the player-loop queue that resumes awaits, and the async method builders.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Threading;
using UnityEngine;

namespace Cysharp.Threading.Tasks
{
    /// <summary>
    /// Each async UniTask method gets its own unpooled Promise, created at its first await or
    /// fault, and that Promise runs its queued continuations inline as soon as it finishes. The
    /// builders box the state machine once into a Runner and reuse that single MoveNext for every
    /// await. Loop resumes pending polls from PlayerLoop.Updated, once a frame after Update, rather
    /// than from the several player-loop stages that UniTask hooks into Unity.
    /// </summary>
    sealed class Promise
    {
        Action continuation;
        ExceptionDispatchInfo error;

        public bool IsDone { get; private set; }
        public Exception Exception => error?.SourceException;

        public static Promise Canceled(CancellationToken token)
        {
            var promise = new Promise();
            promise.SetException(new OperationCanceledException(token));
            return promise;
        }

        public void SetResult() => Finish(null);
        public void SetException(Exception e) => Finish(ExceptionDispatchInfo.Capture(e));

        void Finish(ExceptionDispatchInfo failure)
        {
            if (IsDone) return;
            IsDone = true;
            error = failure;
            Action next = continuation;
            continuation = null;
            next?.Invoke();
        }

        public void OnCompleted(Action next)
        {
            if (IsDone) next();
            else continuation += next;
        }

        public void GetResult() => error?.Throw();

        /// <summary>Logs a fault of unobserved work; a cancellation stays silent.</summary>
        public static void Report(Exception e)
        {
            if (e != null && !(e is OperationCanceledException)) Debug.LogException(e, null);
        }
    }

    /// <summary>Polls the pending awaits once a frame, from PlayerLoop.Updated. Awaits left from before a PlayerLoop.Reset are dropped.</summary>
    static class Loop
    {
        static readonly List<Func<bool>> waiting = new();
        static int lastFrame;

        /// <summary>Adds a poll that finishes its work and returns true when due.</summary>
        public static void Add(Func<bool> poll)
        {
            Check();
            PlayerLoop.Updated -= Tick;
            PlayerLoop.Updated += Tick;
            waiting.Add(poll);
        }

        static void Check()
        {
            if (Time.frameCount < lastFrame) waiting.Clear();
            lastFrame = Time.frameCount;
        }

        static void Tick()
        {
            Check();
            Func<bool>[] due = waiting.ToArray();
            waiting.Clear();
            foreach (Func<bool> poll in due)
            {
                bool finished;
                try { finished = poll(); }
                catch (Exception e) { Debug.LogException(e, null); finished = true; }
                if (!finished) waiting.Add(poll);
            }
        }
    }

    sealed class Runner<TStateMachine> where TStateMachine : IAsyncStateMachine
    {
        public TStateMachine machine;
        public void Run() => machine.MoveNext();
    }

    /// <summary>Lets `async UniTask` methods compile: the method's UniTask completes when it returns or throws.</summary>
    public struct AsyncUniTaskMethodBuilder
    {
        Promise promise;
        Action moveNext;

        public static AsyncUniTaskMethodBuilder Create() => default;
        public UniTask Task => new UniTask(promise);

        public void Start<TStateMachine>(ref TStateMachine stateMachine) where TStateMachine : IAsyncStateMachine => stateMachine.MoveNext();
        public void SetStateMachine(IAsyncStateMachine stateMachine) { }
        public void SetResult() => promise?.SetResult();
        public void SetException(Exception exception) => (promise ??= new Promise()).SetException(exception);

        public void AwaitOnCompleted<TAwaiter, TStateMachine>(ref TAwaiter awaiter, ref TStateMachine stateMachine)
            where TAwaiter : INotifyCompletion where TStateMachine : IAsyncStateMachine
        {
            promise ??= new Promise();
            awaiter.OnCompleted(Resume(ref moveNext, ref stateMachine));
        }

        public void AwaitUnsafeOnCompleted<TAwaiter, TStateMachine>(ref TAwaiter awaiter, ref TStateMachine stateMachine)
            where TAwaiter : ICriticalNotifyCompletion where TStateMachine : IAsyncStateMachine
        {
            promise ??= new Promise();
            awaiter.UnsafeOnCompleted(Resume(ref moveNext, ref stateMachine));
        }

        /// <summary>The state machine's MoveNext on one boxed copy, made at the first await (after the builder holds what the copy must share).</summary>
        internal static Action Resume<TStateMachine>(ref Action moveNext, ref TStateMachine stateMachine) where TStateMachine : IAsyncStateMachine
        {
            if (moveNext != null) return moveNext;
            var runner = new Runner<TStateMachine>();
            moveNext = runner.Run;
            runner.machine = stateMachine;
            return moveNext;
        }
    }

    /// <summary>Lets `async UniTaskVoid` methods compile: a fault is logged, a cancellation is not.</summary>
    public struct AsyncUniTaskVoidMethodBuilder
    {
        Action moveNext;

        public static AsyncUniTaskVoidMethodBuilder Create() => default;
        public UniTaskVoid Task => default;

        public void Start<TStateMachine>(ref TStateMachine stateMachine) where TStateMachine : IAsyncStateMachine => stateMachine.MoveNext();
        public void SetStateMachine(IAsyncStateMachine stateMachine) { }
        public void SetResult() { }
        public void SetException(Exception exception) => Promise.Report(exception);

        public void AwaitOnCompleted<TAwaiter, TStateMachine>(ref TAwaiter awaiter, ref TStateMachine stateMachine)
            where TAwaiter : INotifyCompletion where TStateMachine : IAsyncStateMachine
            => awaiter.OnCompleted(AsyncUniTaskMethodBuilder.Resume(ref moveNext, ref stateMachine));

        public void AwaitUnsafeOnCompleted<TAwaiter, TStateMachine>(ref TAwaiter awaiter, ref TStateMachine stateMachine)
            where TAwaiter : ICriticalNotifyCompletion where TStateMachine : IAsyncStateMachine
            => awaiter.UnsafeOnCompleted(AsyncUniTaskMethodBuilder.Resume(ref moveNext, ref stateMachine));
    }
}

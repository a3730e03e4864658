// Stand-in for UniTask (Cysharp.Threading.Tasks): UniTask<T> as an async return type over
// System.Threading.Tasks, UniTaskCompletionSource<T>, UniTask.SwitchToMainThread and awaiting
// UnityWebRequest.SendWebRequest(), which throws UnityWebRequestException when the request fails.
using System;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using UnityEngine.Networking;

namespace Cysharp.Threading.Tasks
{
    [AsyncMethodBuilder(typeof(UniTaskMethodBuilder<>))]
    public readonly struct UniTask<T>
    {
        readonly Task<T> task;

        public UniTask(Task<T> task) { this.task = task; }

        // Like UniTask, an await does not capture a SynchronizationContext; the continuation runs
        // where the awaited work completes.
        public Awaiter GetAwaiter() => new Awaiter((task ?? Task.FromResult(default(T))).ConfigureAwait(false).GetAwaiter());

        public readonly struct Awaiter : ICriticalNotifyCompletion
        {
            readonly ConfiguredTaskAwaitable<T>.ConfiguredTaskAwaiter inner;
            internal Awaiter(ConfiguredTaskAwaitable<T>.ConfiguredTaskAwaiter inner) { this.inner = inner; }
            public bool IsCompleted => inner.IsCompleted;
            public T GetResult() => inner.GetResult();
            public void OnCompleted(Action continuation) => inner.OnCompleted(continuation);
            public void UnsafeOnCompleted(Action continuation) => inner.UnsafeOnCompleted(continuation);
        }
    }

    public struct UniTaskMethodBuilder<T>
    {
        AsyncTaskMethodBuilder<T> inner;

        public static UniTaskMethodBuilder<T> Create() => new UniTaskMethodBuilder<T> { inner = AsyncTaskMethodBuilder<T>.Create() };
        public UniTask<T> Task => new UniTask<T>(inner.Task);
        public void Start<TStateMachine>(ref TStateMachine stateMachine) where TStateMachine : IAsyncStateMachine => inner.Start(ref stateMachine);
        public void SetStateMachine(IAsyncStateMachine stateMachine) => inner.SetStateMachine(stateMachine);
        public void SetResult(T result) => inner.SetResult(result);
        public void SetException(Exception exception) => inner.SetException(exception);

        public void AwaitOnCompleted<TAwaiter, TStateMachine>(ref TAwaiter awaiter, ref TStateMachine stateMachine)
            where TAwaiter : INotifyCompletion where TStateMachine : IAsyncStateMachine
            => inner.AwaitOnCompleted(ref awaiter, ref stateMachine);

        public void AwaitUnsafeOnCompleted<TAwaiter, TStateMachine>(ref TAwaiter awaiter, ref TStateMachine stateMachine)
            where TAwaiter : ICriticalNotifyCompletion where TStateMachine : IAsyncStateMachine
            => inner.AwaitUnsafeOnCompleted(ref awaiter, ref stateMachine);
    }

    /// <summary>
    /// Unlike UniTask's source, this one offers only TrySetResult, so no exception or cancellation
    /// can be set on it.
    /// </summary>
    public class UniTaskCompletionSource<T>
    {
        // Continuations run inside TrySetResult, as in UniTask.
        readonly TaskCompletionSource<T> source = new TaskCompletionSource<T>();

        public UniTask<T> Task => new UniTask<T>(source.Task);
        public bool TrySetResult(T result) => source.TrySetResult(result);
    }

    /// <summary>
    /// Here UniTask is a static class holding only SwitchToMainThread, while in the library it is
    /// also the non-generic awaitable struct.
    /// </summary>
    public static class UniTask
    {
        public static SwitchToMainThreadAwaitable SwitchToMainThread() => default;
    }

    public readonly struct SwitchToMainThreadAwaitable
    {
        public Awaiter GetAwaiter() => default;

        public readonly struct Awaiter : ICriticalNotifyCompletion
        {
            public bool IsCompleted => UnityEngine.EngineLoop.IsMainThread;
            public void GetResult() { }
            public void OnCompleted(Action continuation) => UnityEngine.EngineLoop.Post(continuation);
            public void UnsafeOnCompleted(Action continuation) => UnityEngine.EngineLoop.Post(continuation);
        }
    }

    public static class UnityAsyncExtensions
    {
        public static UnityWebRequestAsyncOperationAwaiter GetAwaiter(this UnityWebRequestAsyncOperation operation)
            => new UnityWebRequestAsyncOperationAwaiter(operation);
    }

    // The continuation runs on the thread that finished the request (not posted to the main thread).
    public readonly struct UnityWebRequestAsyncOperationAwaiter : ICriticalNotifyCompletion
    {
        readonly UnityWebRequestAsyncOperation operation;
        public UnityWebRequestAsyncOperationAwaiter(UnityWebRequestAsyncOperation operation) { this.operation = operation; }
        public bool IsCompleted => operation.isDone;
        public void OnCompleted(Action continuation) => operation.WhenDone(continuation);
        public void UnsafeOnCompleted(Action continuation) => operation.WhenDone(continuation);

        public UnityWebRequest GetResult()
        {
            UnityWebRequest request = operation.webRequest;
            if (request.result != UnityWebRequest.Result.Success) throw new UnityWebRequestException(request);
            return request;
        }
    }

    public class UnityWebRequestException : Exception
    {
        public UnityWebRequest UnityWebRequest { get; }
        public UnityWebRequest.Result Result { get; }
        public string Error { get; }
        public string Text { get; }
        public long ResponseCode { get; }

        public UnityWebRequestException(UnityWebRequest request) : base(request.error)
        {
            UnityWebRequest = request;
            Result = request.result;
            Error = request.error;
            Text = request.downloadHandler?.text;
            ResponseCode = request.responseCode;
        }
    }
}

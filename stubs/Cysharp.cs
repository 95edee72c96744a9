/*
 * Plain stand-in for the game's UniTask: a task that is already complete when it is handed out,
 * so a continuation given to its awaiter runs at once.
 */
using System;

namespace Il2CppCysharp.Threading.Tasks
{
    public readonly struct UniTask<T>
    {
        private readonly T _result;
        private readonly Exception _error;
        public UniTask(T result) { _result = result; _error = null; }
        public UniTask(Exception error) { _result = default; _error = error; }
        public Awaiter GetAwaiter() => new(this);

        public readonly struct Awaiter
        {
            private readonly UniTask<T> _task;
            public Awaiter(UniTask<T> task) { _task = task; }
            public bool IsCompleted => true;
            public T GetResult() => _task._error == null ? _task._result : throw _task._error;
            public void OnCompleted(Action continuation) => continuation();
        }
    }
}

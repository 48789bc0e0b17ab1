/*
 * Adapts three delegates into an IObserver<T>, so a subscriber can pass lambdas instead of writing
 * an observer class.
 */
using System;

namespace CalbeTor.Package.Observables
{
    public class AnonymousObserver<T> : IObserver<T>
    {
        readonly Action<T> _onNext;
        readonly Action<Exception> _onError;
        readonly Action _onCompleted;

        public AnonymousObserver(Action<T> onNext, Action<Exception> onError, Action onCompleted)
        {
            // onNext is required and construction fails without it; onError and onCompleted may be
            // null, and those notifications are then silently dropped.
            _onNext = onNext ?? throw new ArgumentException("onNext");
            _onError = onError;
            _onCompleted = onCompleted;
        }

        public void OnCompleted()
        {
            _onCompleted?.Invoke();
        }

        public void OnError(Exception error)
        {
            _onError?.Invoke(error);
        }

        public void OnNext(T value)
        {
            _onNext?.Invoke(value);
        }
    }
}

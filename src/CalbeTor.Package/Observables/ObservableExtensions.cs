using System;

namespace CalbeTor.Package.Observables
{
    public static class ObservableExtensions
    {
        /// <summary>
        /// Subscribes with only a value action and an error action; the completion action is null.
        /// </summary>
        public static IDisposable Subscribe<T>(this IObservable<T> self, Action<T> onNext, Action<Exception> onError)
        {
            return self.Subscribe(new AnonymousObserver<T>(onNext, onError, null));
        }
    }
}

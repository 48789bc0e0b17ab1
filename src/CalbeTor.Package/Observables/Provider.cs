using System;
using System.Collections.Generic;

namespace CalbeTor.Package.Observables
{
    /// <summary>
    /// A plain observable: subscribers are kept in a list and each notification goes to a snapshot
    /// of it, so a subscriber may unsubscribe while being notified.
    /// </summary>
    public class Provider<T> : IObservable<T>
    {
        private readonly List<IObserver<T>> _observers = new List<IObserver<T>>();

        public virtual IDisposable Subscribe(IObserver<T> observer)
        {
            lock (_observers)
            {
                _observers.Add(observer);
            }
            // Disposing removes one occurrence. An observer subscribed twice is in the list twice,
            // so it gets every value twice.
            return new Unsubscriber(this, observer);
        }

        protected void ProvideNext(T value)
        {
            // Observers are called outside the lock, so one may subscribe or unsubscribe while
            // being notified. An exception from one observer stops delivery to the rest.
            foreach (var observer in Snapshot())
                observer.OnNext(value);
        }

        protected void ProvideError(Exception error)
        {
            foreach (var observer in Snapshot())
                observer.OnError(error);
        }

        protected void ProvideComplete()
        {
            // The snapshot is taken before clearing, so exactly the observers subscribed at this
            // moment are completed. Later notifications reach only new subscribers.
            var observers = Snapshot();
            lock (_observers)
            {
                _observers.Clear();
            }
            foreach (var observer in observers)
                observer.OnCompleted();
        }

        private IObserver<T>[] Snapshot()
        {
            lock (_observers)
            {
                return _observers.ToArray();
            }
        }

        private class Unsubscriber : IDisposable
        {
            private readonly Provider<T> _provider;
            private readonly IObserver<T> _observer;

            public Unsubscriber(Provider<T> provider, IObserver<T> observer)
            {
                _provider = provider;
                _observer = observer;
            }

            public void Dispose()
            {
                lock (_provider._observers)
                {
                    _provider._observers.Remove(_observer);
                }
            }
        }
    }
}

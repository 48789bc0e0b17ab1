/*
 * Keeps a list of observers and locks on the list itself. Values, errors and completion are
 * published to every observer in it, and each Subscribe returns a handle that removes its observer
 * from that same list.
 */
using System;
using System.Collections.Generic;

namespace CalbeTor.Connections.Internal
{
  // Below is a bare-bones implementation of the observable pattern.
  public class Observable<T> : IObservable<T>
  {
    private readonly List<IObserver<T>> _observers;

    public Observable()
    {
      _observers = new List<IObserver<T>>();
    }

    public virtual IDisposable Subscribe(IObserver<T> observer)
    {
      lock (_observers)
      {
        // Subscribing the same observer twice keeps a single entry, and either handle removes it.
        if (!_observers.Contains(observer))
          _observers.Add(observer);

        return new Unsubscriber<T>(_observers, observer);
      }
    }

    /// <summary>
    /// Notifications go to a snapshot taken under the lock, so observers may subscribe or
    /// unsubscribe from other threads or from inside their own callback.
    /// </summary>
    protected virtual void OnNext(T item)
    {
      foreach (var observer in Snapshot())
        observer.OnNext(item);
    }

    protected virtual void OnError(Exception ex)
    {
      foreach (var observer in Snapshot())
        observer.OnError(ex);
    }

    private IObserver<T>[] Snapshot()
    {
      lock (_observers)
        return _observers.ToArray();
    }

    protected virtual void OnEnd()
    {
      // Observers unsubscribed after the snapshot was taken get no OnCompleted. The list is then
      // emptied, so later values reach only observers that subscribe again.
      foreach (var observer in Snapshot())
        if (_observers.Contains(observer))
          observer.OnCompleted();

      lock (_observers)
        _observers.Clear();
    }

    public virtual bool IsSubscribing(IObserver<T> observer)
    {
      return _observers.Contains(observer);
    }

    /// <summary>
    /// Holds a reference to the owner's list and locks on it. Disposing a handle after OnEnd finds
    /// nothing to remove.
    /// </summary>
    private class Unsubscriber<TIn> : IDisposable
    {
      private List<IObserver<TIn>> _observers;
      private readonly IObserver<TIn> _observer;

      public Unsubscriber(List<IObserver<TIn>> observers, IObserver<TIn> observer)
      {
        _observers = observers;
        _observer = observer;
      }

      public void Dispose()
      {
        lock (_observers)
        {
          if (_observer != null && _observers.Contains(_observer))
            _observers.Remove(_observer);
        }
      }
    }
  }
}

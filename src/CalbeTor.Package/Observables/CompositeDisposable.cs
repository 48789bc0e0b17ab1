/*
 * Groups several disposables so that one Dispose call releases them all, in the order they were
 * passed in.
 */
using System;
using System.Collections.Generic;

namespace CalbeTor.Package.Observables
{
    public class CompositeDisposable:IDisposable
    {
        List<IDisposable> _disposables;
        bool _disposed;

        public bool IsDisposed
        {
            get
            {
                return _disposed;
            }
        }

        public CompositeDisposable(params IDisposable[] disposables)
        {
            _disposables = new List<IDisposable>();
            // A null array gives an empty group, whose Dispose only sets the flag.
            if (disposables != null)
                _disposables.AddRange(disposables);
        }

        public void Dispose()
        {
            // The flag makes Dispose idempotent: a second call disposes no member again.
            if (!_disposed)
            {
                foreach (var d in _disposables)
                {
                    d.Dispose();
                }
            }
            _disposed = true;
        }
    }
}

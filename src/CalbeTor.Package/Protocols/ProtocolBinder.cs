/*
 * Base for a protocol layer that takes items of one type from an upstream sendable source and
 * hands them to a subclass, while outgoing bytes pass straight down. Bind must run before Send or
 * Subscribe, since both use the stored upstream. Layers stack through the Bind extension, each
 * taking the previous one as its upstream.
 */
using CalbeTor.Package.Observables;
using System;

namespace CalbeTor.Package.Protocols
{
    public abstract class ProtocolBinder<TIn,TOut> : Provider<TOut>, ISendObservable<TOut>
    {
        /// <summary>
        /// Called for each upstream item while at least one subscriber is attached; the subclass
        /// decides what to do with it.
        /// </summary>
        protected abstract void OnData(TIn data);
        
        int _subscribers;
        IDisposable _upstreamSubscription;
        ISendObservable<TIn> _upstream;

        public ProtocolBinder<TIn, TOut> Bind(ISendObservable<TIn> upstream)
        {
            _upstream = upstream;
            return this;
        }

        public virtual void Send(byte[] data)
        {
            // Bytes go down unchanged here; an override can transform them before passing them on.
            _upstream.Send(data); 
        }

        public override IDisposable Subscribe(IObserver<TOut> observer)
        {
            var subscription = base.Subscribe(observer);

            // The upstream is subscribed once, for the first subscriber, and released when the
            // last handle is disposed; each handle detaches its own observer.
            if (_subscribers++ == 0)
            {
                _upstreamSubscription = _upstream.Subscribe(
                    OnData,
                    base.ProvideError
                );
            }
            return new CompositeDisposable(
                subscription,
                new Release(this)
            );
        }

        private class Release : IDisposable
        {
            private readonly ProtocolBinder<TIn, TOut> _binder;

            public Release(ProtocolBinder<TIn, TOut> binder)
            {
                _binder = binder;
            }

            public void Dispose()
            {
                // With the CompositeDisposable guard, disposing one handle twice decrements only
                // once. Example: two subscribers make the count 2; disposing the first leaves 1
                // and keeps the upstream, and disposing the second reaches 0 and releases it.
                if (--_binder._subscribers == 0)
                    _binder._upstreamSubscription.Dispose();
            }
        }
    }
}

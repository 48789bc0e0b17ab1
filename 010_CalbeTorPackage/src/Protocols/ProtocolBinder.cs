using CalbeTor.Package.Observables;
using System;

namespace CalbeTor.Package.Protocols
{
    /// <summary>
    /// Bind must be called before Send or Subscribe, since both use the upstream without a null
    /// check.
    /// </summary>
    public abstract class ProtocolBinder<TIn,TOut> : Provider<TOut>, ISendObservable<TOut>
    {
        protected abstract void OnData(TIn data);
        
        bool _isSubscribing;
        ISendObservable<TIn> _upstream;

        public ProtocolBinder<TIn, TOut> Bind(ISendObservable<TIn> upstream)
        {
            _upstream = upstream;
            return this;
        }

        public virtual void Send(byte[] data)
        {
            _upstream.Send(data); 
        }

        public override IDisposable Subscribe(IObserver<TOut> observer)
        {
            var couple = base.Subscribe(observer);

            // The upstream is subscribed only once, for the first subscriber. Its subscription is
            // disposed together with that first handle, while later handles detach only their own
            // observer.
            if (!_isSubscribing)
            {
                var subscriptionDisposable = _upstream.Subscribe(
                    OnData,
                    base.ProvideError
                );
                _isSubscribing = true;
                return new CompositeDisposable(
                    couple,
                    subscriptionDisposable
                );
            }
            return couple;
        }
    }
}

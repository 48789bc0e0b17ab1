/*
 * Forms the bottom stage of a protocol chain: subscriptions go straight to the wrapped source, and
 * Send calls the delegate.
 */
using CalbeTor.Package.Observables;
using System;

namespace CalbeTor.Package.Protocols
{
    public class SendWrapper<T> : ISendObservable<T>
    {
        private Action<byte[]> _sendHandler;
        private IObservable<T> _source;
        public SendWrapper(IObservable<T> source, Action<byte[]> sendHandler)
        {
            _source = source;
            _sendHandler = sendHandler;
        }
        public void Send(byte[] data)
        {
            _sendHandler(data);
        }

        public IDisposable Subscribe(IObserver<T> observer)
        {
            return _source.Subscribe(observer);
        }
    }
}

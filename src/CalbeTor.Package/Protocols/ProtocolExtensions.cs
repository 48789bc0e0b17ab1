/*
 * Fluent helpers for building a protocol chain: AsSendable pairs a raw observable with a send
 * handler, and Bind attaches a binder to the previous stage, so in
 * source.AsSendable(h).Bind(a).Bind(b) a Send on b travels through a to h.
 */
using System;
using System.Runtime.CompilerServices;

namespace CalbeTor.Package.Protocols
{
    public static class ProtocolExtensions
    {
        public static ISendObservable<T> AsSendable<T>(
            this IObservable<T> self,
            Action<byte[]> handler)
        {
            return new SendWrapper<T>(self, handler);
        }

        public static ISendObservable<TResult> Bind<TSource, TResult>(
             this ISendObservable<TSource> self,
             ProtocolBinder<TSource, TResult> binder)
        {
            // The binder is changed in place and returned, and a later Bind replaces its upstream.
            binder.Bind(self);
            return binder;
        }
        
    }
}

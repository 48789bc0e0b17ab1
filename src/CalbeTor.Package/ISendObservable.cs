using System;

namespace CalbeTor.Package
{
    /// <summary>
    /// An observable that also sends data the other way.
    /// </summary>
    public interface ISendObservable<T> : IObservable<T>
    {
        void Send(byte[] data);
    }
}

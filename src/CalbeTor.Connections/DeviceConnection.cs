/*
 * Abstract device link that publishes received byte arrays to observers. Disposal first completes
 * and clears observers through OnEnd, then runs the subclass OnDispose hook.
 */
using CalbeTor.Connections.Internal;
using System;

namespace CalbeTor.Connections
{
  public abstract class DeviceConnection : Observable<byte[]>, IDisposable
  {
    public void Dispose()
    {
      OnEnd();
      OnDispose();
    }

    public abstract bool IsConnected { get; }

    public abstract void Open();
    public abstract void Close();
    public abstract void Send(byte[] data);

    protected virtual void OnDispose()
    { }
  }
}

/*
 * Builds a WCF service host with this object as its singleton instance, exposing contract T on one
 * named-pipe endpoint at pipeName with security mode None. The host is created but not opened
 * here.
 */
namespace CalbeTor.Domain.Infrastructure.Management
{
    using System;
    using System.IO.Pipes;
    using System.ServiceModel;
    using CalbeTor.Domain.Infrastructure.Logging;

    public class WcfBaseService<T> where T : class
    {
        protected ILogger Logger { get; }

        protected ServiceHost ServiceHost { get; }

        public WcfBaseService(string pipeName, ILogger logger)
        {
            this.Logger = logger;
            ServiceHost = new ServiceHost(this, new Uri[0]);
            NetNamedPipeBinding binding = new NetNamedPipeBinding(NetNamedPipeSecurityMode.None);
            ServiceHost.AddServiceEndpoint(typeof(T), binding, pipeName);
        }
    }
}

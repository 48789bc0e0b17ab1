/*
 * Hosts the service under the Windows service control manager: Start blocks in ServiceBase.Run,
 * OnStart resolves and starts the singleton CalbeTorService, and OnStop stops and releases it. A
 * start failure is logged and not rethrown, so OnStart returns normally.
 */
using System.ServiceProcess;
using CalbeTor.Domain;
using StructureMap;

namespace CalbeTor.Client.Svc
{    
    public class WindowsService : ServiceBase
    {
        private IContainer _container;
        private CalbeTorService _labService;
        private ILogger _svcLogger;

        public WindowsService(IContainer container)
        {
            _container = container;
            var logFactory = _container.GetInstance<ILogFactory>();
            _svcLogger = logFactory.Create<WindowsService>();            
        }

        protected override void OnStart(string[] args)
        {
            _svcLogger.Info("Starting windows Service");
            try
            {
                _labService = _container.GetInstance<CalbeTorService>();
                _labService.Start();
            }
            catch (System.Exception ex)
            {
                _svcLogger.Error(ex, "Failed to start windows service");
            }
        }

        protected override void OnStop()
        {
            _svcLogger.Info("Stopping windows Service");
            // _labService stays null if resolving it in OnStart threw.
            if (_labService != null)
            {
                _labService.Stop();
                _labService = null;
            }
        }

        public static void Start(IContainer container)
        {
            ServiceBase.Run(new WindowsService(container));
        }
    }
}

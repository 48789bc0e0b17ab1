/*
 * Installs and removes this executable as an automatically started Windows service running as
 * LocalSystem. The RunInstaller attribute lets ManagedInstallerClass.InstallHelper, given this
 * assembly's path, find the process and service installers set up in the constructor; adding "/u"
 * makes the same call uninstall. The static helpers look the service up by ServiceName through
 * ServiceController. InstallServiceSafe skips the install when that name is already registered,
 * and it sends that notice or any exception message to the given delegate instead of throwing.
 */
using System;
using System.Linq;
using System.Configuration.Install;
using System.ServiceProcess;
using System.Reflection;
using System.ComponentModel;

namespace CalbeTor.Client.Svc.WindowsSvc
{
    [RunInstaller(true)]
    public class CustomServiceInstaller : Installer
    {
        public const string ServiceName = "calbetor-device-hub";

        public CustomServiceInstaller()
        {
            // Setup service installer
            var processInstaller = new ServiceProcessInstaller();
            processInstaller.Account = ServiceAccount.LocalSystem;

            var service = new ServiceInstaller();

            service.ServiceName = ServiceName;
            service.DisplayName = "CalbeTor Device Hub";
            service.Description = "Calbetor middleware for connecting medical equipment";
            service.StartType = ServiceStartMode.Automatic;

            Installers.Add(processInstaller);
            Installers.Add(service);

        }

        public static bool IsServiceInstalled()
        {
            return ServiceController.GetServices().Any(s => s.ServiceName == ServiceName);
        }

        public static void StopService()
        {
            var c = ServiceController.GetServices().FirstOrDefault(s => s.ServiceName == ServiceName);
            // A service is stopped only when it is present and reports CanStop, and Stop is
            // requested without waiting for the stopped state.
            if (c != null && c.CanStop)
                c?.Stop();

        }

        public static void InstallService()
        {
            var path = Assembly.GetExecutingAssembly().Location;
            ManagedInstallerClass.InstallHelper(new[] { path });
        }

        public static void InstallServiceSafe(Action<string> errorOutput)
        {
            try
            {
                if (IsServiceInstalled())
                {
                    errorOutput?.Invoke("Service Already Installed");
                    return;
                }
                InstallService();
            }
            catch (Exception ex)
            {
                // Covers failures from both the installed-service lookup and InstallHelper.
                errorOutput?.Invoke(ex.Message);
            }
        }

        public static void UninstallService()
        {
            string path = System.Reflection.Assembly.GetExecutingAssembly().Location;
            ManagedInstallerClass.InstallHelper(new[] { "/u", path });
        }
    }
}

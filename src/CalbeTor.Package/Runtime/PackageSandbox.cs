/*
 * Hosts a package in its own AppDomain. Create builds the domain with the install directory as its
 * base. Start creates a proxy inside that domain, hooks assembly resolution back to the host's
 * base directory, loads extra assemblies, then composes and starts the first exported
 * IRunnablePackage. RedirectTrace forwards the sandbox's trace output to a host callback. End
 * stops the package by command, removes tracing and unloads the domain, after which Domain refers
 * to an unloaded domain.
 */
using CalbeTor.Package.Logging;
using System;
using System.Linq;
using System.Reflection;
using System.ComponentModel.Composition.Hosting;
using System.ComponentModel.Composition;
using System.IO;
using CalbeTor.Package.Protocols;

namespace CalbeTor.Package.Runtime
{
    public sealed class PackageSandbox
    {
        private AppDomain domain;
        public AppDomain Domain { get { return domain; } }

        private PackageSandbox() { }

        public static PackageSandbox Create(
            string name,
            string packageInstallDir)
        {
            // ApplicationBase sets where the sandbox probes for assemblies, and it is also the
            // directory that ComposeInstance scans for parts.
            return new PackageSandbox()
            {
                domain = AppDomain.CreateDomain(
                    name,
                    AppDomain.CurrentDomain.Evidence,
                    new AppDomainSetup()
                    {
                        ApplicationBase = packageInstallDir
                    }
                    )
            };
        }

        /// <summary>
        /// _tracer is set by RedirectTrace and cleared by End; _proxy lives from Start until End.
        /// </summary>
        private TraceMarshaller _tracer;
        private RunnablePackageProxy _proxy;

        public void Start(string instanceName,
            string settings,
            params Assembly[] additionalLoads)
        {
            // The proxy object lives inside the sandbox and only a remoting reference comes back,
            // so every later call on _proxy runs in the sandbox domain.
            _proxy = (RunnablePackageProxy)domain.CreateInstanceAndUnwrap(typeof(RunnablePackageProxy).Assembly.FullName, typeof(RunnablePackageProxy).FullName);
            // Hooking the resolver before the loads below lets those loads, and any host assembly
            // missing from the install directory, be found in the host's base directory.
            _proxy.Initialize(AppDomain.CurrentDomain.BaseDirectory);
            foreach (var load in additionalLoads)
            {
                domain.Load(load.FullName);
            }
            if (!_proxy.StartPackage(
                instanceName,
                settings))
            {
                // The domain stays loaded after this, so End is still needed.
                throw new Exception("could not compose any IRunnablePackage");
            }
        }

        private int _stopPackageCode;

        public void End()
        {
            if (_proxy != null)
            {
                // Gets 1 when a running package was stopped and 0 otherwise.
                _stopPackageCode = _proxy.SendCommand("StopPackage");
            }
            if (_tracer != null)
            {
                // Disposed while the domain still exists, so the listener it added inside the
                // sandbox can be removed before unload.
                _tracer.Dispose();
                _tracer = null;
            }
            AppDomain.Unload(domain);
            _proxy = null;
        }

        public void RedirectTrace(Action<string> onTraceMessage)
        {
            _tracer = new TraceMarshaller(onTraceMessage);
            _tracer.StartListening(domain);
        }

        /// <summary>
        /// Runs inside the sandbox domain; the host reaches its methods through remoting.
        /// </summary>
        private class RunnablePackageProxy : MarshalByRefObject
        {
            private IRunnablePackage _package;
            private string _resolveDir;

            internal void Initialize(string resolveDir)
            {
                _resolveDir = resolveDir;
                // These handlers attach to the sandbox domain, because Initialize executes there.
                AppDomain.CurrentDomain.AssemblyResolve += CurrentDomain_AssemblyResolve;
                AppDomain.CurrentDomain.DomainUnload += CurrentDomain_DomainUnload;
            }

            internal bool StartPackage(string instanceName,
                string settings)
            {
                _package = ComposeInstance();
                if (_package == null)
                {
                    return false;
                }
                else
                {
                    // If Start throws, _package stays set, so End or the unload handler will still
                    // call Stop on it.
                    _package.Start(instanceName, settings);
                }
                return true;
            }

            public int SendCommand(string command)
            {
                // The only recognised command; any other string returns 0 and does nothing.
                if (command == "StopPackage")
                {
                    return StopPackage();
                }

                return 0;
            }

            public string[] GetSupportedFeatures()
            {
                return new string[] { "StopPackage" };
            }

            public override object InitializeLifetimeService()
            {
                // A null lease keeps the proxy alive for as long as the sandbox exists, rather
                // than until a lease expires.
                return null;
            }

            private int StopPackage()
            {
                if (_package != null)
                {
                    _package.Stop();
                    // Clearing the field makes a second stop return 0 and keeps the DomainUnload
                    // handler from calling Stop again.
                    _package = null;
                    return 1;
                }
                return 0;
            }

            internal void LoadAssembly(string assemblyFullName)
            {
                AppDomain.CurrentDomain.Load(assemblyFullName);
            }

            private IRunnablePackage ComposeInstance()
            {
                var catalog = new AggregateCatalog();
                catalog.Catalogs.Add(new DirectoryCatalog(AppDomain.CurrentDomain.BaseDirectory));
                // Create the CompositionContainer with the parts in the catalog
                using (var container = new CompositionContainer(catalog))
                {

                    container.Compose(new CompositionBatch());

                    // When several parts export IRunnablePackage, only the first is used; when
                    // there are none, null comes back and StartPackage returns false.
                    return container.GetExportedValues<IRunnablePackage>()
                        .FirstOrDefault();
                }
            }

            private void CurrentDomain_DomainUnload(object sender, EventArgs e)
            {
                // Stops a package still running when the domain unloads without End having sent
                // the stop command.
                if (_package != null)
                {
                    _package.Stop();
                }
                AppDomain.CurrentDomain.DomainUnload -= CurrentDomain_DomainUnload;
                AppDomain.CurrentDomain.AssemblyResolve -= CurrentDomain_AssemblyResolve;
            }

            private Assembly CurrentDomain_AssemblyResolve(
                    object sender,
                    ResolveEventArgs args)
            {
                //resources assemblies don't need to be resolved
                if (args.Name.Contains(".resources"))
                {
                    return null;
                }

                //Check if the assembly has been loaded somewhere else
                var loadedAssembly = AppDomain.CurrentDomain.GetAssemblies()
                    .FirstOrDefault(a => a.FullName == args.Name);
                // The match is on the exact full name, so an assembly of the same simple name but
                // another version is not reused.
                if (loadedAssembly != null)
                {
                    return loadedAssembly;
                }
                // Only the simple name is kept, so "Foo.Bar, Culture=neutral" becomes
                // "Foo.Bar.dll", looked up in the host's base directory.
                string assemblyName = args.Name.Split(',')[0] + ".dll".ToLower();
                string assemblyPath = Path.Combine(_resolveDir, assemblyName);

                try
                {
                    return Assembly.LoadFrom(assemblyPath);
                }
                catch (Exception)
                {
                    // A missing or unloadable file yields null, and the runtime then reports its
                    // usual load failure to the requester.
                    return null;
                }


            }
        }
    }
}

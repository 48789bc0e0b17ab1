using System;
using System.ComponentModel.Composition.Hosting;
using System.IO;
using System.Linq;
using System.Reflection;

namespace CalbeTor.Package.Runtime
{
    /// <summary>
    /// An application domain on a package folder in which T is composed (MEF) from that folder.
    /// Members of T are called inside the domain through RemoteFunc; the host's assemblies stay
    /// resolvable there, so delegates declared by the host can be sent in. Dispose unloads it.
    /// </summary>
    public sealed class ComposableDomain<T> : IDisposable where T : class
    {
        private AppDomain _domain;
        private readonly ComposerProxy _proxy;

        public ComposableDomain(string directory, bool shadowCopy)
        {
            _domain = AppDomain.CreateDomain(
                "ComposableDomain:" + Path.GetFileName(directory.TrimEnd('/', '\\')),
                AppDomain.CurrentDomain.Evidence,
                new AppDomainSetup()
                {
                    ApplicationBase = directory,
                    ShadowCopyFiles = shadowCopy ? "true" : "false",
                });
            try
            {
                var type = typeof(ComposerProxy);
                _proxy = (ComposerProxy)_domain.CreateInstanceAndUnwrap(type.Assembly.FullName, type.FullName);
                _proxy.Initialize(AppDomain.CurrentDomain.BaseDirectory, typeof(T).AssemblyQualifiedName);
            }
            catch
            {
                Dispose();
                throw;
            }
        }

        /// <summary>
        /// Calls the member that selector picks on the composed T inside the domain and returns its
        /// result, which must be serializable.
        /// </summary>
        public TResult RemoteFunc<TResult>(Func<T, Func<TResult>> selector)
        {
            return (TResult)_proxy.Invoke(selector, new object[0]);
        }

        /// <summary>
        /// Returns a function that calls the selected member inside the domain with its argument.
        /// </summary>
        public Func<TArg, TResult> RemoteFunc<TArg, TResult>(Func<T, Func<TArg, TResult>> selector)
        {
            return arg => (TResult)_proxy.Invoke(selector, new object[] { arg });
        }

        public void Dispose()
        {
            if (_domain != null)
            {
                AppDomain.Unload(_domain);
                _domain = null;
            }
        }
    }

    internal class ComposerProxy : MarshalByRefObject
    {
        private string _resolveDir;
        private object _instance;

        public void Initialize(string resolveDir, string typeName)
        {
            _resolveDir = resolveDir;
            AppDomain.CurrentDomain.AssemblyResolve += OnAssemblyResolve;

            var type = Type.GetType(typeName, true);
            var catalog = new DirectoryCatalog(AppDomain.CurrentDomain.BaseDirectory);
            using (var container = new CompositionContainer(catalog))
            {
                _instance = container.GetExports(type, null, null).Select(x => x.Value).FirstOrDefault();
            }
            if (_instance == null)
                throw new InvalidOperationException("could not compose any " + type.FullName);
        }

        public object Invoke(Delegate selector, object[] args)
        {
            var member = (Delegate)selector.DynamicInvoke(_instance);
            return member.DynamicInvoke(args);
        }

        public override object InitializeLifetimeService()
        {
            return null;
        }

        private Assembly OnAssemblyResolve(object sender, ResolveEventArgs args)
        {
            var loaded = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.FullName == args.Name);
            if (loaded != null)
                return loaded;

            var name = new AssemblyName(args.Name).Name;
            foreach (var extension in new[] { ".dll", ".exe" })
            {
                var path = Path.Combine(_resolveDir, name + extension);
                if (File.Exists(path))
                    return Assembly.LoadFrom(path);
            }
            return null;
        }
    }
}

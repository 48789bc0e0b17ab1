/*
 * Request bodies serialized over the management pipe. GenericArgsInstance's Arg1 and Arg2 mean
 * different things per route: a settings path and value, JSON settings, or a version.
 */
namespace CalbeTor.Domain.Infrastructure.Management
{
    using System;

    public class GenericArgsInstance
    {
        public string InstanceName { get; set; }
        public string Arg1 { get; set; }
        public string Arg2 { get; set; }
    }

    public class InstallPackageArgs
    {
        public string InstanceName { get; set; }
        public string PackageName { get; set; }
        public string Version { get; set; }
    }
}

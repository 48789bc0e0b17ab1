/*
 * Registers the StructureMap services: reads the settings, builds the Serilog logger and binds the
 * domain services, and it runs when BootStrap creates the container. Settings start from
 * DomainSettings defaults overridden by appSettings.json. Those settings then choose the logging
 * sinks, the remote package service (HTTP or directory) and the package stores (JSON files or
 * LiteDB). The settings object and logger are registered as ready instances, while the stores,
 * remote service, log factory and CalbeTorService are singletons.
 */
using System;
using Serilog;
using Serilog.Core;
using StructureMap;
using StructureMap.Pipeline;
using CalbeTor.Domain;
using CalbeTor.Domain.Infrastructure.Logging;
using CalbeTor.Domain.Infrastructure.Management;
using CalbeTor.Domain.Infrastructure.Package;
using CalbeTor.Domain.Infrastructure.Package.FileStore;
using CalbeTor.Domain.Infrastructure.Package.LiteDBStore;
using System.Diagnostics;

namespace CalbeTor.Client.Svc
{
    class ContainerRegistry : Registry
    {
        public ContainerRegistry()
        {
            {
                var settings = new DomainSettings();
                // Override returns an error string, and null or empty means it applied. On failure
                // the same settings object is still used and registered below.
                var error = settings.Override("appSettings.json");

                var loggingLevel = new LoggingLevelSwitch(Serilog.Events.LogEventLevel.Information);
                // The switch starts at Information and is then set from the settings; a null Log
                // section maps to Error.
                loggingLevel.MinimumLevel = settings.Log.LevelToSerilogLevel();

                Serilog.ILogger logger = null;
                // Only interactive sessions get a console sink. Both branches add a rolling file
                // sink when Log.LogFile is set, rolling at 5,120,000 bytes and keeping 10 files.
                if (Environment.UserInteractive)
                {
                    // User Interactive mode -> console output.
                    logger =
                        new LoggerConfiguration()
                        .MinimumLevel.ControlledBy(loggingLevel)
                        .WriteTo.ColoredConsole(outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss} {Level:u3} {Message}{NewLine}{Exception}")
                        .WriteToIf(() => ((settings.Log != null) && (!string.IsNullOrEmpty(settings.Log.LogFile))), s => s.File(settings.Log.LogFile, fileSizeLimitBytes: 5120000, rollOnFileSizeLimit: true, retainedFileCountLimit: 10))
                        .CreateLogger();
                }
                else
                {
                    // Not UserInteractive - none then.
                    logger =
                        new LoggerConfiguration()
                        .MinimumLevel.ControlledBy(loggingLevel)
                        .WriteToIf(() => ((settings.Log != null) && (!string.IsNullOrEmpty(settings.Log.LogFile))), s => s.File(settings.Log.LogFile, fileSizeLimitBytes: 5120000, rollOnFileSizeLimit: true, retainedFileCountLimit: 10))
                        .CreateLogger();
                }

                logger.Information("Log MinimumLevel is {Level}", loggingLevel.MinimumLevel);

                if (!string.IsNullOrEmpty(error))
                {
                    // Also written to Trace, since a non-interactive logger without a log file has
                    // no sinks.
                    Trace.WriteLine($"Failed to apply settings: {error}");
                    logger.Error("Failed to apply settings {error}", error);
                }

                For<DomainSettings>().Use(settings);
                For<Serilog.ILogger>().Use(logger);

                For<ILogFactory>().Use<SerilogFactory>().Singleton();

                if (settings.RemotePackageStoreIsHttp())
                {
                    // The same RemotePackageStoreUrl value is passed as the REST base URL here or
                    // as a folder below.
                    For<IRemotePackageService>().Singleton().Use<RestRemoteService>().Ctor<string>("baseUrl").Is(settings.RemotePackageStoreUrl);
                }
                else
                {
                    For<IRemotePackageService>().Singleton().Use<DirectoryRemoteService>().Ctor<string>("folder").Is(settings.RemotePackageStoreUrl);
                }

                // A filename ending in "json" selects file stores with fixed names, packages.json
                // and packageSettings.json, rather than PackageStoreFilename itself. Otherwise
                // both LiteDB stores share the one database file.
                if (settings.PackageStoreFilename.EndsWith("json"))
                {
                    For<IPackageStore>().Use<FilePackageStore>().Singleton().Ctor<string>("filename").Is("packages.json");
                    For<IPackageSettingsStore>().Use<FilePackageSettingsStore>().Singleton().Ctor<string>("filename").Is("packageSettings.json");
                }
                else
                {
                    For<IPackageStore>().Use<LiteDBPackageStore>().Singleton().Ctor<string>("dbFile").Is(settings.PackageStoreFilename);
                    For<IPackageSettingsStore>().Use<LiteDBSettingsStore>().Singleton().Ctor<string>("dbFile").Is(settings.PackageStoreFilename);
                }
                
            }

            For<IManagementServer>().Use<PipeMgrService>();
                        
            // Singleton, so each resolve in the process returns one shared service.
            For<CalbeTorService>().Singleton();
        }        
    }
}

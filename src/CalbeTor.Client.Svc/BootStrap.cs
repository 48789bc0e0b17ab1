/*
 * Entry point: builds the StructureMap container from ContainerRegistry, then either runs one
 * command-line action or hands the container to a service host. In the interactive branch it
 * registers switches, parses the arguments and tests them in a fixed order: install, uninstall,
 * dump defaults, disable, console, else help. Only disable and console go on to run the
 * interactive ConsoleService. The non-interactive branch runs WindowsService.Start, which blocks
 * inside the service host.
 */
using System;
using Serilog;
using StructureMap;
using Newtonsoft.Json;
using System.Configuration.Install;
using CalbeTor.Client.Svc.CommandLine;
using CalbeTor.Client.Svc.WindowsSvc;
namespace CalbeTor.Client.Svc {
    public class BootStrap {
        [STAThread]
        public static void Main(string[] args)
        {
            var cmdInterpreter = new CmdInterpreter(Console.WriteLine);

            // Building the container runs the ContainerRegistry constructor, so settings are read
            // and the logger is built before any argument is looked at.
            var container = new Container(x => x.AddRegistry<ContainerRegistry>());
            var logger = container.GetInstance<ILogger>();

            // Mono always reports a non-interactive session, so a switch on the command line also
            // selects the interactive branch; mono-service starts the program without one.
            if (Environment.UserInteractive || args.Length > 0)
            {
                logger.Information("Starting user interactive");

                cmdInterpreter.AddOptionHelp();
                var consoleSwitch = cmdInterpreter.AddOption("c", "console").WithDescription("Run the service is console mode");
                var installSwitch = cmdInterpreter.AddOption("i", "install").WithDescription("Installs the service as a windows service");
                var uninstall = cmdInterpreter.AddOption("u", "uninstall").WithDescription("Uninstalls the windows service if present");
                var dumpDefaults = cmdInterpreter.AddOption("dds", "dump-default-settings").WithDescription("Dumps the default settings to do disc: defaultSettings.json");
                // Takes the next argument as its value, a semicolon-separated list of instance
                // names that ConsoleService.Start splits.
                var disabled = cmdInterpreter.AddOption("d", "disable").WithDescription("Disable a package instance to start").RequiresArgument();

                cmdInterpreter.Parse(args);

                // When several switches are given, the first true test in this chain wins; for
                // example "i c" installs and exits without starting the console.
                if(installSwitch.IsPresent)
                {
                    Console.WriteLine("Installing service..");
                    CustomServiceInstaller.InstallServiceSafe(Console.WriteLine);
                    return; 
                }  
                else if(uninstall.IsPresent)
                {
                    Console.WriteLine("Uninstalling service..");
                    CustomServiceInstaller.UninstallService();
                    return;  
                }
                else if(dumpDefaults.IsPresent)
                {
                    Console.WriteLine("Dumping Settings..");
                    // Serializes a freshly constructed DomainSettings, not the instance overridden
                    // from appSettings.json, into the current working directory.
                    System.IO.File.WriteAllText("defaultSettings.json", JsonConvert.SerializeObject(new CalbeTor.Domain.DomainSettings()));
                    return;
                } 
                else if(disabled.IsPresent)
                {
                    // The disable switch also starts console mode, so "d a;b" alone runs the
                    // console with a and b disabled.
                    ConsoleService.Start(container, disabled.Value);
                }
                else if (consoleSwitch.IsPresent)
                {
                    ConsoleService.Start(container);                    
                }
                else
                {
                    cmdInterpreter.PrintHelp();
                    return;
                }
            }
            else
            {
                logger.Information("Starting non user interactie");
                WindowsService.Start(container);
            }
        }
    }
}

/*
 * Runs the interactive mode: resolves the CalbeTorService from the container, disables any
 * requested packages, starts it and then reads single key presses until Q. Each key maps to an
 * action that lists packages, installs or uninstalls, or opens the operations or debug submenus.
 * Selections share one pattern: a helper prints a list numbered from 1 and returns that same list.
 * IndexSelect then reads a number and calls a callback with the chosen item, and the callback's
 * int result, compared with ReturnCodes.SUCCESS, decides the message shown. Nested prompts are
 * built by returning one IndexSelect or InputText call from inside another's callback.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using CalbeTor.Domain;
using CalbeTor.Domain.Internal;

namespace CalbeTor.Client.Svc
{
    /// <summary>
    /// Interactive menu over the shared CalbeTorService; the loop runs until 'q', which also stops
    /// the service.
    /// </summary>
    public class ConsoleService
    {
        /// <summary>
        /// disabledPackage is split on ';' with empty pieces dropped, so "a;;b" disables a and b;
        /// each is applied to ActiveSettings before Start is called.
        /// </summary>
        public static void Start(StructureMap.IContainer container, string disabledPackage = null)
        {
            // Registered as a singleton in ContainerRegistry, so every resolve from this container
            // returns this same service.
            var calbetorService = container.GetInstance<CalbeTorService>(); 
            if(disabledPackage != null)
            {
                foreach(var p in disabledPackage.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    calbetorService.ActiveSettings.DisablePackage(p); 
                }
            }
            calbetorService.Start();
            
            bool quit = false;
            while (!quit)
            {
                PrintMenu();
                // ReadKey returns after one key press without Enter; the menu is reprinted on
                // every pass.
                var key = Console.ReadKey();
                switch (key.Key)
                {
                    // Q is the only way out of the loop: it stops the service, and Start returns
                    // once the loop ends.
                    case ConsoleKey.Q:
                        quit = true;
                        calbetorService.Stop();
                        break;
                    case ConsoleKey.C:
                        ListInstalledPackages(calbetorService.PackageManager);
                        break;
                    case ConsoleKey.U:
                        // The installed list is printed and built before the prompt appears,
                        // because it is an argument to IndexSelect; only success prints a message.
                        if (IndexSelect("Select package to uninstall", ListInstalledPackages(calbetorService.PackageManager), x => calbetorService.UninstallPackage(x.InstanceName)) == ReturnCodes.SUCCESS)
                            ColoredConsole.WriteLineGreen("Uninstall Successful");
                        break;
                    case ConsoleKey.I:
                        // Two prompts: a package by number, then an instance name. The chosen
                        // PackageEntity is carried as InputText's state into InstallPackage, whose
                        // result code travels back out through both helpers.
                        if (IndexSelect("Select package to install: ", ListInstallablePackages(calbetorService), x => InputText($"Type instance name", x, (y, z) => calbetorService.InstallPackage(y, z.PackageID, z.Version.ToString()))) == ReturnCodes.SUCCESS)
                        {
                            ColoredConsole.WriteLineGreen("Install Successful");
                        }
                        else
                        {
                            ColoredConsole.WriteLineRed($"Install failed");
                        }
                        break;
                    case ConsoleKey.O:
                        // Operation names are matched by string in the callback; a name in
                        // ListOperations with no branch here does nothing and reports success.
                        var res = IndexSelect("Select: ", PrintList("Select: ", ListOperations(), (x, i) => $"[{i++}]. {x}"), 
                            x => {
                                if (x == "Restart")
                                {
                                    return IndexSelect("Select instance: ", ListInstalledPackages(calbetorService.PackageManager), y => calbetorService.RestartInstance(y.InstanceName));
                                }
                                else if(x == "Upgrade")
                                {
                                    return IndexSelect("Select instance: ", ListInstalledPackages(calbetorService.PackageManager), y =>
                                    {
                                        // Offers every allowed package with the same PackageID and
                                        // a different version, so lower versions are listed too.
                                        var candidates = calbetorService.GetAllowedAvailablePackages().Where(z => z.PackageID == y.PackageID && z.Version != y.Version).ToList();
                                        return IndexSelect("Version:", PrintList("Select version update: ", candidates, (e, i) => $"[{i}]. {e.Version}"), e => calbetorService.UpdatePackage(y.InstanceName, e.Version.ToString()));
                                    });
                                }
                                else if (x == "Uninstall")
                                {
                                    return IndexSelect("Select instance: ", ListInstalledPackages(calbetorService.PackageManager), y => calbetorService.UninstallPackage(y.InstanceName));
                                }
                                else if (x == "Results")
                                {
                                    var results = calbetorService.LastResults();
                                    // Only prints; this branch then falls through to the SUCCESS
                                    // return below.
                                    PrintList("Last 5 results", results.ToList(), (r, i) => $"OrderID: {r.Header.OrderID}");
                                }
                                else if(x == "Stop")
                                {
                                    return IndexSelect("Select instance: ", ListInstalledPackages(calbetorService.PackageManager), y => calbetorService.StopInstance(y.InstanceName));
                                }
                                else if (x == "ResetSettings")
                                {
                                    return IndexSelect("Select instance: ", ListInstalledPackages(calbetorService.PackageManager), y => calbetorService.ResetSettings(y.InstanceName));
                                }

                                return ReturnCodes.SUCCESS;
                            }
                            );
                        if (res == ReturnCodes.SUCCESS)
                            ColoredConsole.WriteLineGreen("Successful");
                        else
                            ColoredConsole.WriteLineYellow($"Failed ({res})");
                        break;

                    // T, and any key without a case, just reprint the menu.
                    case ConsoleKey.T:
                        break;
                    case ConsoleKey.S:
                        PrintPackageStates(calbetorService);
                        break;
                    // D is not shown by PrintMenu; its submenu builds one DebugOptions and fills
                    // it through two chained prompts.
                    case ConsoleKey.D:                        
                        var d = IndexSelect("Select Debug option:", PrintSelectInList(ListDebugOperation()), s => {
                            if(s == "GenerateOrder")
                            {
                                var opt = new DebugOptions() { GenerateOrder = true };
                                return InputText("InstanceName", opt, (inst, o) => {
                                    o.InstanceName = inst; 
                                    // o2 is the same object as o, passed through InputText's
                                    // state, so Debug receives it with both InstanceName and
                                    // OrderID set.
                                    return InputText("OrderID", o, (id, o2) => { o.OrderID = id; return calbetorService.Debug(o); }); 
                                });
                            }
                            else if(s == "GenerateResult")
                            {
                                var opt = new DebugOptions() { GenerateResult = true };
                                return InputText("InstanceName", opt, (inst, o) => {
                                    o.InstanceName = inst;
                                    return InputText("OrderID", o, (id, o2) => { o.OrderID = id; return calbetorService.Debug(o); });
                                });
                            }

                            // An unknown name gives -1, which is printed as a failure.
                            return -1;
                        } );
                        if (d == ReturnCodes.SUCCESS)
                            ColoredConsole.WriteLineGreen("Successful");
                        else
                            ColoredConsole.WriteLineRed($"Failed ({d})");
                        break;

                    default:
                        break;
                }
            }
        }

        private static void PrintMenu()
        {
            Console.WriteLine("q: for quit");
            Console.WriteLine("c: List installed packages");
            Console.WriteLine("i: for install package");
            Console.WriteLine("o: for operations");
            Console.WriteLine("s: Print package states");
            Console.WriteLine("u: for uninstall package");
            Console.WriteLine("");
        }

        /// <summary>
        /// Numbering starts at 1 to match IndexSelect, which subtracts one from the typed number.
        /// </summary>
        private static List<PackageEntity> ListInstallablePackages(CalbeTorService service)
        {
            Console.WriteLine("-- Available packages --");
            var res = new List<PackageEntity>();
            var k = 1;
            foreach (var p in service.GetAllowedAvailablePackages())
            {
                ColoredConsole.WriteLineYellow($"[{k++}] Package: '{p.PackageID}' Version: '{p.Version}'");
                res.Add(p);
            }
            return res;
        }

        private static List<InstanceEntity> ListInstalledPackages(PackageManager mngr)
        {
            Console.WriteLine("-- Installed Packages --");
            var res = new List<InstanceEntity>();
            var i = 1;
            foreach (var p in mngr.GetInstalledPackages())
            {
                ColoredConsole.WriteLineYellow($"[{i++}] Instance: '{p.InstanceName}' Package: '{p.PackageID}' Version: '{p.Version}'");
                res.Add(p);
            }
            return res;
        }

        private static void PrintPackageStates(CalbeTorService service)
        {
            Console.WriteLine("-- Package States --");
            var i = 1;
            // States come from the service's own GetInstalledPackages, not from its PackageManager
            // as in ListInstalledPackages.
            foreach (var p in service.GetInstalledPackages())
            {
                ColoredConsole.WriteLineYellow($"[{i++}] Instance: '{p.InstanceName}' State: '{p.State}'");
            }
        }
        private static List<T> PrintSelectInList<T>(List<T> list)
        {
            return PrintList("Select: ", list, (x, i) => $"[{i++}]. {x}");
        }

        /// <summary>
        /// Returns the list it was given unchanged, so a call can be passed straight to IndexSelect
        /// as its source.
        /// </summary>
        private static List<T> PrintList<T>(string heading, List<T> list, Func<T,int,string> output)
        {
            Console.WriteLine("-- " + heading + " --");
            var k = 1;
            foreach (var p in list)
            {
                ColoredConsole.WriteLineYellow(output(p, k++));
            }
            return list;
        }

        private static List<string> ListOperations()
        {
            return new List<string>() { "Restart", "Stop", "Upgrade", "Uninstall", "Results", "ResetSettings" };
        }

        private static List<string> ListDebugOperation()
        {
            return new List<string>() { "GenerateOrder", "GenerateResult" };
        }

        /// <summary>
        /// Reads a 1-based number and calls selected with that item. With three items, "3" selects
        /// source[2]; "0" or "4" makes the List indexer throw ArgumentOutOfRangeException, which
        /// prints "Invalid Index" and asks again by recursion. Input that is not a number returns
        /// -1 without calling selected. The catch also covers that exception when it comes from
        /// inside selected.
        /// </summary>
        private static int IndexSelect<T>(string text, List<T> source, Func<T,int> selected)
        {
            Console.Write(text);

            if (int.TryParse(Console.ReadLine(), out int res))
            {
                try
                {
                    return selected(source[res - 1]);
                }
                catch(ArgumentOutOfRangeException)
                {
                    ColoredConsole.WriteLineRed("Invalid Index");
                    return IndexSelect(text, source, selected);
                }                
            }
            return -1;  
        }

        /// <summary>
        /// Passes the raw line, together with the caller's state, to input and returns its result
        /// code.
        /// </summary>
        private static int InputText<T>(string caption, T state, Func<string,T,int> input)
        {
            Console.WriteLine(caption);
            return input(Console.ReadLine(), state);
        }

        /// <summary>
        /// Each writer sets the color for one line and then restores the previous foreground color.
        /// </summary>
        public static class ColoredConsole
        {
            public static void WriteLineYellow(string message)
            {
                var prev = Console.ForegroundColor;
                Console.ForegroundColor = ConsoleColor.Yellow;
                Console.WriteLine(message);
                Console.ForegroundColor = prev;
            }

            public static void WriteLineGreen(string message)
            {
                var prev = Console.ForegroundColor;
                Console.ForegroundColor = ConsoleColor.Green;
                Console.WriteLine(message);
                Console.ForegroundColor = prev;
            }

            public static void WriteLineRed(string message)
            {
                var prev = Console.ForegroundColor;
                Console.ForegroundColor = ConsoleColor.Red;
                Console.WriteLine(message);
                Console.ForegroundColor = prev;
            }
        }
    }
}

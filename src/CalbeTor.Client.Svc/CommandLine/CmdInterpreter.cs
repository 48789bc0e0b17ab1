/*
 * Parses command-line arguments against options kept in the CollectionBase List, in the order they
 * were added. Parse walks the arguments and hands each one, with the argument after it, to every
 * option. A match marks the option present; for options that take a value, it also stores the
 * following argument and makes Parse skip it. Errors go through the output delegate and end
 * parsing with false, and options marked so far stay marked. PrintHelp lists the same options in
 * two padded columns.
 */
using System;
using System.Collections;

namespace CalbeTor.Client.Svc.CommandLine
{
    public class CmdInterpreter : CollectionBase
    {
        private Action<string> _consoleOut;

        /// <summary>
        /// Messages are dropped through the no-op EmptyOutput.
        /// </summary>
        public CmdInterpreter() : this(EmptyOutput)
        {            
        }

        public CmdInterpreter(Action<string> consoleOut)
        {
            _consoleOut = consoleOut;
        }

        public bool Parse(string[] args)
        {
            for (int i = 0; i < args.Length; i++)
            {
                // The last argument gets an empty string as its next argument, which RequiresArg
                // options reject. Trace for "d a;b": at i=0, d matches and stores "a;b" and sets
                // nextArgWasValue, so i becomes 2 and the loop ends.
                if (!ParseCommands(args[i], (i < args.Length - 1 ? args[i + 1] : string.Empty), out bool nextArgWasValue))
                    return false;

                // Skip because the next was an value to a switch.
                if (nextArgWasValue)
                    i++;
            }

            return true;
        }

        private bool ParseCommands(string arg, string nextArg, out bool nextArgWasValue)
        {
            bool matched = false;
            nextArgWasValue = false; 

            // Every option is checked, not just up to the first match, so two options sharing a
            // switch would both be marked.
            foreach (Option o in List)
            {
                if (!CheckOption(o, arg, nextArg, out var m))                
                    return false;


                if(m)
                {
                    matched = true;
                    // An option with RequiresArgument takes the following argument as its value,
                    // and that argument is skipped. With "c d a;b", "d" is parsed as a switch.
                    if (o.Value == nextArg)
                        nextArgWasValue = true;
                }                
                
            }

            if(!matched)
            {
                _consoleOut($"Option '{arg}' is not valid");
                return false;
            }

            // This check runs after each argument, not once at the end of Parse.
            foreach(Option o in List)
            {
                if (o.Required && !o.IsPresent)
                {
                    _consoleOut($"Option '{o.ShortSwitch}' is required but not present");
                    return false;
                }                    
            }

            return true;
        }

        public Option AddOption(string shortSwitch, string longSwitch)
        {
            var o = new Option(shortSwitch, longSwitch);
            List.Add(o);
            return o;
        }

        public Option AddOptionHelp()
        {
            return AddOption("h", "help").WithDescription("Displays this help");
        }

        public void PrintHelp()
        {
            _consoleOut(CreateColumn("Option (* required)", "Description", 30));
            _consoleOut(CreateColumn("".PadRight(30, '-'), "".PadRight(30, '-'), 30));
            foreach(Option o in List)
            {                                
                // Each cell is padded to 30 here and again in CreateColumn; text longer than 30 is
                // not cut but pushes the next column right.
                _consoleOut(CreateColumn((o.ShortSwitch + ", " + o.LongSwitch).PadRight(30), o.Description.PadRight(30), 30));
            }
        }
        
        private string CreateColumn(string col1, string col2, int colWidth)
        {
            return col1.PadRight(colWidth) + "  " + col2.PadRight(colWidth);
        }

        private bool CheckOption(Option o, string arg, string nextArg, out bool matched)
        {
            matched = false;
            // Matching ignores case and compares the whole argument with the bare switch text, so
            // "C" or "CONSOLE" match while "-c" does not.
            if (String.Compare(o.ShortSwitch.ToLower(), arg.ToLower(), true) == 0  || String.Compare(o.LongSwitch.ToLower(), arg.ToLower(), true) == 0)
            {
                matched = true;

                // nextArg is empty when the switch is the last argument.
                if (o.RequiresArg && string.IsNullOrEmpty(nextArg))
                {
                    _consoleOut($"switch '{o.ShortSwitch}' requires and argument");
                    return false;
                }                                                

                // A value that starts with "-" is rejected, so option values cannot begin with a
                // dash. A switch without an argument leaves the next word to be parsed as a switch.
                if(o.RequiresArg)
                {
                    if(nextArg.StartsWith("-") || nextArg.StartsWith("--"))
                    {                        
                        _consoleOut($"switch '{o.ShortSwitch}' requires and argument");
                        return false;
                    }
                    // Only RequiresArg options get a Value here, which ParseCommands then compares
                    // with nextArg to decide whether Parse skips that argument.
                    o.Value = nextArg;
                }
                                    
                o.IsPresent = true;
            }
            return true;
        }

        private static void EmptyOutput(string message)
        {

        }
    }
}

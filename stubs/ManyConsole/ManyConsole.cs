// Stand-in for the ManyConsole library, which no package registry here serves: the members that
// Cybevex's commands and Program call. Option parsing is handed to the Mono.Options package.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Mono.Options;

namespace ManyConsole
{
    /// <summary>
    /// A verb of the command line with its options; the dispatcher parses them and calls Run.
    /// </summary>
    public abstract class ConsoleCommand
    {
        private readonly List<string> _requiredOptions = new List<string>();
        private readonly HashSet<string> _seenOptions = new HashSet<string>();

        protected ConsoleCommand()
        {
            Options = new OptionSet();
        }

        public string Command { get; private set; }
        public string OneLineDescription { get; private set; }
        public OptionSet Options { get; private set; }

        public ConsoleCommand IsCommand(string command, string oneLineDescription = "")
        {
            Command = command;
            OneLineDescription = oneLineDescription;
            return this;
        }

        public ConsoleCommand HasOption(string prototype, string description, Action<string> action)
        {
            Options.Add(prototype, description, value => { _seenOptions.Add(prototype); action(value); });
            return this;
        }

        public ConsoleCommand HasOption<T>(string prototype, string description, Action<T> action)
        {
            Options.Add<T>(prototype, description, value => { _seenOptions.Add(prototype); action(value); });
            return this;
        }

        public ConsoleCommand HasRequiredOption(string prototype, string description, Action<string> action)
        {
            _requiredOptions.Add(prototype);
            return HasOption(prototype, description, action);
        }

        public ConsoleCommand HasRequiredOption<T>(string prototype, string description, Action<T> action)
        {
            _requiredOptions.Add(prototype);
            return HasOption(prototype, description, action);
        }

        public abstract int Run(string[] remainingArguments);

        /// <summary>
        /// Parses the arguments after the command's name; returns what no option took.
        /// </summary>
        internal List<string> Parse(string[] arguments)
        {
            _seenOptions.Clear();
            var remaining = Options.Parse(arguments);

            var missing = _requiredOptions.Where(p => !_seenOptions.Contains(p)).ToList();
            if (missing.Any())
                throw new OptionException("Missing option: " + string.Join(", ", missing.Select(LongestName)), missing.First());

            return remaining;
        }

        private static string LongestName(string prototype)
        {
            return prototype.TrimEnd('=', ':').Split('|').OrderByDescending(n => n.Length).First();
        }
    }

    public static class ConsoleCommandDispatcher
    {
        /// <summary>
        /// Runs the command named by the first argument and returns its result; -1 when no command
        /// fits, help is asked for or the options are wrong.
        /// </summary>
        public static int DispatchCommand(IEnumerable<ConsoleCommand> commands, string[] arguments, TextWriter consoleOut, bool skipExeInExpectedUsage = false)
        {
            var all = commands.ToList();
            var exe = skipExeInExpectedUsage ? string.Empty : Path.GetFileName(Assembly.GetEntryAssembly()?.Location ?? "") + " ";

            if (arguments.Length == 0 || string.Equals(arguments[0], "help", StringComparison.OrdinalIgnoreCase))
            {
                var wanted = arguments.Length > 1 ? Find(all, arguments[1]) : null;
                if (wanted != null)
                    ShowHelp(wanted, exe, consoleOut);
                else
                    ShowSummary(all, exe, consoleOut);
                return -1;
            }

            var command = Find(all, arguments[0]);
            if (command == null)
            {
                consoleOut.WriteLine("Unknown command: " + arguments[0]);
                ShowSummary(all, exe, consoleOut);
                return -1;
            }

            try
            {
                var remaining = command.Parse(arguments.Skip(1).ToArray());
                if (remaining.Any())
                    throw new OptionException("Extra parameters specified: " + string.Join(", ", remaining), remaining[0]);
            }
            catch (OptionException ex)
            {
                consoleOut.WriteLine();
                consoleOut.WriteLine(ex.Message);
                ShowHelp(command, exe, consoleOut);
                return -1;
            }

            return command.Run(new string[0]);
        }

        public static IEnumerable<ConsoleCommand> FindCommandsInSameAssemblyAs(Type typeInSameAssembly)
        {
            return typeInSameAssembly.Assembly.GetTypes()
                .Where(t => typeof(ConsoleCommand).IsAssignableFrom(t) && !t.IsAbstract && t.GetConstructor(Type.EmptyTypes) != null)
                .OrderBy(t => t.Name)
                .Select(t => (ConsoleCommand)Activator.CreateInstance(t))
                .ToList();
        }

        private static ConsoleCommand Find(IEnumerable<ConsoleCommand> commands, string name)
        {
            return commands.FirstOrDefault(c => string.Equals(c.Command, name, StringComparison.OrdinalIgnoreCase));
        }

        private static void ShowSummary(IEnumerable<ConsoleCommand> commands, string exe, TextWriter consoleOut)
        {
            consoleOut.WriteLine();
            consoleOut.WriteLine("Available commands are:");
            consoleOut.WriteLine();
            foreach (var command in commands)
                consoleOut.WriteLine("    {0,-12} - {1}", command.Command, command.OneLineDescription);
            consoleOut.WriteLine();
            consoleOut.WriteLine("    {0,-12} - {1}", "help <name>", "For help with one of the above commands");
            consoleOut.WriteLine();
        }

        private static void ShowHelp(ConsoleCommand command, string exe, TextWriter consoleOut)
        {
            consoleOut.WriteLine();
            consoleOut.WriteLine("'{0}' - {1}", command.Command, command.OneLineDescription);
            consoleOut.WriteLine();
            consoleOut.WriteLine("Expected usage: {0}{1} <options>", exe, command.Command);
            command.Options.WriteOptionDescriptions(consoleOut);
            consoleOut.WriteLine();
        }
    }
}

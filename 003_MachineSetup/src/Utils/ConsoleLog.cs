using System;
using log4net.Core;

namespace MachineSetup.Utils
{
    /// <summary>
    /// Prints log messages on the console, warnings in yellow and errors in red.
    /// </summary>
    public class ConsoleLog : LevelLog
    {
        protected override void Write(Level level, string text)
        {
            var color = Console.ForegroundColor;

            if (level >= Level.Error)
                Console.ForegroundColor = ConsoleColor.Red;
            else if (level >= Level.Warn)
                Console.ForegroundColor = ConsoleColor.Yellow;

            Console.WriteLine(text);
            Console.ForegroundColor = color;
        }
    }
}

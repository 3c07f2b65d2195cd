/*
 * Installs 7-Zip with default SevenZipOptions and takes no command-line options. It returns 0
 * after Install completes and 1 if Install throws.
 */
using Calriza.MachineSetup;
using ManyConsole;
using System;

namespace Cybevex.Commands
{
    public class SevenZipCommand : ConsoleCommand
    {
        private readonly SevenZipOptions _options = new();

        public SevenZipCommand() : base()
        {
            IsCommand("7zip", "Instalira 7-zip");
        }

        public override int Run(string[] remainingArguments)
        {
            try
            {
                var sevenZip = new SevenZip(Globals.Log, new Utils(Globals.Log));
                // Install's return value is not examined, so only an exception counts as failure.
                sevenZip.Install(_options);
                Globals.Log.Info("7-Zip instaliran");
                return 0;
            }
            catch (Exception ex)
            {
                Globals.Log.Debug(ex.Message, ex);
                Globals.Log.Error("7-Zip instalacija nije uspjela!");
                Globals.Log.Error(ex.Message);
                return 1;
            }
        }
    }
}

/*
 * Installs and configures UltraVNC using the optional password and extra setup parameters, with no
 * validation before the installer runs. It returns 0 when Install returns and 1 when it throws,
 * logging the details.
 */
using Calriza.MachineSetup;
using ManyConsole;
using System;

namespace Cybevex.Commands
{
    public class UltraVncCommand : ConsoleCommand
    {
        private readonly UltraVncOptions _options = new UltraVncOptions();

        public UltraVncCommand() : base()
        {
            IsCommand("UltraVnc", "Instalira i konfigurira UltraVnc");
            // A null value keeps the defaults already held in UltraVncOptions.
            HasOption("p|password=", "Lozinka za udaljeno spajanje", (string s) => _options.Password = s ?? _options.Password);
            HasOption("a|args=", "Parametri naredbenog retka za instalaciju", a => _options.SetupCommandLineParameters = a ?? _options.SetupCommandLineParameters);
        }

        public override int Run(string[] remainingArguments)
        {
            try
            {
                var ultra = new UltraVnc(Globals.Log, new Utils(Globals.Log));
                ultra.Install(_options);

                Globals.Log.Info("UltraVnc instaliran");
                return 0;
            }
            catch (Exception ex)
            {
                // The full exception goes to debug output and only its message to the error log.
                Globals.Log.Debug(ex.Message, ex);
                Globals.Log.Error("UltraVnc instalacija nije uspjela!");
                Globals.Log.Error(ex.Message);
                return 1;
            }
        }
    }
}

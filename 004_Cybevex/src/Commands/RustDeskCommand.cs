/*
 * Installs RustDesk under an identifier built from the first 10 hex characters of the machine
 * GUID. The optional start-client, password and direct-connection settings pass through to
 * RustDeskOptions. Run validates the id, prefixes it and hands the options to the installer. It
 * returns 0 on success and 1 on a validation failure, a failed install or an exception.
 */
using Calriza.MachineSetup;
using ManyConsole;
using System;
using System.Text.RegularExpressions;

namespace Cybevex.Commands
{
    public class RustDeskCommand : ConsoleCommand
    {
        private readonly RustDeskOptions _options = new();
        private string _machineGuid;

        public RustDeskCommand() : base()
        {
            IsCommand("RustDesk", "Instalira RustDesk");
            HasRequiredOption("i|id=", "Id servera (prvih 10 znakova MachineGuid-a)", (string i) => _machineGuid = i);
            // Nullable option types let a missing value leave the RustDeskOptions default
            // unchanged.
            HasOption("s|startclient=", "Pokreni klijent za podršku nakon instalacije, true ili false", (bool? s) => _options.StartClient = s ?? _options.StartClient);
            HasOption("p|password=", "Lozinka za udaljeno spajanje", (string s) => _options.Password = s ?? _options.Password);
            HasOption("d|direct=", "O(ne)mogući direktno spajanje, true ili false", (bool? s) => _options.DirectServer = s ?? _options.DirectServer);
        }

        public override int Run(string[] remainingArguments)
        {
            if (string.IsNullOrEmpty(_machineGuid))
            {
                Globals.Log.Error("Instalacija klijenta za podršku zahtjeva Machine Guid parametar!");
                return 1;
            }

            // Requires exactly ten hex digits with no hyphens or spaces, so a full or hyphenated
            // GUID is refused.
            string regexPattern = @"^[a-fA-F0-9]{10}$";
            if (!Regex.IsMatch(_machineGuid, regexPattern))
            {
                Globals.Log.Error("Neispravan Id. Potrebno je navesti prvih 10 znakova MachineGuid-a bez crtica i razmaka!");
                return 1;
            }

            // For example "a1b2c3d4e5" becomes "XA1B2C3D4E5".
            _options.Id = "X" + _machineGuid.ToUpper();

            try
            {
                var rustDesk = new RustDesk(Globals.Log, new Utils(Globals.Log));
                if (rustDesk.Install(_options))
                {
                    Globals.Log.Info("RustDesk uspješno instaliran");
                    return 0;
                }

                Globals.Log.Error($"Instalacija RustDesk-a neuspješna.");
                return 1;
            }
            catch (Exception ex)
            {
                // The full exception goes to debug output, while only its message is reported as
                // an error.
                Globals.Log.Debug(ex.Message, ex);
                Globals.Log.Error("Instalacija RustDesk-a neuspješna!");
                Globals.Log.Error(ex.Message);
                return 1;
            }
        }
    }
}

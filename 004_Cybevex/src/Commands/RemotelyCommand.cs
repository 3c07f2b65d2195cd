/*
 * Installs the Remotely support agent for a machine identified by a GUID. The constructor
 * registers options that fill _machineGuid and a shared RemotelyOptions. Run then validates the
 * GUID, screens any extra setup parameters, appends the device alias and UUID arguments and
 * installs. The agent's server token is updated only after a successful install. The exit code is
 * 0 on success and 1 on any validation failure, failed install or exception.
 */
using Calriza.MachineSetup;
using log4net;
using ManyConsole;
using System;
using System.Text.RegularExpressions;

namespace Cybevex.Commands
{
    public class RemotelyCommand : ConsoleCommand
    {
        private readonly RemotelyOptions _options = new RemotelyOptions();
        private string _machineGuid;

        public RemotelyCommand() : base()
        {
            IsCommand("Remotely", "Instalira Remotely servis za podršku");
            HasRequiredOption("i|id=", "Machine Guid", i => _machineGuid = i);
            HasRequiredOption("s|startclient=", "Pokreni klijent za podršku nakon instalacije", (bool s) => _options.StartDesktopClient = s);
            // Option callbacks run only when the option appears on the command line, and a null
            // value keeps the parameters already held in _options.
            HasOption("a|args=", "Parametri naredbenog retka za instalaciju", a => _options.SetupCommandLineParameters = a ?? _options.SetupCommandLineParameters);
        }

        public override int Run(string[] remainingArguments)
        {
            if (string.IsNullOrEmpty(_machineGuid))
            {
                Globals.Log.Error("Instalacija klijenta za podršku zahtjeva Machine Guid parametar!");
                return 1;
            }

            // Accepts 32 hex digits in 8-4-4-4-12 groups, with or without hyphens and with an
            // optional brace or parenthesis at either end, so both "{0A1B2C3D-...}" and a bare
            // 32-digit string pass.
            string regexPattern = @"^[({]?[a-fA-F0-9]{8}[-]?([a-fA-F0-9]{4}[-]?){3}[a-fA-F0-9]{12}[})]?$";
            if (!Regex.IsMatch(_machineGuid, regexPattern))
            {
                Globals.Log.Error("Neispravan Machine Guid!");
                return 1;
            }

            _machineGuid = _machineGuid.ToUpper();

            // Both names are rejected case-insensitively anywhere in the user's parameters,
            // because Run appends both of them itself from the id.
            if (_options.SetupCommandLineParameters is not null)
            {
                if (_options.SetupCommandLineParameters.ToLower().IndexOf("deviceuuid") > -1)
                {
                    Globals.Log.Error("Parametar deviceuuid navodi se isključivo preko id opcije!");
                    return 1;
                }
                else if (_options.SetupCommandLineParameters.ToLower().IndexOf("devicealias") > -1)
                {
                    Globals.Log.Error("Parametar devicealias navodi se isključivo preko id opcije!");
                    return 1;
                }
            }

            // Concatenating a null parameter string yields only the appended part; for id
            // "ab12..." the result ends with -devicealias "AB12..." -deviceuuid "AB12...".
            _options.SetupCommandLineParameters = _options.SetupCommandLineParameters + " -devicealias \"" + _machineGuid + "\"" + " -deviceuuid \"" + _machineGuid + "\"";
            _options.InstallClientShortcut = true;

            try
            {
                var remotely = new Remotely(Globals.Log, new Utils(Globals.Log));
                if (remotely.Install(_options))
                {
                    Globals.Log.Info("Remotely Agent uspješno instaliran");
                    remotely.UpdateServerToken(_options);
                    return 0;
                }

                Globals.Log.Error($"Instalacija Remotely Agenta neuspješna.");
                return 1;
            }
            catch (Exception ex)
            {
                Globals.Log.Debug(ex.Message, ex);
                Globals.Log.Error("Instalacija Remotely Agenta neuspješna!");
                Globals.Log.Error(ex.Message);
                return 1;
            }
        }
    }
}

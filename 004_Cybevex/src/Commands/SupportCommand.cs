/*
 * The machine code is written first, but a failed write is only logged. The install result alone
 * decides the exit code. Reading the MachineGuidId afterwards affects only what is logged.
 */
using Calriza.MachineSetup;
using ManyConsole;
using System;
using System.Collections.Generic;

namespace Cybevex.Commands
{
    /// <summary>
    /// Console command that writes the machine code to the ini file and installs the Calriza
    /// support service.
    /// </summary>
    public class SupportCommand : ConsoleCommand
    {
        private readonly List<string> files;
        private int sifraStroja;

        public SupportCommand() : base()
        {
            files = new() { "Calriza.Sys.SupportStarter.exe" };

            IsCommand("Support", "Instalira Calriza.Sys.Support sa svim datotekama");
            // Without -s the field stays 0, and 0 is the value written to the ini file.
            HasOption("s|sifra=", "Šifra stroja", (int s) => sifraStroja = s);
        }

        public override int Run(string[] remainingArguments)
        {
            try
            {
                if (!CalrizaIniFile.SetSifraStroja(sifraStroja)) Globals.Log.Error("Zapisivanje šifre stroja neuspješno!");

                var sysSupport = new SysSupport();

                if (sysSupport.Install())
                {
                    Globals.Log.Info("Instalacija uspješna.");
                    Globals.Log.Info("Čitam MachineGuidId");

                    // A missing id only produces a warning, and a successful install still returns
                    // 0.
                    var guid = sysSupport.ReadMachineGuidId(30);
                    if (!string.IsNullOrEmpty(guid)) Globals.Log.InfoFormat("MachineGuidId: {0}", guid);
                    else Globals.Log.Warn("MachineGuidId nije uspješno pročitan.");

                    return 0;
                }

                Globals.Log.Error("Instalacija Calriza support servisa nije uspjela.");
                return 1;
            }
            catch (Exception ex)
            {
                // The full exception goes to debug output, while the user sees the failure line
                // and its message.
                Globals.Log.Debug(ex.Message, ex);
                Globals.Log.Error("Instalacija Calriza support servisa nije uspjela.");
                Globals.Log.Error(ex.Message);
                return 1;
            }
        }
    }
}

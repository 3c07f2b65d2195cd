/*
 * Installs and configures TeamViewer with a remote-access password. It refuses to start the
 * installer when the password is missing or shorter than six characters, so "abc12" fails. It
 * returns 0 once Install finishes, and 1 on a failed password check or an exception.
 */
using Calriza.MachineSetup;
using ManyConsole;
using System;

namespace Cybevex.Commands
{
    public class TeamViewerCommand : ConsoleCommand
    {
        private readonly TeamViewerOptions _options = new TeamViewerOptions();

        public TeamViewerCommand() : base()
        {
            IsCommand("TeamViewer", "Instalira i konfigurira TeamViewer");
            // The trailing colon makes the value optional, so -p on its own passes null and keeps
            // the password already in _options.
            HasOption("p|password:", "Lozinka za udaljeno spajanje", (string s) => _options.Password = s ?? _options.Password);
        }

        public override int Run(string[] remainingArguments)
        {
            if (string.IsNullOrEmpty(_options.Password) || _options.Password.Length < 6)
            {
                Globals.Log.Error("TeamViewer lozinka mora biti duga barem 6 znakova");
                Globals.Log.Error("TeamViewer instalacija nije uspjela!");
                return 1;
            }

            try
            {
                var teamviewer = new TeamViewer(Globals.Log, new Utils(Globals.Log));
                // Install's result is not checked, so only a thrown exception is treated as
                // failure.
                teamviewer.Install(_options);
                Globals.Log.Info("TeamViewer instaliran");
                return 0;
            }
            catch (Exception ex)
            {
                Globals.Log.Debug(ex.Message, ex);
                Globals.Log.Error("TeamViewer instalacija nije uspjela!");
                Globals.Log.Error(ex.Message);
                return 1;
            }
        }
    }
}

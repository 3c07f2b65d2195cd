/*
 * Installs and configures Microsoft SQL Server 2008 R2 or 2022, or migrates an existing 2008 R2
 * instance to 2022. Option callbacks fill a shared SqlServerOptions. Run first checks the machine
 * prerequisites for the chosen version. For a migration it then verifies that the named instance
 * exists and reports a 10.5 version before switching the target to 2022. It installs .NET 3.5 when
 * 2008 R2 needs it and finally runs the installer, returning 0 on success and 1 on a validation
 * failure or an exception.
 */
using Calriza.MachineSetup;
using ManyConsole;
using System;
using MachineSetup.Utils;
using MachineSetup;

namespace Cybevex.Commands
{
    public class SqlServerCommand : ConsoleCommand
    {
        private readonly SqlServerOptions _options = new SqlServerOptions();

        public SqlServerCommand() : base()
        {
            IsCommand("SqlServer", "Instalira i konfigurira Microsoft SQL server");
            HasOption("p|password=", "Lozinka za \"sa\" korisnika", (string s) => _options.Password = s ?? _options.Password);
            HasOption("i|instance=", "SQL instanca koju želimo instalirati", (string i) => _options.InstanceName = i ?? _options.InstanceName);
            // A given flag passes a non-null value, so -n turns ExecuteScripts off, while -d and
            // -m use the opposite test to turn their settings on.
            HasOption("n|noscript", "Nemoj izvršavati SQL skripte nakon instalacije", n => _options.ExecuteScripts = (n is null));
            HasOption("d|dir", "Podesi prava direktorija sa bazama za javni pristup", d => _options.SetPublicDatabaseDirectory = (d is not null));
            HasOption("a|args=", "Parametri naredbenog retka za instalaciju", a => _options.SetupCommandLineParameters = a ?? _options.SetupCommandLineParameters);
            HasOption("s|sifra=", "Šifra servera", (int s) => _options.SifraServera = s);
            HasOption<int?>("v|verzija=", "Verzija SQL servera (2008 ili 2022).", SetVersion);
            HasOption("m|migrate", "Migrira SQL Server 2008 na 2022", m => _options.PerformMigration = m != null);
        }

        /// <summary>
        /// Maps the numeric -v value onto SqlServerVersion; null, or any year other than 2008 or
        /// 2022, leaves the default version in place.
        /// </summary>
        private void SetVersion(int? version)
        {
            if (!version.HasValue) return;

            switch (version)
            {
                case 2008:
                    _options.Version = SqlServerVersion.Sql2008R2;
                    break;
                case 2022:
                    _options.Version = SqlServerVersion.Sql2022;
                    break;
            }
        }

        public override int Run(string[] remainingArguments)
        {
            try
            {
                // The requirements check sees the version before a migration switches it to 2022,
                // which is why the check also tests PerformMigration.
                if (!CheckSqlInstalRequirments(_options)) return 1;

                if (_options.PerformMigration)
                {
                    if(string.IsNullOrEmpty(_options.InstanceName))
                    {
                        Globals.Log.Error("Potrebno je navesti naziv instance koju želite migrirati");
                        return 1;
                    }

                    // This MachineSetup type is used here only to inspect the existing instance;
                    // the installer used further down is the Calriza.MachineSetup type of the same
                    // name.
                    var sqlServer = new MachineSetup.SqlServer(_options.InstanceName);
                    if (!sqlServer.IsInstalled())
                    {
                        Globals.Log.Error($"SQL Server {_options.InstanceName} nije instaliran, migracija nije moguća.");
                        return 1;
                    }

                    // Ver 10.5* is SqlServer 2008
                    if (!sqlServer.Version().StartsWith("10.5"))
                    {
                        Globals.Log.Error($"SQL Server {_options.InstanceName} nije SQL Server 2008 R2, migracija nije moguća.");
                        return 1;
                    }

                    _options.Version = SqlServerVersion.Sql2022;
                }

                if (_options.Version == SqlServerVersion.Sql2008R2)
                {
                    // For a 2008 R2 target, .NET Framework 3.5 is installed first when it is
                    // missing.
                    if (!MachineSetup.Dotnet35.IsInstalled())
                    {
                        var dotnet35 = new Calriza.MachineSetup.Dotnet35(Globals.Log, new Utils(Globals.Log));
                        dotnet35.Install(new DotNet35Options());
                    }
                }

                var sql = new Calriza.MachineSetup.SqlServer(Globals.Log, new Utils(Globals.Log));
                sql.Install(_options);
                // A null instance name is reported as MSSQLSERVER, the name of the default
                // instance.
                Globals.Log.InfoFormat("SQL server {0} instaliran", _options.InstanceName ?? "MSSQLSERVER");
                return 0;
            }
            catch (Exception ex)
            {
                Globals.Log.Debug(ex.Message, ex);
                Globals.Log.ErrorFormat("Instalacija SQL servera {0} neuspješna!", _options.InstanceName ?? "MSSQLSERVER");
                Globals.Log.Error(ex.Message);
                return 1;
            }
        }

        /// <summary>
        /// Returns false, after logging the reason, when the machine cannot take the selected
        /// install yet; each false result asks for an operating-system restart before retrying.
        /// </summary>
        private static bool CheckSqlInstalRequirments(SqlServerOptions options)
        {
            if (options.Version == SqlServerVersion.Sql2008R2)
            {
                if (DiskUtils.IsSystemDiskNvme())
                {
                    Globals.Log.DebugFormat("Sistemski disk je NVME");

                    // A null forced sector size means it has not been set. The setting is written
                    // and the install stops so that a restart can apply it; on the next run the
                    // value is found and the checks continue.
                    var sectorSize = DiskUtils.GetForcedSectorSize();
                    if (sectorSize is null)
                    {
                        Globals.Log.Info("Sistemski disk je NVME, podešavam veličinu disk sektora");
                        DiskUtils.SetForcedSectorSize();
                        Globals.Log.Info("Veličina disk sektora podešena.");
                        Globals.Log.Error("Instalacija ne može nastaviti.");
                        Globals.Log.Error("Potrebno je ponovno pokretanje operativnog sustava.");
                        return false;
                    }
                }

                // The names are compared case-insensitively, so machine "PC01" with user "pc01"
                // blocks a 2008 R2 install.
                if (Environment.MachineName.ToLower() == Environment.UserName.ToLower())
                {
                    Globals.Log.Error("Korisničko ime jednako je nazivu stroja.");
                    Globals.Log.Error("Instalacija SQL servera se ne može nastaviti.");
                    Globals.Log.Error("Promjenite ili korisničko ime ili naziv stroja.");
                    Globals.Log.Error("Pokušajte ponovno nakon ponovnog pokretanja operativnog sustava.");
                    return false;
                }
            }

            // A 2022 install and a migration both refuse to start while the operating system has a
            // restart pending.
            if (options.Version == SqlServerVersion.Sql2022 || options.PerformMigration)
            {
                if (OsUtils.GetRestartPending())
                {
                    Globals.Log.Error("Operativni sustav čeka ponovno pokretanje");
                    Globals.Log.Error("Instalacija ne može nastaviti.");
                    Globals.Log.Error("Pokušajte ponovno nakon ponovnog pokretanja operativnog sustava.");
                    return false;
                }
            }

            return true;
        }
    }
}

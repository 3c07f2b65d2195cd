/*
 * Installs, reinstalls or migrates a local SQL Server instance, then sets up the host around it.
 * Install is the entry point. For a migration it reads the existing instance's data and backup
 * folders, TCP port and SifraServera, records the user databases, backs them up and removes the
 * old 2008 R2 instance. It then installs the new instance by running its setup on a worker task
 * while the progress helper waits on it. After that it configures directory access, service
 * startup, firewall rules and MSDTC, downloads and runs SQL scripts listed in an index file, and
 * re-attaches the recorded databases. All database work goes through the master database of the
 * local instance.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Security.AccessControl;
using System.Security.Principal;
using System.ServiceProcess;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using log4net;
using MachineSetup;
using MachineSetup.Utils;
using Newtonsoft.Json;

namespace Calriza.MachineSetup
{
    /// <summary>
    /// SQL Server installation class.
    /// </summary>
    public class SqlServer
    {
        /// <summary>
        /// Prefix of the firewall rule name for an instance's executable, as in "SQL Server
        /// MSSQLSERVER"; the uninstall success message reuses it.
        /// </summary>
        private const string FirewallExceptionPrefix = "SQL Server ";
        /// <summary>
        /// Prefix of the firewall rule names for single ports, giving "Port 139" and "Port 445";
        /// these names do not include the instance.
        /// </summary>
        private const string PortPrefix = "Port ";

        /// <summary>
        /// Receives all progress and error messages; the methods report failure through it and
        /// through their boolean results rather than by throwing.
        /// </summary>
        private readonly ILog _log;
        /// <summary>
        /// Runs downloads and waits for long tasks while showing progress; its boolean download
        /// result decides whether each install step goes on.
        /// </summary>
        private readonly IProgressHelper _progressHelper;

        /// <summary>
        /// Expands to the 32-bit Program Files folder on a 64-bit OS, and to the only Program Files
        /// folder otherwise. It is the first place searched for the 2008 R2 setup.
        /// </summary>
        private string ProgramFilesX86 =
            Environment.ExpandEnvironmentVariables(OsUtils.Is64BitOperatingSystem()
                ? "%ProgramFiles(x86)%"
                : "%programfiles%");

        /// <summary>
        /// On a 64-bit OS, %ProgramW6432% gives the native Program Files folder whatever the
        /// bitness of this process. On a 32-bit OS both fields hold the same path.
        /// </summary>
        private string ProgramFiles =
            Environment.ExpandEnvironmentVariables(OsUtils.Is64BitOperatingSystem()
                ? "%ProgramW6432%"
                : "%programfiles%");

        /// <summary>
        /// Relative to one of the Program Files folders above; UninstallSql2008R2 combines it with
        /// each in turn.
        /// </summary>
        private string Sql2008R2SetupPath = @"Microsoft SQL Server\100\Setup Bootstrap\SQLServer2008R2\setup.exe";

        // pomocni direktorij u koji će se raspakirati MSI instalacija
        private string Sql2022MSIUnpackPath = "SQL2022"; 
        
        /// <summary>
        /// Initializes a new instance of the <see cref="SqlServer"/> class.
        /// </summary>
        /// <param name="log">The log.</param>
        /// <param name="progressHelper">The progress helper.</param>
        /// <exception cref="System.ArgumentNullException">
        /// log
        /// or
        /// progressHelper
        /// </exception>
        public SqlServer(ILog log, IProgressHelper progressHelper)
        {
            // Both dependencies are required because every public method logs and most of them
            // report progress.
            if (log == null) throw new ArgumentNullException("log");
            if (progressHelper == null) throw new ArgumentNullException("progressHelper");

            _log = log;
            _progressHelper = progressHelper;
        }

        /// <summary>
        /// Installs SQL Server.
        /// </summary>
        /// <param name="options">The install options.</param>
        /// <remarks>
        /// <para>If the SqlServer is already installed, the method will skip installation.</para>
        /// </remarks>
        public void Install(SqlServerOptions options)
        {
            // The steps run in a fixed order: migration capture and backup, removal of the old
            // instance, a fresh install, post-install configuration, scripts, and then restoring
            // the port and databases. A false goOn at any stage skips all later stages except the
            // final focus restore.
            if (options == null) throw new ArgumentNullException("options");

            // This writes back into the caller's options, so every later use of InstanceName,
            // including file names and connection strings, sees "MSSQLSERVER" for the default
            // instance.
            if (String.IsNullOrEmpty(options.InstanceName)) options.InstanceName = "MSSQLSERVER";

            // The helper for the instance named in options; its IsInstalled is queried again later
            // because the uninstall step changes the answer.
            var sqlServer = new global::MachineSetup.SqlServer(options.InstanceName);

            // Filled only during a migration, and then passed to the new setup as its
            // user-database and backup folders, so the new instance keeps the old locations.
            string dbDefaultDir = null;
            string dbBackupDir = null;

            // Captured from the old instance before it is removed. tcpPort is re-applied after the
            // new install.
            int? tcpDynamicPort = null;
            int? tcpPort = null;

            // Gate for every later stage; each failed download, unpack, backup or uninstall sets
            // it false.
            bool goOn = true;
            // Stays null unless a migration reads the database list. A null value later skips the
            // attach step.
            List<DbInfo> dbInfos = null;
            if (sqlServer.IsInstalled())
            {
                // Migration only applies when an instance with this name already exists. With
                // PerformMigration set and no existing instance, this whole block is skipped and a
                // plain install follows.
                if (options.PerformMigration)
                {
                    // Read now, while the old instance still exists, because the uninstall below
                    // removes the source of these values.
                    dbDefaultDir = sqlServer.DefaultData();
                    dbBackupDir = sqlServer.BackupDirectory();


                    tcpDynamicPort = sqlServer.TcpDynamicPorts();
                    tcpPort = sqlServer.TcpPort();

                    // Makes sure the data folder exists before WriteDbInfo writes its JSON file
                    // there and BackupDatabases creates its backup subfolder inside it.
                    OsUtils.CreatePublicDirectory(dbDefaultDir);
                    // The server's SifraServera is read from the old instance so it can be written
                    // back onto the new one after install. Without it, migration still goes on and
                    // only a warning is logged.
                    options.SifraServera = CalrizaDeployer.GetSifraServera(options.InstanceName);

                    if (!options.SifraServera.HasValue)
                    {
                        _log.Warn("Šifra SQL servera nije pronađena.");
                    }

                    // Null means the query failed, while an empty list means no user databases
                    // were found.
                    dbInfos = GetDbInfos(options);

                    // Aborts the whole install, including the console focus restore at the end,
                    // when the database list could not be read. This prevents the old instance
                    // from being removed with no record of its databases.
                    if (dbInfos == null) return;

                    // The JSON record stays on disk next to the data files, so the list of
                    // databases and file paths survives even if a later step fails.
                    WriteDbInfo(options, dbInfos, dbDefaultDir);

                    //backup korisnickih baza
                    if (!BackupDatabases(options, dbInfos, dbDefaultDir))
                    {
                        // The backup runs first and the uninstall only if every database was
                        // backed up; a failure here leaves the old instance in place.
                        _log.Error("Migracija SQL Servera " + options.InstanceName + " neuspješna.");
                        goOn = false;
                    }

                    //ukloni stari sql server 2008R2
                    if (goOn)
                    {
                        // Removes the old instance so that one with the same name can be installed
                        // below; a false result stops the migration before anything new is
                        // installed.
                        if (!UninstallSql2008R2(options))
                        {
                            _log.Error("Migracija SQL Servera " + options.InstanceName + " neuspješna.");
                            goOn = false;
                        }
                    }


                }
            }

            // The IsInstalled check below is evaluated again instead of reused, so after a
            // successful migration uninstall it takes the install path.
            if (goOn)
            {
                _log.DebugFormat("Pokrenuta instalacija SQL instance {0}", options.InstanceName);
                // vidi jel instaliran sql server

                if (!sqlServer.IsInstalled() ||
                    !global::MachineSetup.ServiceBase.IsServiceInstalled(sqlServer))
                {
                    // An instance whose registration exists but whose Windows service is missing
                    // also goes through a full setup run.
                    if (!sqlServer.IsInstalled())
                    {
                        _log.Debug("SqlServer nije instaliran.");
                    }
                    else
                    {
                        _log.Info("SqlServer je instaliran, ali njegov Windows servis nije.");
                    }

                    // vidi jesu li potrebni instalacijski datoteke za sql server
                    if (FileLocations.ExeNeedsDownload(FileLocations.SqlServerSetupLocation(options)))
                    {
                        _log.Info("Preuzimam SqlServer instalaciju.");
                        var client = FileLocations.DownloadExe(FileLocations.SqlServerSetupLocation(options), null);
                        // The download result replaces goOn, so a failed or cancelled setup
                        // download skips the rest of the install.
                        goOn = _progressHelper.DownloadWithProgress(client);
                    }

                    if (goOn)
                    {
                        _log.DebugFormat("SqlServer instalacija se nalazi na lokaciji {0}",
                            FileLocations.SqlServerSetupLocation(options));

                        if (FileLocations.ConfigurationNeedsDownload(
                            FileLocations.SqlServerSetupConfigurationFileLocation(options)))
                        {
                            _log.Info("Preuzimam konfiguraciju za SqlServer instalaciju");
                            var client = FileLocations.DownloadConfiguration(
                                FileLocations.SqlServerSetupConfigurationFileLocation(options), null);
                            // This assignment overwrites goOn. The check below and the && at the
                            // script index download keep a failed configuration download from
                            // being lost.
                            goOn = _progressHelper.DownloadWithProgress(client);
                        }

                        // The script index is fetched even when ExecuteScripts is off, and a
                        // failed index download stops the install as well.
                        var pathToSqlScriptIndexFile = FileLocations.SqlScriptsIndexFileLocation(options);

                        if (FileLocations.SqlScriptNeedsDownload(pathToSqlScriptIndexFile))
                        {
                            _log.Info("Preuzimam popis SQL skripti za SqlServer instalaciju");
                            var client = FileLocations.DownloadSqlScript(pathToSqlScriptIndexFile, null);
                            // If goOn is already false, the && skips waiting on this download.
                            goOn = goOn && _progressHelper.DownloadWithProgress(client);
                        }

                        if (goOn)
                        {
                            _log.DebugFormat("SqlServer konfiguracija za instalaciju se nalazi na lokaciji {0}",
                                FileLocations.SqlServerSetupConfigurationFileLocation(options));

                            _log.DebugFormat("Popis SQL skripti nalazi se na lokaciji {0}", pathToSqlScriptIndexFile);

                            _log.Info("Instaliram SqlServer");

                            // SetupCommandLineParameters is a format template whose {0} receives
                            // the configuration file path. Switches are then appended only when
                            // the template does not already contain them.
                            var parameters = string.Format(options.SetupCommandLineParameters,
                                FileLocations.SqlServerSetupConfigurationFileLocation(options));

                            // Each search ignores case, so a template that already holds "/SaPwd"
                            // keeps its own value and no second switch is added. With a password
                            // and a template that has neither switch, both /SECURITYMODE="SQL" and
                            // /SAPWD are appended.
                            if (!string.IsNullOrEmpty(options.Password))
                            {
                                if (parameters.ToUpper().IndexOf("/SECURITYMODE=\"SQL\"",
                                    StringComparison.InvariantCultureIgnoreCase) == -1)
                                {
                                    parameters += " /SECURITYMODE=\"SQL\"";
                                }

                                if (parameters.ToUpper().IndexOf("/SAPWD",
                                    StringComparison.InvariantCultureIgnoreCase) == -1)
                                {
                                    parameters += " /SAPWD=\"" + options.Password + "\"";
                                }
                            }

                            // InstanceName was defaulted at the top, so this test always passes;
                            // the switches are still skipped when the template already names an
                            // instance.
                            if (!string.IsNullOrEmpty(options.InstanceName))
                            {
                                if (parameters.ToUpper().IndexOf("/INSTANCENAME",
                                    StringComparison.InvariantCultureIgnoreCase) == -1)
                                {
                                    // INSTANCEID is appended together with INSTANCENAME and only
                                    // when INSTANCENAME is missing, so the instance id equals the
                                    // instance name.
                                    parameters += " /INSTANCENAME=\"" + options.InstanceName + "\"";
                                    parameters += " /INSTANCEID=\"" + options.InstanceName + "\"";
                                }
                            }

                            // dbDefaultDir and dbBackupDir are non-empty only after a migration
                            // read them from the old instance.
                            if (!string.IsNullOrEmpty(dbDefaultDir))
                                if (parameters.ToUpper().IndexOf("/SQLUSERDBDIR",
                                    StringComparison.InvariantCultureIgnoreCase) == -1)
                                {
                                    parameters += " /SQLUSERDBDIR=\"" + dbDefaultDir + "\"";
                                }

                            if (!string.IsNullOrEmpty(dbBackupDir))
                                if (parameters.ToUpper().IndexOf("/SQLBACKUPDIR",
                                    StringComparison.InvariantCultureIgnoreCase) == -1)
                                {
                                    parameters += " /SQLBACKUPDIR=\"" + dbBackupDir + "\"";
                                }

                            // May be replaced below by the setup.exe extracted from a SQL Server
                            // 2022 package.
                            var setupLocation = FileLocations.SqlServerSetupLocation(options);

                            //SQL 2022 se može izvršiti samo iz MSI paketa.
                            // Setup.exe iz njega se raspakirava dinamički
                            if (options.Version == SqlServerVersion.Sql2022 &&
                                !string.Equals(Path.GetFileName(setupLocation).ToLower(), "setup.exe"))
                            {
                                // The package is extracted to a fixed folder under the user's temp
                                // directory, Path.GetTempPath() plus "SQL2022". Its setup.exe then
                                // becomes the program that runs.
                                var unpackMsiPath = Path.Combine(Path.GetTempPath(), Sql2022MSIUnpackPath );
                                _log.DebugFormat("MSI instalacija će se raspakirati u " + unpackMsiPath);


                                // The package runs quietly with /x to extract into the folder, and
                                // its exit code is the only check of success.
                                var unpackParameters = "/q /x:\"" + unpackMsiPath + "\"";
                                var processSqlSetup =
                                    OsUtils.StartProcess(setupLocation, unpackParameters);
                                // Blocks until extraction finishes, because setup.exe must exist
                                // before the install task starts.
                                processSqlSetup.WaitForExit();
                                _log.DebugFormat("Process exit code is {0} ", processSqlSetup.ExitCode);

                                if (processSqlSetup.ExitCode != 0)
                                {
                                    _log.Error(string.Format(
                                        "SQL instalacija neuspješna, MSI nije ispravno raspakiran ({0})",
                                        processSqlSetup.ExitCode));
                                    // setupLocation is still reassigned below, but goOn false
                                    // skips the install, so the unextracted path is never run.
                                    goOn = false;
                                }


                                setupLocation = Path.Combine(unpackMsiPath, "setup.exe");
                            }

                            if (goOn)
                            {
                                var tf = new TaskFactory();

                                // The setup runs on a thread-pool task so the progress helper can
                                // poll its IsCompleted flag while the setup runs.
                                var task = tf.StartNew(() => sqlServer.Install(setupLocation, parameters));

                                _progressHelper.ShowIndeterminateProgress(() => task.IsCompleted);

                                // A faulted task only has its innermost exception logged here.
                                // Reading task.Result on a faulted task throws an
                                // AggregateException to the caller of Install.
                                if (task.Exception != null)
                                {
                                    _log.Error(task.Exception.Flatten().GetBaseException().Message);
                                    _log.Debug(task.Exception.Flatten().GetBaseException());
                                }

                                // The install's result is the boolean returned by the helper's
                                // Install. Reading Result also waits for the task if it has not
                                // completed.
                                if (task.Result)
                                {
                                    // The data folder is read from the newly installed instance.
                                    // For a migration it matches the old folder passed through
                                    // /SQLUSERDBDIR.
                                    var databaseDirectory = sqlServer.DefaultData();

                                    if (databaseDirectory != null)
                                    {
                                        // The folder is made public and handed to Everyone only
                                        // when the options ask for it and a non-empty path was
                                        // found.
                                        if (options.SetPublicDatabaseDirectory)
                                        {
                                            if (!String.IsNullOrEmpty(databaseDirectory))
                                            {
                                                _log.DebugFormat("Konfiguriram pravo pristupa mapi {0}",
                                                    databaseDirectory);
                                                
                                                OsUtils.CreatePublicDirectory(databaseDirectory);

                                                OsUtils.SetDirectoryOwnerEveryone(databaseDirectory);

                                                _log.DebugFormat("Uspješno konfigurirano pravo pristupa mapi {0}",
                                                    databaseDirectory);
                                            }

                                        }
                                    }

                                    _log.InfoFormat("Podešavam servis {0} za automatsko pokretanje",
                                        sqlServer.GetServiceDisplayName());

                                    // The service is looked up by its display name and set to
                                    // start automatically so the instance survives a reboot.
                                    ServiceHelper.ChangeServiceStartupType(sqlServer.GetServiceDisplayName(), ServiceStartMode.Automatic);

                                    // dodaj sqlservr.exe u exceptione u firewall
                                    AddFirewallException(options.InstanceName ?? "MSSQLSERVER");

                                    // Runs after the firewall step on every successful install;
                                    // its own failures are only logged and do not affect the
                                    // result.
                                    ConfigureMsdtc();

                                    // Applies the SifraServera read from the old instance. It is
                                    // set only during a migration unless the caller supplied it in
                                    // options.
                                    if (options.SifraServera.HasValue)
                                    {
                                        if (!CalrizaDeployer.SetSifraServera(options.InstanceName,
                                            options.SifraServera.Value))
                                            _log.ErrorFormat(
                                                "Šifra servera {0} nije uspješno zapisana na SQL server {1}",
                                                options.SifraServera.Value, options.InstanceName);
                                    }

                                    // Scripts are downloaded and then executed in index order. A
                                    // download failure skips execution entirely, and both failures
                                    // only log that the install is incomplete.
                                    if (options.ExecuteScripts)
                                    {
                                        if (DownloadSqlScripts(
                                            FileLocations.SqlScriptsIndexFileLocation(options),
                                            options))
                                        {
                                            _log.Info("SQL skripte preuzete.");

                                            if (Execute(FileLocations.SqlScriptsIndexFileLocation(options),
                                                options.InstanceName ?? "MSSQLSERVER",
                                                options))
                                            {
                                                _log.Info("SQL skripte izvršene.");
                                                _log.Info("SqlServer je instaliran");
                                            }
                                            else
                                            {
                                                _log.Error("SQL skripte nisu uspješno izvršene.");
                                                _log.Warn("Instalacija SQL servera nije potpuna.");
                                            }
                                        }
                                        else
                                        {
                                            _log.Error("SQL skripte nisu uspješno preuzete.");
                                            _log.Warn("Instalacija SQL servera nije potpuna.");
                                        }
                                    }
                                    else _log.Info("SqlServer je instaliran");

                                    //4.1.2024.
                                    if (options.PerformMigration)
                                    {
                                        // The new instance starts on setup's default port. The old
                                        // port is written here and the service restarted only when
                                        // it is installed and running, so the new port applies at
                                        // once.
                                        if (tcpPort != null)
                                        {
                                            _log.Info(string.Format("Podešavam TCP port {0}", tcpPort.Value));
                                            sqlServer.SetTcpPort(tcpPort.Value);

                                            if (global::MachineSetup.ServiceBase.IsServiceInstalled(sqlServer) &&
                                                global::MachineSetup.ServiceBase.IsServiceStarted(sqlServer))
                                            {
                                                _log.Info("Zaustavljam SQL server servis");
                                                // The start below is attempted even when the stop
                                                // fails, with only a warning logged.
                                                if (!global::MachineSetup.ServiceBase.StopService(sqlServer, 0))
                                                    _log.Warn("SQL Server servis nije uspješno zaustavljen!");
                                                _log.Info("Pokrećem SQL server servis");
                                                global::MachineSetup.ServiceBase.StartService(sqlServer, 0);
                                            }
                                        }

                                        // Non-null only after a migration read the list. The
                                        // databases are attached from the file paths recorded
                                        // before the old instance was removed.
                                        if (dbInfos != null)
                                        {
                                            if (!AttachDatabases(options, dbInfos))
                                            {
                                                _log.Error("Migracija SQL Servera " + options.InstanceName +
                                                           " neuspješna.");
                                            }
                                        }
                                    }
                                }
                                else
                                {
                                    _log.Error("SqlServer nije instaliran");
                                }
                            }
                        }
                    }
                }
                else
                {
                    // An instance that already exists, with its service, is not reinstalled; only
                    // the post-install configuration and scripts run again.
                    _log.InfoFormat("SqlServer {0} je već instaliran.", options.InstanceName ?? "MSSQLSERVER");

                    var databaseDirectory = sqlServer.DefaultData();

                    if (databaseDirectory != null)
                    {
                        if (options.SetPublicDatabaseDirectory)
                        {
                            if (!String.IsNullOrEmpty(databaseDirectory))
                            {
                                _log.DebugFormat("Konfiguriram pravo pristupa mapi {0}",
                                    databaseDirectory);

                                OsUtils.CreatePublicDirectory(databaseDirectory);

                                OsUtils.SetDirectoryOwnerEveryone(databaseDirectory);

                                _log.DebugFormat("Uspješno konfigurirano pravo pristupa mapi {0}",
                                    databaseDirectory);
                            }

                        }
                    }

                    _log.InfoFormat("Podešavam servis {0} za automatsko pokretanje", sqlServer.GetServiceDisplayName());

                    ServiceHelper.ChangeServiceStartupType(sqlServer.GetServiceDisplayName(), ServiceStartMode.Automatic);

                    // dodaj sqlservr.exe i portove u exceptione u firewall
                    AddFirewallException(options.InstanceName ?? "MSSQLSERVER");

                    ConfigureMsdtc();

                    if (options.ExecuteScripts)
                    {


                        // This branch fetches the script index only when ExecuteScripts is set,
                        // unlike the install branch, which fetches it every time.
                        var pathToSqlScriptIndexFile = FileLocations.SqlScriptsIndexFileLocation(options);

                        if (FileLocations.SqlScriptNeedsDownload(pathToSqlScriptIndexFile))
                        {
                            _log.Info("Preuzimam popis SQL skripti za SqlServer instalaciju");
                            var client = FileLocations.DownloadSqlScript(pathToSqlScriptIndexFile, null);
                            // goOn is still true on entry here, so this download result alone
                            // decides whether scripts run.
                            goOn = _progressHelper.DownloadWithProgress(client);
                        }

                        if (goOn)
                        {
                            // preuzmi skripte za izvršavanje
                            if (DownloadSqlScripts(
                                FileLocations.SqlScriptsIndexFileLocation(options),
                                options))
                            {
                                _log.Debug("SQL skripte preuzete.");

                                if (Execute(FileLocations.SqlScriptsIndexFileLocation(options),
                                    options.InstanceName ?? "MSSQLSERVER",
                                    options))
                                {
                                    _log.Info("SQL skripte izvršene.");
                                }
                                else
                                {
                                    _log.Error("SQL skripte nisu uspješno izvršene.");
                                    _log.Warn("Provjerite jeli SQL instalacija u redu.");
                                }
                            }
                            else
                            {
                                _log.Error("SQL skripte nisu uspješno preuzete.");
                                _log.Warn("Provjerite jeli SQL instalacija u redu.");
                            }
                        }
                    }
                }
            }

            // vrati fokus na konzolni prozor; fokus kading završi instaliranja  ostane na modality msg izvršitelja
            WinApi.SetForegroundWindow(WinApi.GetConsoleWindow());
        }
        //4.1.2024.
        /// <summary>
        /// Izvršava SQL skripte po potrebi
        /// </summary>
        /// <param name="pathToSqlScriptsIndexFile"></param>
        /// <param name="instance"></param>
        /// <param name="options"></param>
        /// <returns></returns>
        private bool Execute(string pathToSqlScriptsIndexFile, string instance, SqlServerOptions options)
        {
            // Reads the index file, connects once to master with Windows authentication, and runs
            // each listed script in order, one batch per command. Returns false if the index or
            // any listed script file is missing. Exceptions from connecting or from a statement
            // are not caught here; the finally block closes the connection and the exception
            // reaches Install's caller.
            if (!File.Exists(pathToSqlScriptsIndexFile))
            {
                _log.ErrorFormat("Datoteka sa popisom SQL skripti {0} nije pronađena na disku.", pathToSqlScriptsIndexFile);
                return false;
            }

            var indexScriptList = File.ReadAllLines(pathToSqlScriptsIndexFile);

            // An empty index is a success with nothing to run. No connection is opened in that
            // case.
            if (indexScriptList.Length == 0)
            {
                _log.Debug("Nije definirana nijedna SQL skripta za izvršavanje nakon instalacije");
                return true;
            }

            _log.Debug("Izvršavam SQL skripte nakon instalacije");

            // Only DataSource is read from this builder below. The default instance maps to
            // "(LOCAL)" and a named instance such as "SHOP" maps to "(LOCAL)\SHOP".
            var conn = new SqlConnectionStringBuilder
            {
                ApplicationName = Assembly.GetExecutingAssembly().FullName,
                ConnectTimeout = 15,
                DataSource = instance == "MSSQLSERVER" ? "(LOCAL)" : "(LOCAL)\\" + instance,
                IntegratedSecurity = true,
            };


            _log.DebugFormat("Spajam se na {0}", conn.DataSource);

            // The connection string is built by hand and uses Windows authentication against
            // master, so the process account must have rights on the instance.
            var connectionString = "Server=" + conn.DataSource + ";Database=master;Trusted_Connection=True;";
            using (var sqlConnection = new SqlConnection(connectionString))
            {
                sqlConnection.Open();

                _log.DebugFormat("Spojen na SQL server {0}", conn.DataSource);

                try
                {
                    // Each non-blank line, trimmed, is a script name resolved by
                    // FileLocations.SqlScriptLocation. Lines run in file order.
                    foreach (var script in indexScriptList)
                    {
                        if (!String.IsNullOrEmpty(script.Trim()))
                        {
                            var scriptFilename = FileLocations.SqlScriptLocation(script.Trim(), options);

                            if (File.Exists(scriptFilename))
                            {
                                _log.DebugFormat("Čitam SQL skriptu {0}.", scriptFilename);
                                var scriptText = File.ReadAllText(scriptFilename);

                                // A zero-length script is logged and skipped. A script with only
                                // whitespace still goes through the splitter.
                                if (scriptText.Length > 0)
                                {
                                    _log.DebugFormat("Izvršavam SQL skriptu {0}.", scriptFilename);

                                    foreach (string commandText in SplitSqlStatements(scriptText))
                                    {
                                        // SplitSqlStatements splits the script at lines that hold
                                        // only GO, ignoring case, optionally followed by a number
                                        // and a "--" comment. A trailing count such as "GO 3" is
                                        // matched and dropped, so the batch runs once. Each batch
                                        // is executed as its own command with no transaction, so
                                        // batches already run stay applied if a later one throws.
                                        var command = sqlConnection.CreateCommand();
                                        command.Connection = sqlConnection;
                                        command.CommandText = commandText;
                                        command.CommandType = CommandType.Text;
                                        command.ExecuteNonQuery();
                                    }

                                    _log.DebugFormat("SQL skriptu {0} izvršena.", scriptFilename);
                                }
                                else
                                {
                                    _log.DebugFormat("SQL skripta {0} je prazna.", scriptFilename);
                                }
                            }
                            else
                            {
                                // A missing script ends the run with false. Scripts earlier in the
                                // index have already been executed by then.
                                _log.ErrorFormat("SQL skripta {0} ne postoji.", scriptFilename);
                                return false;
                            }
                        }
                    }

                    return true;
                }
                finally
                {
                    // Closes before the using block disposes the connection; it also runs on the
                    // early return for a missing script and when a statement throws.
                    if (sqlConnection.State == System.Data.ConnectionState.Open)
                    {
                        sqlConnection.Close();
                    }
                }
            }
        }

        //29.9.2021. preuzimanje SQL skripti
        private bool DownloadSqlScripts(string pathToSqlScriptsIndexFile, SqlServerOptions options)
        {
            // Walks the same index file as Execute and fetches each listed script that
            // FileLocations reports as needing download. It stops at the first failed download
            // with false. Scripts already present are not fetched again, and an empty index counts
            // as success.
            if (!File.Exists(pathToSqlScriptsIndexFile))
            {
                _log.ErrorFormat("Datoteka sa popisom SQL skripti {0} nije pronađena na disku.", pathToSqlScriptsIndexFile);
                return false;
            }

            var indexScriptList = File.ReadAllLines(pathToSqlScriptsIndexFile);

            if (indexScriptList.Length == 0)
            {
                _log.Debug("Nije definirana nijedna SQL skripta za izvršavanje nakon instalacije");
                return true;
            }

            foreach (var script in indexScriptList)
            {
                if (!String.IsNullOrEmpty(script.Trim()))
                {
                    var scriptFilename = FileLocations.SqlScriptLocation(script.Trim(), options);

                    if (FileLocations.SqlScriptNeedsDownload(scriptFilename))
                    {
                        _log.InfoFormat("Preuzimam SQL skriptu {0}", script.Trim());
                        var client = FileLocations.DownloadSqlScript(scriptFilename, null);
                        // Scripts fetched before this failure stay on disk, and the next run skips
                        // them because they no longer need download.
                        if (!_progressHelper.DownloadWithProgress(client))
                        {
                            _log.ErrorFormat("Preuzimanje SQL skripte {0} neuspješno!", script.Trim());
                            return false;
                        }
                    }
                }
            }

            return true;
        }

        // dodaje port i prefixirani izvršni fajl u exceptione vatrozida
        /// <summary>
        /// Adds the firewall exception.
        /// </summary>
        /// <param name="instance"></param>
        /// <returns></returns>
        /// <remarks>
        /// <para>The part TCP 49000 - 49151 of the range is explained, namely: 
        ///   Microsoft SQL Server allocates TCP ports in the range 49,000 through 49,151 automatically.Your computer might have listeners in this port range as well.<see cref="http://support.microsoft.com/kb/2082179/en-us"/>.</para>
        /// </remarks>
        public void AddFirewallException(string instance)
        {
            // Adds an application rule for the instance executable, then two port rules. Failures
            // are logged and never thrown, so the install carries on whatever the firewall
            // outcome.
            _log.InfoFormat("Podešavam vatrozid za SQL server instancu {0}", instance);

            // A separate helper is created from the instance name, so this public method also
            // works outside Install for any instance.
            var sqlServer = new global::MachineSetup.SqlServer(instance);
            // dodaj ime instance da se exception ne povlači pri deinstalaciji instance

            var installLocation = sqlServer.InstallLocation();

            // The path from InstallLocation must exist as a file; otherwise the executable rule is
            // skipped and the port rules are still attempted.
            if (!String.IsNullOrEmpty(installLocation) && File.Exists(installLocation))
            {
                // The rule name carries the instance, giving each instance its own rule, and
                // passing null adds no port to this rule.
                if (!FirewallHelper.AddFirewallException(FirewallExceptionPrefix + instance, sqlServer.InstallLocation(),
                    null))
                {
                    _log.Error("SQL Server izvršna datoteka nije dodana u vatrozid.");
                }
                else
                {
                    _log.DebugFormat("Datoteka {0} dodana u vatrozid", installLocation);
                }
            }
            else
            {
                _log.Error("Lokacija SQL izvršne datoteke nije pronađena.");
                _log.Error("SQL izvršna datoteka nije dodana u vatrozid pravila.");
                

            }

            //najvažnije da ide postavka za port datoteke
            if (!FirewallHelper.AddFirewallException(PortPrefix + 139, 139, "NamedPipes"))
                _log.Error("Port 139 nije dodan u vatrozid.");
            else _log.Debug("Port 139 dodan u vatrozid");

            // The port rules have fixed names without the instance, so every instance shares the
            // same two rules.
            if (!FirewallHelper.AddFirewallException(PortPrefix + 445, 445, "NamedPipes"))
                _log.Error("Port 445 nije dodan u vatrozid.");
            else _log.Debug("Port 445 dodan u vatrozid");
        }

        // konfiguracija MSDT (Distributed Transaction Coordinator)
        /// <summary>
        /// Configures MSDTC 
        /// </summary>
        /// <returns></returns>
        public void ConfigureMsdtc()
        {
            // Enables the DTC firewall rules, then asks the helper to allow anonymous MSDTC. Only
            // when that succeeds is the MSDTC service stopped and started again. Failures are
            // logged as warnings and the method returns normally.
            _log.Info("Konfiguriram MSDTC sigurnosne postavke");

            OsUtils.EnableDTCFirewallRulles();

            if (global::MachineSetup.SqlServer.AllowAnonymousMsdtc())
            {
                _log.Debug("Konfiguracija MSDTC-a uspješna.");

                _log.Info("Zaustavljam Distributed Transaction Coordinator servis");
                // A failed stop is not logged, and the start is attempted in either case.
                if (ServiceHelper.StopService("MSDTC", 0))
                {
                    _log.Debug("Distributed Transaction Coordinator servis zaustavljen");
                }
                else
                {
                    
                }
                _log.Info("Pokrećem Distributed Transaction Coordinator servis");
                if (ServiceHelper.StartService("MSDTC", 0))
                {
                    _log.Debug("Distributed Transaction Coordinator servis pokrenut");
                }
                else
                {
                    _log.Warn("Neuspješno pokretanje Distributed Transaction Coordinator servisa");
                }
            }
            else
            {
                _log.Warn("Konfiguracija MSDTC-a nije uspjela.");
            }
        }


        //4.1.2024.
        private IEnumerable<string> SplitSqlStatements(string sqlScript)
        {
            // Split by "GO" statements
            var statements =
                Regex.Split(
                    sqlScript,
                    @"^\s*GO\s*\d*\s*($|\-\-.*$)",
                    RegexOptions.Multiline |
                    RegexOptions.IgnorePatternWhitespace |
                    RegexOptions.IgnoreCase);

            // Remove empties, trim, and return
            return statements
                .Where(x => !string.IsNullOrEmpty(x))
                .Select(x => x.Trim(' ', '\r', '\n'));
        }

        //4.1.2024.
        private string GetConnectionString(SqlServerOptions options, string database)
        {
            // The comparison ignores case, so "mssqlserver" also maps to "(LOCAL)", while any
            // other name maps to "(LOCAL)\" plus the name. InstanceName must be non-null here;
            // Install sets a default before any call.
            var server = string.Equals(options.InstanceName.ToLower(), "MSSQLSERVER".ToLower(), StringComparison.InvariantCultureIgnoreCase) 
                ? "(LOCAL)" : "(LOCAL)\\" + options.InstanceName;

            // The final string comes from CalrizaDeployer.GetConnectionString and is logged at
            // debug level.
            var connectionString = CalrizaDeployer.GetConnectionString(server, database);
            _log.DebugFormat("Generiran connection string {0}", connectionString);

            return connectionString;
        }

        //4.1.2024.
        private List<DbInfo> GetDbInfos(SqlServerOptions options)
        {
            //connection string za "master" bazu
            var connectionString = GetConnectionString(options, "master");

            // Runs the sqlDbInfo resource query against master and maps each row by column
            // position. It returns an empty list when there are no rows and null when connecting
            // or reading fails, and Install tells these two cases apart.
            var dbInfos = new List<DbInfo>();
            using (var sqlConnection = new SqlConnection(connectionString))
            {
                try
                {
                    sqlConnection.Open();
                    var command =
                        new SqlCommand(Properties.Resources.sqlDbInfo, sqlConnection)
                        {
                            CommandType = CommandType.Text,
                        };

                    try
                    {
                        using (SqlDataReader myReader = command.ExecuteReader())
                        {
                            if (myReader.HasRows)
                            {
                                while (myReader.Read())
                                {
                                    // Columns are read by ordinal with fixed types: int, three
                                    // strings, a byte compatibility level and two decimals. A NULL
                                    // or a different type in any column throws, and the inner
                                    // catch turns that into a null result.
                                    dbInfos.Add(new DbInfo()
                                    {
                                        DatabaseId = myReader.GetInt32(0),
                                        Name = myReader.GetString(1),
                                        CompatibilityLevel = myReader.GetByte(2),
                                        Mdf = myReader.GetString(3),
                                        DataFile = myReader.GetString(4),
                                        LogFile = myReader.GetString(5),
                                        DbSize = myReader.GetDecimal(6),
                                        LogSize = myReader.GetDecimal(7)
                                    });
                                }
                            }
                        }

                        _log.Debug(string.Format("Dohvaćene informacije za {0} korisničkih baza", dbInfos.Count));

                        return dbInfos;
                    }
                    catch (Exception e)
                    {
                        _log.ErrorFormat("Neuspješno dohvaćanje informacija o korisničkim bazama. {0}{1}",
                            Environment.NewLine, e.Message);
                        return null;
                    }
                }
                catch (Exception e)
                {
                    // This outer catch handles a failed Open or command set-up and also logs the
                    // full exception text, unlike the inner one.
                    _log.ErrorFormat("Neuspješno dohvaćanje informacija o korisničkim bazama. {0}{1}",
                        Environment.NewLine, e.Message);
                    _log.ErrorFormat(e.ToString());
                    return null;
                }
            }
        }

        //4.1.2024.
        private void WriteDbInfo(SqlServerOptions options, List<DbInfo> dbInfos, string dbDir)
        {
            //snimi podatke u property
            string json = JsonConvert.SerializeObject(dbInfos, Formatting.Indented);

            // The name combines the instance and, when known, SifraServera: instance "SHOP" with
            // SifraServera 12 gives "dbInfo SHOP 12.txt". An existing file with that name is
            // overwritten, and write errors are not caught here.
            var fileName = "dbInfo " + options.InstanceName;
            if (options.SifraServera.HasValue)
                fileName += string.Format(" {0}", options.SifraServera);
            fileName += ".txt";

            File.WriteAllText(Path.Combine(dbDir, fileName), json);
        }

        //4.1.2024.
        private bool BackupDatabases(SqlServerOptions options, List<DbInfo> dbInfos, string dbDir)
        {
            // Backs up each recorded database into "<dbDir>\<instance> Migration Backup" over one
            // master connection. It stops at the first failure with false, keeping the backups
            // already written. An empty list succeeds without creating the folder.
            if (dbInfos.Count == 0) return true;

            var dbBackupDirectory = Path.Combine(dbDir, options.InstanceName + " Migration Backup");
            OsUtils.CreatePublicDirectory(dbBackupDirectory);

            //connection string za "master" bazu
            var connectionString = GetConnectionString(options, "master");

            using (var sqlConnection = new SqlConnection(connectionString))
            {
                try
                {
                    sqlConnection.Open();
                    _log.Info(string.Format("Radim zaštitu korisničkih baza ({0})", dbInfos.Count));
                    try
                    {
                        foreach (var dbInfo in dbInfos)
                        {
                            using (SqlCommand command = sqlConnection.CreateCommand())
                            {
                                command.CommandTimeout = 9999999; // broj sekundi timeouta - u ovom slucaju beskonačno :)
                                //start kriterija
                                var timer = new System.Diagnostics.Stopwatch();
                                timer.Start();
                                _log.DebugFormat("Počinjem zaštitu baze {0}", dbInfo.Name);
                                // The database name is bracket-quoted with ] doubled and the file
                                // path is quoted with ' doubled: database "a]b" becomes [a]]b].
                                // Each file is named "<name>_yyyyMMddHHmmss.bak" from the clock at
                                // that moment. WITH INIT overwrites a file of the same name.
                                command.CommandText = string.Format("BACKUP DATABASE [{0}] TO DISK='{1}' WITH INIT",
                                    dbInfo.Name.Replace("]", "]]"),
                                    Path.Combine(dbBackupDirectory, dbInfo.Name + "_" + DateTime.Now.ToString("yyyyMMddHHmmss") + ".bak").Replace("'", "''"));
                                command.ExecuteNonQuery();
                                timer.Stop();
                                _log.DebugFormat("Zaštite baze {0} završila za {1} ms", dbInfo.Name, timer.ElapsedMilliseconds);
                            }
                        }

                        _log.Debug(string.Format("Uspješno zaštićene korisničke baze ({0})", dbInfos.Count));

                        return true;
                    }
                    catch (Exception e)
                    {
                        _log.ErrorFormat("Neuspješna zaštita  korisničkih baza. {0}{1}",
                            Environment.NewLine, e.Message);
                        return false;
                    }
                }
                catch (Exception e)
                {
                    // Reached when the connection cannot be opened; no backup has been attempted
                    // and the full exception is logged.
                    _log.ErrorFormat("Neuspješna zaštita  korisničkih baza. {0}{1}",
                        Environment.NewLine, e.Message);
                    _log.ErrorFormat(e.ToString());
                    return false;
                }
            }
        }

        //4.1.2024.
        public bool UninstallSql2008R2(SqlServerOptions options)
        {
            // Finds a 2008 R2 setup.exe and runs it with the uninstall configuration for this
            // instance. Success is judged only by whether the instance is still installed
            // afterwards. A missing instance counts as already removed.
            var sqlServer = new global::MachineSetup.SqlServer(options.InstanceName);

            if (!sqlServer.IsInstalled())
            {
                _log.DebugFormat("Sql server " + options.InstanceName + " nije instaliran, preskačem deinstalaciju.");
                return true;
            }

            // The search order is the 32-bit Program Files folder first, then the native one, and
            // only then the downloaded package.
            var setupLocation = Path.Combine(ProgramFilesX86, Sql2008R2SetupPath);

            if (!File.Exists(setupLocation))
            {
                // On a 32-bit OS both fields hold the same path, so this second check finds
                // nothing new.
                setupLocation = Path.Combine(ProgramFiles ?? ProgramFilesX86, Sql2008R2SetupPath);
            }

            if (!File.Exists(setupLocation))
            {
                //preuzmi instalacijske datoteke za sql server
                var options2008 = options.MemberwiseClone();
                // The object from options.MemberwiseClone() gets the 2008 R2 version so that
                // FileLocations resolves the older setup package. The uninstall configuration
                // below is still resolved from the caller's options.
                options2008.Version = SqlServerVersion.Sql2008R2;

                // vidi jesu li potrebni instalacijski datoteke za sql server
                if (FileLocations.ExeNeedsDownload(FileLocations.SqlServerSetupLocation(options2008)))
                {
                    _log.Info("Preuzimam SqlServer instalaciju.");
                    var client = FileLocations.DownloadExe(FileLocations.SqlServerSetupLocation(options2008), null);
                    // On a failed download setupLocation keeps the missing Program Files path, so
                    // the existence check below returns false.
                    if (_progressHelper.DownloadWithProgress(client))
                    {
                        setupLocation = FileLocations.SqlServerSetupLocation(options2008);
                    }
                }
                else
                    setupLocation = FileLocations.SqlServerSetupLocation(options2008);

            }

            if (!File.Exists(setupLocation))
            {
                _log.ErrorFormat("Sql server 2008R2 setup nije pronađen. Deinstalacija nije moguća.");
                return false;
            }

            _log.DebugFormat("SqlServer 2008R2 setup se nalazi na lokaciji {0}", setupLocation);

            if (FileLocations.ConfigurationNeedsDownload(
                FileLocations.SqlServerUninstallConfigurationFileLocation(options)))
            {
                _log.Info("Preuzimam konfiguraciju za SqlServer instalaciju");
                var client = FileLocations.DownloadConfiguration(
                    FileLocations.SqlServerUninstallConfigurationFileLocation(options), null);
                var result = _progressHelper.DownloadWithProgress(client);
                // A failed configuration download ends the uninstall before setup runs, and
                // Install then stops the migration.
                if (!result) return false;
            }

            _log.DebugFormat("SqlServer 2008R2 uninstall konfiguracija za instalaciju se nalazi na lokaciji {0}",
               FileLocations.SqlServerUninstallConfigurationFileLocation(options));

            _log.Info("Deinstaliram SqlServer 2008 R2");

            // The same template as the install is used, with {0} set to the uninstall
            // configuration path. Only INSTANCENAME is appended here, not INSTANCEID.
            var parameters = string.Format(options.SetupCommandLineParameters,
                FileLocations.SqlServerUninstallConfigurationFileLocation(options));

            if (!string.IsNullOrEmpty(options.InstanceName))
            {
                if (parameters.ToUpper().IndexOf("/INSTANCENAME",
                    StringComparison.InvariantCultureIgnoreCase) == -1)
                {
                    parameters += " /INSTANCENAME=\"" + options.InstanceName + "\"";
                }
            }

            var tf = new TaskFactory();

            // The helper's Install method runs the uninstall too; the configuration file passed in
            // the parameters decides the action. Its boolean result is not read.
            var task = tf.StartNew(() => sqlServer.Install(setupLocation, parameters));

            _progressHelper.ShowIndeterminateProgress(() => task.IsCompleted);

            if (task.Exception != null)
            {
                _log.Error(task.Exception.Flatten().GetBaseException().Message);
                _log.Debug(task.Exception.Flatten().GetBaseException());
            }

            // Success is read from the instance state rather than from the task, so a setup that
            // reports failure but removes the instance still counts as success.
            if (sqlServer.IsInstalled())
            {
                _log.Error("Deinstalacija SQL servera neuspješna. "+ options.InstanceName + " je još uvijek instaliran");
                return false;
            }
            else
            {
                _log.Info(FirewallExceptionPrefix + options.InstanceName + " uspješno deinstaliran.");
                return true;
            }
        }

        //4.1.2024.
        private bool AttachDatabases(SqlServerOptions options, List<DbInfo> dbInfos)
        {
            // Attaches each recorded database from its DataFile and LogFile paths over one master
            // connection. It stops at the first failure with false, and databases attached earlier
            // stay attached. An empty list succeeds without connecting.
            if (dbInfos.Count == 0) return true;

            var result = true;

            //connection string za master bazu
            var connectionString = GetConnectionString(options, "master");

            using (var sqlConnection = new SqlConnection(connectionString))
            {
                try
                {
                    sqlConnection.Open();
                    _log.Info(string.Format("Dodajem korisničke baze na server ({0})", dbInfos.Count));
                    try
                    {
                        foreach (var dbInfo in dbInfos)
                        {
                            using (SqlCommand command = sqlConnection.CreateCommand())
                            {
                                command.CommandTimeout = 9999999; // broj sekundi timeouta - u ovom slučaju beskonačno :)
                                //start kriterija
                                var timer = new System.Diagnostics.Stopwatch();
                                timer.Start();
                                _log.DebugFormat("Dodajem bazu {0}", dbInfo.Name);
                                // Uses the same quoting as the backups: brackets around the name
                                // with ] doubled, and file paths in single quotes with ' doubled.
                                // Only the recorded DataFile and LogFile are named in the attach
                                // statement.
                                command.CommandText = "CREATE DATABASE [" + dbInfo.Name.Replace("]", "]]") + "] ON (FILENAME = '" + dbInfo.DataFile.Replace("'", "''") +"')," +
                                                      " (FILENAME = '" + dbInfo.LogFile.Replace("'", "''") +"') FOR ATTACH;";
                                command.ExecuteNonQuery();
                                timer.Stop();
                                _log.DebugFormat("Baza {0} uspješno dodana na server {1}", dbInfo.Name, options.InstanceName);
                            }
                        }

                        _log.Debug(string.Format("Uspješno dodano {0} korisničkih baza", dbInfos.Count));

                        // Early exit on success; both catch blocks set result false and fall
                        // through to the final return.
                        return result;
                    }
                    catch (Exception e)
                    {
                        _log.ErrorFormat("Neuspješno dodavanje korisničkih baza. {0}{1}", Environment.NewLine, e.Message);
                        result = false;
                    }
                }
                catch (Exception e)
                {
                    // Reached when the connection cannot be opened; the full exception text is
                    // logged as well.
                    _log.ErrorFormat("Neuspješno dodavanje korisničkih baza. {0}{1}", Environment.NewLine, e.Message);
                    _log.ErrorFormat(e.ToString());
                    result = false;
                }

                return result;
            }
        }
    }
}

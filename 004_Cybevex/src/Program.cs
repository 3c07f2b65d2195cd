/*
 * Prepares a Windows machine and deploys application files from a StartConfiguration. With no
 * arguments, the configuration is loaded from a JSON file in the current directory or built
 * through console questions, then applied. With arguments, control passes to the ManyConsole
 * commands in this assembly. The interactive path fills the configuration in stages: fixed
 * defaults, backup folders, SQL Server, OpenVpn and N2N, then viewer applications, reading earlier
 * answers from CalrizaIniFile as defaults. RunStartConfiguration applies it in a fixed order: it
 * writes values back to the ini file, changes OS settings, runs the installers, deploys files and
 * finally starts the support process whose MachineGuidId the remote-support installers need.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using ManyConsole;
using Calriza.MachineSetup;
using System.Reflection;
using System.Data.Odbc;
using Newtonsoft.Json;
using System.IO;
using System.Diagnostics;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using MachineSetup.Utils;
using System.Runtime.CompilerServices;

namespace Cybevex
{
    public class Program
    {
        /// <summary>
        /// Yes is 'D', not 'Y'. Both keys are passed as arguments to each Utils.AskYesNo call in
        /// this class.
        /// </summary>
        const char Yes = 'D';
        const char No = 'N';
        /// <summary>
        /// Both fields are static and shared by every method. Log collects all output, and its
        /// GetSummary is printed at the end of a run. Utils, built on the same logger, asks all
        /// console questions and is handed to each installer object.
        /// </summary>
        static readonly TripleLogger Log = Globals.Log;
        static readonly Utils Utils = new Utils(Log);

        const string StartupFileName = "Cybevex.startup.json";
        /// <summary>
        /// Resolved once from the working directory when the type is initialised. A startup file is
        /// therefore only found when the program is started from the folder that holds it.
        /// </summary>
        static readonly string StartupConfigPath = Path.Combine(Environment.CurrentDirectory, StartupFileName);

        /// <summary>
        /// Returns the process exit code. In the no-argument mode this is the result of
        /// RunStartConfiguration (0 or 1), or 1 if interactive configuration is abandoned. With
        /// arguments it is the dispatcher's code.
        /// </summary>
        public static int Main(string[] args)
        {
            // Registered first, so an exception escaping later code, including the interactive
            // prompts, is at least logged and printed before the runtime ends the process.
            AppDomain.CurrentDomain.UnhandledException += UnhandledExceptionTrapper;
            // The window title shows the assembly version. RunStartConfiguration replaces it with
            // the MachineGuidId when that can be read.
            Console.Title = string.Format("--- Cybevex v. {0} ---", Assembly.GetExecutingAssembly().GetName().Version);

            // No arguments selects the guided mode. Any argument at all sends the whole array to
            // ManyConsole instead.
            if (args.Length == 0)
            {
                Console.WriteLine(OsUtils.GetOsVersionAndCaption());
                Console.WriteLine("");


                StartConfiguration startupConfig = null;

                // An existing startup file takes priority over the questions. Its settings are
                // applied as they stand, without the defaults and checks that ConfigureInteractive
                // adds.
                if (File.Exists(StartupConfigPath))
                {
                    Log.Info("Koristim datoteku s postavkama");
                    string json = File.ReadAllText(StartupConfigPath);
                    // Properties missing from the JSON keep the values a new StartConfiguration
                    // gives them. Nothing here checks the result before it is run.
                    startupConfig = JsonConvert.DeserializeObject<StartConfiguration>(json);
                }
                else
                {
                    bool answer = false;
                    // Repeats until the user answers yes to the final question. Each pass starts
                    // from a new StartConfiguration, so answers from a rejected pass are dropped
                    // rather than merged.
                    while (!answer)
                    {
                        startupConfig = new StartConfiguration();
                        // A non-zero result means an SQL precondition failed (see
                        // CheckSqlInstalRequirments). Main then returns 1 at once, without the
                        // closing key prompt.
                        if (ConfigureInteractive(startupConfig) != 0) return 1;

                        Console.WriteLine();
                        answer = Utils.AskYesNo("Prihvati parametre i pokreni instalaciju?", Yes, No, answerIfAccept: true);
                        Console.WriteLine();
                    }

                    // The accepted answers are saved as indented JSON under the same file name,
                    // but in the temp directory rather than at StartupConfigPath. A later run from
                    // the same folder therefore still asks the questions unless the file is copied
                    // there.
                    string json = JsonConvert.SerializeObject(startupConfig, Formatting.Indented);
                    File.WriteAllText(Path.Combine(Path.GetTempPath(), StartupFileName), json);
                }

                // Runs the same way for both sources. The key wait below keeps the console window
                // open so the printed summary can be read.
                int result = RunStartConfiguration(startupConfig);

                Console.WriteLine("Pritisni bilo koju tipku za izlazak");
                Console.ReadKey();

                return result;
            }
            else
            {
                try
                {
                    // GetCommands collects every ConsoleCommand type in this assembly. The
                    // dispatcher selects one from the arguments and lets it parse the rest.
                    var commands = GetCommands();
                    return ConsoleCommandDispatcher.DispatchCommand(commands, args, Console.Out, false);
                }
                catch (Exception ex)
                {
                    // A failure while dispatching is logged and ends the process with code 1.
                    // Environment.Exit does not return, so the return after it is never reached.
                    Globals.Log.Error(ex.Message, ex);
                    System.Environment.Exit(1);
                    return 1;
                }
            }
        }

        /// <summary>
        /// Handler for AppDomain.UnhandledException. It logs a fixed message and the exception
        /// object, and prints the object to the console too. It does not stop the runtime from
        /// terminating the process afterwards.
        /// </summary>
        static void UnhandledExceptionTrapper(object sender, UnhandledExceptionEventArgs e)
        {
            Globals.Log.Error("Došlo je do greške u aplikaciji.");
            if (e.ExceptionObject != null)
            {
                Globals.Log.Error(e.ExceptionObject);
                Console.WriteLine(e.ExceptionObject.ToString());
            }
        }

        /// <summary>
        /// Inteaktivna konfiguracija.
        /// </summary>
        /// <returns>0: OK; 1: NOK.</returns>
        static int ConfigureInteractive(StartConfiguration startupConfig)
        {
            // Fixed defaults applied on every interactive run: all these OS changes are switched
            // on, the support starter executable is listed for deployment, and Start.exe has its
            // dependencies resolved, while the exe list and the file dependency list start empty.
            // The support starter listed here is the file RunStartConfiguration later looks for
            // before starting SysSupport.
            startupConfig.EnableFilePrinterSharing = true;
            startupConfig.DisablePasswordProtectedSharing = true;
            startupConfig.DisableP2PUpdates = true;
            startupConfig.DisableUac = true;
            startupConfig.EnableNetworkDiscovery = true;
            startupConfig.SetMaxiumumPerformancePowerPlan = true;
            startupConfig.SetPublicDeployTargetDirectory = true;
            startupConfig.DownloadFromNetworkShare = true;
            startupConfig.PerformCleanup = true;
            startupConfig.InstallExe = new List<string>();
            startupConfig.InstallFiles = new List<string>() { "Calriza.Sys.SupportStarter.exe" };
            startupConfig.ResolveExeDependencies = new List<string>() { "Start.exe" };
            startupConfig.ResolveFileDependencies = new List<string>();
            startupConfig.CheckDecimalSeparator = true;
            startupConfig.EnableRpcOverNamedPipes = true;
            startupConfig.EnableClickOnceTrust = true;
            startupConfig.SetTrustZone = true;
            startupConfig.EnableGuestAccess = true;
            startupConfig.AllowInsecureGuestAuth = true;

            // SifraStroja is asked for only when the ini file holds none (null or 0), with an
            // accepted range of 1 to 9999. Otherwise the property stays unset and UpdateIni writes
            // nothing for it.
            if (CalrizaIniFile.SifraStroja == null || CalrizaIniFile.SifraStroja == 0)
                startupConfig.SifraStroja = Utils.AskNumber("Šifra stroja", 1, 9999);

            // Fixed drives by DriveInfo.Name, which has the form C:\. The list is used to check
            // whether the saved backup folder still sits on a local fixed disk.
            var driveLetters = DriveInfo.GetDrives().Where(x => x.DriveType == DriveType.Fixed).Select(x => x.Name).ToList();
            string folderZaZastitu = CalrizaIniFile.FolderZaZastitu;
            string folderZaZastituDefault = Path.Combine(FileLocations.GetBackupDisk(), CalrizaOptions.BackupDirectory);

            //INTEG-813, INTEG-808, INTEG-794
            if (!string.IsNullOrEmpty(folderZaZastitu))
            {
                // Example: a saved folder D:\Backup gives the root d:\, which matches the drive
                // name D:\ under the case-insensitive comparison. BackupDirectory then stays null
                // and the saved value is kept. A folder on a drive that is missing or not fixed,
                // or a relative path whose root is empty, falls back to the default folder on the
                // backup disk.
                string zastitaDriveLetter = Path.GetPathRoot(folderZaZastitu).ToLower();
                if (!driveLetters.Contains(zastitaDriveLetter, StringComparer.OrdinalIgnoreCase))
                {
                    startupConfig.BackupDirectory = folderZaZastituDefault;
                }
            }
            else
            {
                // With no saved folder at all, the default path is used, and UpdateIni later
                // writes it to the ini file.
                startupConfig.BackupDirectory = folderZaZastituDefault;
            }

            //INTEG-869
            string ukljucenDiskDriveLetter = FileLocations.GetLastRemovableDisk();
            // ZipBackupDirectory is proposed only when a removable disk is found and the ini has
            // no ZIP folder yet. A saved ZIP folder is never replaced from here.
            if (!string.IsNullOrEmpty(ukljucenDiskDriveLetter))
            {
                string folderUkljucenDisk = Path.Combine(ukljucenDiskDriveLetter, CalrizaOptions.BackupDirectory);
                string zipFolderZaZastitu = CalrizaIniFile.FolderZaZipZastitu;
                if (string.IsNullOrEmpty(zipFolderZaZastitu))
                    startupConfig.ZipBackupDirectory = folderUkljucenDisk;
            }

            // Both option objects are created unconditionally, so every interactive run installs
            // these two components.
            startupConfig.FinaOptions = new FinaOptions();
            startupConfig.CalrizaCertOptions = new CalrizaCertOptions();


            // The SQL step runs before the OpenVpn and N2N questions. If its requirement checks
            // fail, the remaining questions are skipped and the non-zero code reaches Main.
            int ret = ConfigureInteractiveSqlServer(startupConfig);
            if (ret != 0) return ret;

            // The deploy folder is shared on the network whenever SQL Server is already present or
            // is about to be installed or migrated.
            if (MachineSetup.SqlServer.GetLocalSqlInstances().Any() || startupConfig.SqlServerOptions != null)
            {
                startupConfig.ShareDeployTargetDirectory = true;
            }

            // Only a SQL Server 2008 R2 target adds .NET 3.5 here. RunStartConfiguration installs
            // Dotnet35 before SQL Server and skips any SQL Server version other than Sql2022 when
            // .NET 3.5 is missing.
            if (startupConfig?.SqlServerOptions?.Version == SqlServerVersion.Sql2008R2)
            {
                startupConfig.DotNet35Options = new DotNet35Options();
            }

            // Management Studio comes with any SQL install or migration chosen above.
            if (startupConfig?.SqlServerOptions != null)
            {
                startupConfig.ManagementStudioOptions = new ManagementStudioOptions();
            }

            // These two ask their own questions and may leave their options null. The components
            // set after them are always installed.
            ConfigureInteractiveOpenVpn(startupConfig);
            ConfigureInteractiveN2N(startupConfig);
            startupConfig.UltraVncOptions = new UltraVncOptions();
            startupConfig.SevenZipOptions = new SevenZipOptions();
            startupConfig.ChromeOptions = new ChromeOptions();
            startupConfig.DotNet472Options = new DotNet472Options();
            startupConfig.RemotelyOptions = new RemotelyOptions();
            startupConfig.RustDeskOptions = new RustDeskOptions();

            // A PDF reader is installed only when .pdf has no handler or its handler lives under
            // Environment.SystemDirectory, for example a path starting with C:\Windows\system32
            // when that is the system directory. Both sides are lower-cased, so the prefix check
            // ignores case.
            string pdfFileAssociation = OsUtils.GetFileAssociation(".pdf");
            if (pdfFileAssociation == null ||
                pdfFileAssociation.ToLower().StartsWith(Environment.SystemDirectory.ToLower()))
            {
                startupConfig.AcrobatReaderOptions = new AcrobatReaderOptions();

            }

            // Each flag stays true while a non-system application is known for its format. It is
            // cleared below when the association is missing or points into the system directory,
            // or, for .docx only, when the handler is WordPad.
            var doInstallDocViewer = true;
            var doInstallXlsViewer = true;

            string docfileAssociation = OsUtils.GetFileAssociation(".docx");
            if (docfileAssociation == null || docfileAssociation.ToLower().StartsWith(Environment.SystemDirectory.ToLower()) ||
                Path.GetFileNameWithoutExtension(docfileAssociation).ToLower() == "wordpad")
            {
                doInstallDocViewer = false;
                Log.Debug("Aplikacija za rad sa .docx datotekama nije instalirana.");
            }
            else
            {
                Log.Info("Pdf čitač pronađen. Adobe Reader neće biti instaliran.");
            }

            string xlsfileAssociation = OsUtils.GetFileAssociation(".xlsx");
            if (xlsfileAssociation == null ||
                    xlsfileAssociation.ToLower().StartsWith(Environment.SystemDirectory.ToLower()))
            {
                doInstallXlsViewer = false;
                Log.Debug("Aplikacija za rad sa .xlsx datotekama nije instalirana.");
            }

            // LibreOffice is chosen only when neither .docx nor .xlsx has a usable handler. A
            // usable handler for either format is enough to skip it.
            if (!doInstallDocViewer && !doInstallXlsViewer)
            {
                startupConfig.LibreOfficeOptions = new LibreOfficeOptions();
            }
            else
            {
                Log.Info("Office alati pronađeni. LibreOffice neće biti instaliran.");
            }

            // A result of 0 lets Main show the accept-or-retry question. Failures from the SQL
            // step have already returned a non-zero code above.
            return 0;
        }

        /// <summary>
        /// Konfiguriranje SQL servera.
        /// </summary>
        /// <returns>0: OK; 1: NOK.</returns>
        static int ConfigureInteractiveSqlServer(StartConfiguration startupConfig)
        {
            // Nothing is asked when SqlServerOptions is already set. Otherwise the user can
            // migrate an existing 2008 R2 instance or install one. Choosing migration returns
            // before the install question. Declining both leaves SqlServerOptions null and still
            // returns 0.
            bool doMigrate = false;

            if (startupConfig.SqlServerOptions == null)
            {
                var sqlInstances = MachineSetup.SqlServer.GetLocalSqlInstances();
                if (sqlInstances.Count > 0)
                {
                    if (sqlInstances.Count > 1)
                    {
                        Log.Info("Pronađeni su SQL serveri ");
                    }
                    else if (sqlInstances.Count == 1)
                    {
                        Log.Info("Pronađen je SQL server");
                    }

                    var instanceInfosList = GetSqlInstanceInfos(sqlInstances);
                    foreach (var info in instanceInfosList)
                    {
                        Log.Info($"{info.Instance}   {info.Edition}    ver. {info.Version}");
                    }

                    // Migration is offered only on a 64-bit OS, and only for instances whose
                    // version string starts with "10.5", the SQL Server 2008 R2 version line.
                    // GetSqlInstanceInfos stores empty strings rather than null, so StartsWith
                    // always has a string to test.
                    if (OsUtils.Is64BitOperatingSystem())
                    {
                        List<SqlInstanceInfo> instancesToUpdate = instanceInfosList.Where(x => x.Version.StartsWith("10.5")).ToList();
                        if (instancesToUpdate.Count > 0)
                        {
                            doMigrate = Utils.AskYesNo("Ažuriraj SQL server 2008 na 20022?", Yes, No, false);
                            if (doMigrate)
                            {
                                return ConfigureInteractiveSqlServerMigration(startupConfig, instancesToUpdate);
                            }
                        }
                    }
                }

                // Also reached after the user declines migration, so that answer leads on to the
                // install question with the full instance list.
                bool doInstall = Utils.AskYesNo("Instaliraj SQL server?", Yes, No, false);
                if (doInstall)
                {
                    startupConfig.SqlServerOptions = new SqlServerOptions();
                    startupConfig.SqlServerOptions.SetPublicDatabaseDirectory = true;

                    return ConfigureInteractiveSqlServerInstall(startupConfig, sqlInstances);
                }
            }

            return 0;
        }

        /// <summary>
        /// Builds migration options for one of the 2008 R2 instances found. It returns 1 if the SQL
        /// preconditions fail, and Main then returns 1 as well, so the partly filled options are
        /// never used.
        /// </summary>
        static int ConfigureInteractiveSqlServerMigration(StartConfiguration startupConfig, List<SqlInstanceInfo> sql2008Infos)
        {
            startupConfig.SqlServerOptions = new SqlServerOptions();
            startupConfig.SqlServerOptions.SetPublicDatabaseDirectory = true;
            startupConfig.SqlServerOptions.PerformMigration = true;
            // A migration always installs 2022, as the SqlServer command's -m does.
            startupConfig.SqlServerOptions.Version = SqlServerVersion.Sql2022;

            // Because Version is set to Sql2022 first, the 2008 R2 checks in
            // CheckSqlInstalRequirments are skipped here. Only the restart-pending check applies,
            // selected by PerformMigration.
            if (!CheckSqlInstalRequirments(startupConfig))
                return 1;

            // A single candidate is taken without asking.
            if (sql2008Infos.Count == 1)
            {
                startupConfig.SqlServerOptions.InstanceName = sql2008Infos.First().Instance;
            }
            else
            {
                // Menu numbers are 1-based. With three candidates, acceptedAnswers is {1, 2, 3},
                // and an answer of 2 selects sql2008Infos[1].
                int[] acceptedAnswers = Enumerable.Range(1, sql2008Infos.Count).ToArray();
                Log.Info("Instance koje je moguće ažurirati:");
                for (int i = 0; i < sql2008Infos.Count; i++)
                {
                    SqlInstanceInfo info = sql2008Infos[i];
                    Log.Info(string.Format(" {0}) {1}", i + 1, info.Instance));
                }
                int num = Utils.AskDigit("Unesite broj instance koju želite ažurirati:", acceptedAnswers);

                startupConfig.SqlServerOptions.InstanceName = sql2008Infos[num - 1].Instance;
                Log.Info("Odabrali ste instancu " + startupConfig.SqlServerOptions.InstanceName + " za ažuriranje");
                }

            return 0;
        }

        /// <summary>
        /// Asks for the instance name to install or reuse and, for a new instance, its
        /// SifraServera. Returns 1 if the SQL preconditions fail.
        /// </summary>
        static int ConfigureInteractiveSqlServerInstall(StartConfiguration startupConfig, IList<string> sqlInstances)
        {
            if (!CheckSqlInstalRequirments(startupConfig))
                return 1;

            bool instanceNameCorrect = false;
            bool postojecaInstanca = false;
            while (!instanceNameCorrect)
            {
                // MSSQLSERVER is offered as the default answer only while no instance of that name
                // exists, so an existing default instance is not proposed again.
                if (sqlInstances.Any(x => string.Equals(x, "MSSQLSERVER", StringComparison.CurrentCultureIgnoreCase)))
                    startupConfig.SqlServerOptions.InstanceName = Utils.AskQuestion("Unesite ime SQL instance");
                else
                    startupConfig.SqlServerOptions.InstanceName = Utils.AskQuestion("Unesite ime SQL instance", "MSSQLSERVER");
                
                // A name matching no installed instance, ignoring case, counts as a new install.
                // The default name is accepted at once, while any other name must be typed a
                // second time, identically. The default-name test is case-sensitive, so typing
                // mssqlserver still goes through the confirmation.
                if (sqlInstances.All(x => !string.Equals(x, startupConfig.SqlServerOptions.InstanceName, StringComparison.InvariantCultureIgnoreCase)))
                {
                    if (startupConfig.SqlServerOptions.InstanceName != "MSSQLSERVER")
                    {
                        string confirm = Utils.AskQuestion("Potvrdite ime SQL instance", startupConfig.SqlServerOptions.InstanceName);
                        instanceNameCorrect = startupConfig.SqlServerOptions.InstanceName == confirm;
                    }
                    else
                    {
                        instanceNameCorrect = true;
                    }
                }
                else
                {
                    // An already installed name can be kept as the target to configure. Answering
                    // no repeats the loop and asks for a name again.
                    Log.InfoFormat("SQL server instanca {0} je već instalirana!", startupConfig.SqlServerOptions.InstanceName);

                    instanceNameCorrect = Utils.AskYesNo("Želite li podesiti postavke za SQL server " + startupConfig.SqlServerOptions.InstanceName, 
                        Yes, No, true);
                    if (instanceNameCorrect)
                    {
                        postojecaInstanca = true;
                        // The existing instance's code is read only to show it. SifraServera stays
                        // unset for an existing instance, because the prompt below runs only for a
                        // new one.
                        int? sifra = CalrizaDeployer.GetSifraServera(startupConfig.SqlServerOptions.InstanceName);
                        if (sifra != null)
                        {
                            Log.InfoFormat("Šifra servera {0}", sifra.Value);
                        }
                    }
                }
            }

            if (!postojecaInstanca)
            {
                // A new instance needs a SifraServera from 1 to 9999.
                startupConfig.SqlServerOptions.SifraServera = Utils.AskNumber("Šifra servera", 1, 9999);
            }

            Log.InfoFormat("SQL server instanca {0} će biti instalirana", startupConfig.SqlServerOptions.InstanceName);

            return 0;
        }

        /// <summary>
        /// Uvjeti prije instalacije sql servera
        /// </summary>
        static bool CheckSqlInstalRequirments(StartConfiguration startupConfig)
        { 
            // The 2008 R2 checks come first. On an NVMe system disk with no forced sector size,
            // the setting is written and false is returned, because the install can only continue
            // after a reboot. Once the setting exists, a later run passes this check.
            if (startupConfig.SqlServerOptions.Version == SqlServerVersion.Sql2008R2)
            {
                if (DiskUtils.IsSystemDiskNvme())
                {
                    Log.DebugFormat("Sistemski disk je NVME");
                    string forcedSectorSize = DiskUtils.GetForcedSectorSize();
                    if (forcedSectorSize == null)
                    {
                        Log.Info("Sistemski disk je NVME, podešavam veličinu disk sektora");
                        DiskUtils.SetForcedSectorSize();
                        Log.Info("Veličina disk sektora podešena.");
                        Log.Error("Instalacija ne može nastaviti.");
                        Log.Error("Potrebno je ponovno pokretanje operativnog sustava.");
                        Console.ReadKey();
                        return false;
                    }
                }

                // A machine name equal to the user name, ignoring case, blocks the 2008 R2
                // install.
                if (Environment.MachineName.ToLower() == Environment.UserName.ToLower())
                {
                    Log.Error("Korisničko ime jednako je nazivu stroja.");
                    Log.Error("Instalacija SQL servera se ne može nastaviti.");
                    Log.Error("Promjenite ili korisničko ime ili naziv stroja.");
                    Log.Error("Pokušajte ponovno nakon ponovnog pokretanja operativnog sustava.");
                    Console.ReadKey();
                    return false;
                }
            }

            // For an automatic version choice or a migration, a pending OS restart is reported and
            // the user may choose to go on. Refusing returns false after a key press.
            if (startupConfig.SqlServerOptions.Version == SqlServerVersion.Auto || startupConfig.SqlServerOptions.PerformMigration)
            {
                if (OsUtils.GetRestartPending())
                {
                    Log.Info("Operativni sustav čeka ponovno pokretanje");
                    Log.Info("Instalacija SQL servera možda neće uspjeti.");
                    bool saglasan = Utils.AskYesNo("Želite li svejedno forsirati instalaciju?", Yes, No);
                    if (!saglasan)
                    {
                        Console.ReadKey();
                        return false;
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Asks the OpenVpn questions only when no options exist yet. The local openVpnOptions
        /// object only supplies default answers and is never stored. startupConfig.OpenVpnOptions
        /// is created only after a yes, so declining both roles leaves it null and
        /// RunStartConfiguration skips OpenVpn.
        /// </summary>
        static void ConfigureInteractiveOpenVpn(StartConfiguration startupConfig)
        {
            if (startupConfig.OpenVpnOptions == null)
            {
                OpenVpnOptions openVpnOptions = new OpenVpnOptions();

                bool setupServer = Utils.AskYesNo("Instaliraj i podesi OpenVpn server?", Yes, No, answerIfAccept: openVpnOptions.InstallOpenVpnServer);
                if (setupServer)
                {
                    startupConfig.OpenVpnOptions = new OpenVpnOptions();
                    startupConfig.OpenVpnOptions.InstallOpenVpnServer = true;

                    startupConfig.OpenVpnOptions.SetupOpenVpnServer = true;
                }

                bool setupClient = Utils.AskYesNo("Instaliraj i podesi OpenVpn klijent?", Yes, No, answerIfAccept: openVpnOptions.InstallOpenVpnClient);
                if (setupClient)
                {
                    // A yes to the server question may already have created the options, so the
                    // client flags go into the same object rather than replacing it.
                    if (startupConfig.OpenVpnOptions == null)
                        startupConfig.OpenVpnOptions = new OpenVpnOptions();

                    startupConfig.OpenVpnOptions.InstallOpenVpnClient = true;

                    startupConfig.OpenVpnOptions.SetupOpenVpnClient = true;

                    // ClientKey is set only when key generation is requested. A VpnUser saved in
                    // the ini file becomes the default answer.
                    if (Utils.AskYesNo("Generiraj ključ za OpenVpn klijenta?", Yes, No))
                    {
                        string savedVpnUser = CalrizaIniFile.VpnUser;
                        if (string.IsNullOrEmpty(savedVpnUser))
                            startupConfig.OpenVpnOptions.ClientKey = Utils.AskQuestion("Unesite ime ključa za OpenVpn klijenta (npr. firma-klijent1)");
                        else
                            startupConfig.OpenVpnOptions.ClientKey = Utils.AskQuestion("Unesite ime ključa za OpenVpn klijenta", savedVpnUser);
                    }

                    int? serverPortSaved = CalrizaIniFile.VpnPort;
                    // Null or 0 in the ini file falls back to 1194. The port is then asked within
                    // the range 81 to 65536.
                    if (serverPortSaved == null || serverPortSaved == 0)
                        serverPortSaved = 1194;
                    startupConfig.OpenVpnOptions.VpnPort = Utils.AskNumber("VPN port servera na koji se klijent spaja", 81, 65536, serverPortSaved.Value);

                    VpnProtokol? savedVpnProtokol = CalrizaIniFile.Protokol;
                    if (savedVpnProtokol == null)
                        savedVpnProtokol = VpnProtokol.tcp;
                    // The digit maps directly onto VpnProtokol (0 udp, 1 tcp). The default is the
                    // saved protocol, or tcp when none is saved.
                    startupConfig.OpenVpnOptions.Protokol = (VpnProtokol)Utils.AskDigit("Mrežni protokol za spajanje na VPN server. 0=udp; 1=tcp", new int[] { 0, 1 }, (int)savedVpnProtokol);

                    int? savedSifraUdaljenogStroja = CalrizaIniFile.SifraUdaljenogStroja;
                    // A missing saved value becomes a default of 0, which lies inside the accepted
                    // range of 0 to 9999.
                    int sifraUdaljenogStrojaData = savedSifraUdaljenogStroja.GetValueOrDefault();

                    startupConfig.OpenVpnOptions.SifraUdaljenogStroja = Utils.AskNumber("Šifra udaljenog stroja sa VPN serverom", 0, 9999, sifraUdaljenogStrojaData);

                    string serverCjenikSaved = CalrizaIniFile.ServerCjenik;
                    startupConfig.OpenVpnOptions.ServerCjenik = Utils.AskQuestion("Adresa servera za cjenik", serverCjenikSaved);
                }

                if (startupConfig.OpenVpnOptions != null)
                {
                    // PatchOpenVpnServ is set for either OpenVpn role when the OS version string
                    // starts with "10".
                    if (OsUtils.GetOsVersionAndCaption().Value.StartsWith("10"))
                    {
                        startupConfig.OpenVpnOptions.PatchOpenVpnServ = true;
                    }
                }
            }
        }

        /// <summary>
        /// Asks the N2N questions only when no N2NOptions exist. As with OpenVpn, the local
        /// n2nOptions only supplies defaults, and N2NOptions stays null unless the service or the
        /// client is chosen.
        /// </summary>
        static void ConfigureInteractiveN2N(StartConfiguration startupConfig)
        {
            if (startupConfig.N2NOptions == null)
            {
                N2NOptions n2nOptions = new N2NOptions();

                bool setupService = Utils.AskYesNo("Instaliraj i podesi N2N servis?", Yes, No, answerIfAccept: n2nOptions.InstallN2NService);
                if (setupService)
                {
                        startupConfig.N2NOptions = new N2NOptions();
                        startupConfig.N2NOptions.InstallN2NService = true;

                        // If a service configuration already exists, Community, key and address
                        // are not asked, and SetupN2NService keeps the value a new N2NOptions has.
                        if (!N2N.IsN2NServiceSetup(startupConfig.N2NOptions))
                        {
                            startupConfig.N2NOptions.SetupN2NService = true;

                            startupConfig.N2NOptions.Community = Utils.AskQuestion("Unesite N2N Community:");
                            startupConfig.N2NOptions.CommunityKey = Utils.AskQuestion("Unesite N2N Community key:");

                            bool isIpAddressFixed = Utils.AskYesNo("Koristi fiksnu IP adresu unutar N2N mreže?", Yes, No, true);
                            if (isIpAddressFixed)
                            {
                                startupConfig.N2NOptions.N2NServiceIpAddress = Utils.AskQuestion("Unesite IP adresu u N2N mreži:");
                            }
                            else
                            {
                                // A null address means no fixed address inside the N2N network.
                                startupConfig.N2NOptions.N2NServiceIpAddress = null;
                            }
                    }
                }

                bool setupClient = Utils.AskYesNo("Instaliraj N2N klijent?", Yes, No, answerIfAccept: n2nOptions.InstallN2NClient);
                if (setupClient)
                {
                    // A yes to the service question may already have created the options, so the
                    // client flag goes into the same object.
                    if (startupConfig.N2NOptions == null)
                        startupConfig.N2NOptions = new N2NOptions();

                    startupConfig.N2NOptions.InstallN2NClient = true;
                }
            }
        }

        /// <summary>
        /// Applies a configuration in a fixed order: ini values, OS settings, runtimes and tools,
        /// OpenVpn and N2N, SQL Server, application files, then the remote-support tools that
        /// depend on the support process. Any exception not caught by a step's own try block ends
        /// the run: the remaining steps are skipped, the error is logged and 1 is returned. A
        /// result of 0 means the sequence reached its end, even if single steps logged errors.
        /// </summary>
        public static int RunStartConfiguration(StartConfiguration startupConfig)
        {
            try
            {
                var osVersion = OsUtils.GetOsVersionAndCaption();

                Stopwatch stopwatch = new Stopwatch();
                // Set before any FileLocations call below, so every later use of FileLocations
                // sees the chosen setting.
                FileLocations.DownloadFromNetworkShare = startupConfig.DownloadFromNetworkShare;

                stopwatch.Start();

                // The deploy folder must exist before it is made public, shared or filled with
                // files later on.
                if (!Directory.Exists(FileLocations.DeployTargetDirectory()))
                    Directory.CreateDirectory(FileLocations.DeployTargetDirectory());

                // The ini file is updated before any installation, so these values are saved even
                // if a later step fails.
                UpdateIni(startupConfig);

                if (startupConfig.SifraStroja != null)
                    Log.InfoFormat("Šifra stroja: {0}", startupConfig.SifraStroja.Value);

                if (startupConfig.SetPublicDeployTargetDirectory)
                {
                    Log.Info("Konfiguriram Calriza mapu");
                        OsUtils.CreatePublicDirectory(FileLocations.DeployTargetDirectory());
                        Log.Debug("Calriza mapa konfigurirana");
                }

                if (startupConfig.DisableUac)
                {
                    Log.Info("Konfiguriram UAC");
                    OsUtils.DisableUacNotifications();
                    Log.Debug("UAC konfiguriran");
                }

                // This step and the two guest-access steps have their own try blocks, so a failure
                // is logged and the run goes on. The UAC, network discovery, file sharing, RPC,
                // ClickOnce and trust zone steps have none, and an exception in them ends the
                // whole run through the outer catch.
                if (startupConfig.DisablePasswordProtectedSharing)
                {
                    Log.Info("Konfiguriram Password protected sharing, molimo pričekajte");
                    try
                    {
                        bool requiresRestart = false;
                        if (OsUtils.TurnOffPasswordProtectedSharing(out requiresRestart))
                        {
                            Log.Info("Password protected sharing isključen.");
                            if (requiresRestart)
                            {
                                Log.Warn("Potrebno je ponovno pokrenuti računalo kako bi omogućili mrežni pristup.");
                            }
                        }
                        else
                            Log.Error("Password protected sharing NIJE uspješno isključen");
                    }
                    catch (Exception ex)
                    {
                        Log.Error("Password protected sharing NIJE uspješno isključen");
                        Log.Error(ex);
                    }
                }

                if (startupConfig.EnableGuestAccess)
                {
                    Log.Info("Konfiguriram GuestAccess");
                    try
                    {
                        if (OsUtils.EnableGuestAccess())
                            Log.Info("Guest Access je omogućen.");
                        else
                            Log.Error("Guest Access NIJE uspješno omogućen");
                    }
                    catch (Exception ex)
                    {
                        Log.Error("Guest Acces NIJE uspješno omogućen");
                        Log.Error(ex);
                    }
                }

                if (startupConfig.AllowInsecureGuestAuth)
                {
                    Log.Info("Konfiguriram Insecure Guest Logons");
                    try
                    {
                        if (OsUtils.AllowInsecureGuestAuth())
                            Log.Info("Insecure Guest Logons je omogućen.");
                        else
                            Log.Error("Insecure Guest Logons NIJE uspješno omogućen");
                    }
                    catch (Exception ex)
                    {
                        Log.Error("Insecure Guest Logons NIJE uspješno omogućen");
                        Log.Error(ex);
                    }
                }

                if (startupConfig.DisableP2PUpdates)
                {
                    // Applied only when the OS version string starts with "10". On other versions
                    // the flag has no effect.
                    if (osVersion.Value.StartsWith("10"))
                    {
                            Log.Info("Isključujem P2P ažuriranja");
                            OsUtils.DisableP2PUpdates();
                            Log.Debug("P2P ažuriranja isključena");
                    }
                }

                if (startupConfig.SetMaxiumumPerformancePowerPlan)
                {
                        PowerManager pm = new PowerManager();
                        // Switches the power plan only if it is not already active, so a repeated
                        // run changes nothing.
                        if (!pm.IsMaximumPerformanceActive())
                        {
                            Log.Info("Konfiguriram postavke napajanja");
                            pm.SetMaximumPerformancePlanActive();
                            Log.Debug("Postavke napajanja uspješno postavljene");
                        }
                }

                if (startupConfig.EnableNetworkDiscovery)
                {
                    Log.Info("Konfiguriram Network discovery");
                    OsUtils.EnableNetworkDiscovery();
                    Log.Debug("Network discovery uključen.");
                }

                if (startupConfig.EnableFilePrinterSharing)
                {
                    Log.Info("Konfiguriram File and Printer sharing");
                    OsUtils.EnableFilePrinterSharing();
                    Log.Debug("File and Printer sharing uključen");
                }

                if (startupConfig.EnableRpcOverNamedPipes)
                {
                    Log.Info("Konfiguriram RPC postavke za mrežno printanje");
                    OsUtils.EnableRpcServerOverNamedPipes();
                    OsUtils.EnableRpcClientOverNamedPipes();
                    OsUtils.DisableRpcAuth();
                    Log.Debug("RPC postavke za mrežno printanje podešene");
                }

                if (startupConfig.EnableClickOnceTrust)
                {
                    Log.Info("Konfiguriram ClickOnce");
                    OsUtils.EnableClickOnceTrust();
                    Log.Debug("ClickOnce Trust konfiguriran");
                }

                if (startupConfig.SetTrustZone)
                {
                    Log.Info("Konfiguriram vendor.example trust zone");
                    OsUtils.SetTrustZone();
                    Log.Debug("Vendor.example trust zone konfiguriran");
                }

                // The backup folders come from ConfigureInteractive or the startup file. Each is
                // made public inside its own try block, so a failure is logged without stopping
                // the run.
                if (!String.IsNullOrEmpty(startupConfig.BackupDirectory))
                {
                    Log.InfoFormat("Konfiguriram mapu za zaštitu {0}", startupConfig.BackupDirectory);
                    try
                    {
                        OsUtils.CreatePublicDirectory(startupConfig.BackupDirectory);
                        Log.DebugFormat("Mapa za zaštitu {0} konfigurirana", startupConfig.BackupDirectory);
                    }
                    catch (Exception ex)
                    {
                        Log.ErrorFormat("Konfiguracija mape za zaštitu {0} neuspješna!", startupConfig.BackupDirectory);
                        Log.Error(ex.Message);
                        Log.Debug(ex);
                    }
                }

                if (!String.IsNullOrEmpty(startupConfig.ZipBackupDirectory))
                {
                    Log.InfoFormat("Konfiguriram mapu za ZIP zaštitu {0}", startupConfig.ZipBackupDirectory);
                    try
                    {
                        OsUtils.CreatePublicDirectory(startupConfig.ZipBackupDirectory);
                        Log.DebugFormat("Mapa za ZIP zaštitu {0} konfigurirana", startupConfig.ZipBackupDirectory);
                    }
                    catch (Exception ex)
                    {
                        Log.ErrorFormat("Konfiguracija mape {0} za ZIP zaštitu neuspješna!", startupConfig.ZipBackupDirectory);
                        Log.Error(ex.Message);
                        Log.Debug(ex);
                    }
                }

                if (startupConfig.ShareDeployTargetDirectory)
                {
                    Log.Info("Dijelim Calriza mapu na mreži");
                    try
                    {
                        OsUtils.ShareFolder(FileLocations.DeployTargetDirectory(), CalrizaOptions.DeployTargetDirectoryShareName, CalrizaOptions.DeployTargetDirectoryShareDescription);
                        Log.Debug("Calriza mapa je dostupna na mreži");
                    }
                    catch (Exception ex)
                    {
                        Log.ErrorFormat("Dijeljenje Calriza mape na mreži neuspješno!");
                        Log.Error(ex.Message);
                        Log.Debug(ex);
                    }
                }

                if (startupConfig.CheckDecimalSeparator)
                {
                    // Only a warning: a culture whose decimal separator is "." is reported but not
                    // changed.
                    if (Thread.CurrentThread.CurrentCulture.NumberFormat.NumberDecimalSeparator == ".")
                    {
                        Log.Warn("Neispravne regionalne postavke decimalnog zareza");
                    }
                }

                // The installers run in this order. DotNet462Options, DotNet40Options and
                // TeamViewerOptions are never set by ConfigureInteractive, so they take effect
                // only from a startup file.
                if (startupConfig.DotNet462Options != null)
                    new Dotnet462(Log, Utils).Install(startupConfig.DotNet462Options);

                if (startupConfig.DotNet472Options != null)
                    new Dotnet472(Log, Utils).Install(startupConfig.DotNet472Options);

                if (startupConfig.DotNet40Options != null)
                    new Calriza.MachineSetup.Dotnet40(Log, Utils).InstallFull(startupConfig.DotNet40Options);

                if (startupConfig.FinaOptions != null)
                    new Fina(Log, Utils).Install(startupConfig.FinaOptions);

                if (startupConfig.CalrizaCertOptions != null)
                    new CalrizaCert(Log, Utils).Install(startupConfig.CalrizaCertOptions);

                if (startupConfig.UltraVncOptions != null)
                    new UltraVnc(Log, Utils).Install(startupConfig.UltraVncOptions);

                if (startupConfig.TeamViewerOptions != null)
                    new TeamViewer(Log, Utils).Install(startupConfig.TeamViewerOptions);

                // openVpn stays null when OpenVpn is not configured, and the later web service
                // block checks it again.
                OpenVpn openVpn = null;
                if (startupConfig.OpenVpnOptions != null)
                {
                    openVpn = new OpenVpn(Log, Utils);

                    // The shared package is installed once for either role, before the
                    // role-specific steps.
                    if (startupConfig.OpenVpnOptions.InstallOpenVpnServer ||
                        startupConfig.OpenVpnOptions.InstallOpenVpnClient)
                        openVpn.InstallOpenVpn(startupConfig.OpenVpnOptions);

                    // Server role: the adapter is installed when missing, and configured only if
                    // that install succeeded. When the adapter is already present, only missing
                    // configuration files are written.
                    if (startupConfig.OpenVpnOptions.InstallOpenVpnServer)
                    {
                        bool isServerInstalled = openVpn.IsServerInstalled(startupConfig.OpenVpnOptions.ServerAdapterName);
                        if (!isServerInstalled)
                        {
                            bool serverInstalled = openVpn.InstallOpenVpnServer(startupConfig.OpenVpnOptions);
                            if (serverInstalled)
                            {
                                openVpn.SetupOpenVpnServer(startupConfig.OpenVpnOptions);
                            }
                        }
                        else
                        {
                            Log.Info("Provjeravam OpenVpn server konfiguracijske datoteke");
                            if (!openVpn.IsOpenVpnServerSetup(startupConfig.OpenVpnOptions))
                                openVpn.SetupOpenVpnServer(startupConfig.OpenVpnOptions);
                            else
                                Log.Info("Sve OpenVpn server konfiguracijske datoteke već postoje");
                        }
                    }

                    // The Put web service is installed here only when the server adapter exists
                    // and full .NET 4.0 is already present. Otherwise it is tried again after the
                    // later installers.
                    if (openVpn.IsServerInstalled(startupConfig.OpenVpnOptions.ServerAdapterName) &&
                        startupConfig.OpenVpnOptions.InstallOpenVpnServer &&
                        MachineSetup.Dotnet40.IsFullVersionInstalled())
                    {
                        CalrizaDeployer.InstallCalrizaWebPutService();
                    }

                    if (startupConfig.OpenVpnOptions.InstallOpenVpnClient)
                    {
                        bool isClientInstalled = openVpn.IsClientInstalled(startupConfig.OpenVpnOptions.ClientAdapterName);
                        if (!isClientInstalled)
                        {
                            bool clientInstalled = openVpn.InstallOpenVpnClient(startupConfig.OpenVpnOptions);

                            if (clientInstalled)
                                openVpn.SetupOpenVpnClient(startupConfig.OpenVpnOptions);
                        }
                        else
                        {
                            Log.Info("Provjeravam OpenVpn klijent konfiguracijske datoteke");
                            if (!openVpn.IsOpenVpnClientSetup(startupConfig.OpenVpnOptions))
                                openVpn.SetupOpenVpnClient(startupConfig.OpenVpnOptions);
                            else
                                Log.Info("Sve OpenVpn klijent konfiguracijske datoteke već postoje");
                        }
                    }

                    if (openVpn.IsClientInstalled(startupConfig.OpenVpnOptions.ClientAdapterName) &&
                        startupConfig.OpenVpnOptions.InstallOpenVpnClient &&
                        MachineSetup.Dotnet40.IsFullVersionInstalled())
                    {
                        CalrizaDeployer.InstallCalrizaWebGetService();
                    }

                    // CheckExpiredCertificate is never set by ConfigureInteractive, so certificate
                    // renewal runs only from a startup file.
                    if (startupConfig.OpenVpnOptions.CheckExpiredCertificate)
                    {
                        Log.Info("Provjeravam jesu li OpenVpn certifikati istekli");
                        openVpn.UpdateExpiredCertificates(startupConfig.OpenVpnOptions);
                    }
                }

                N2N n2n = null;
                if (startupConfig.N2NOptions != null)
                {
                    n2n = new N2N(Log, Utils);

                    // Adapter removal comes before any N2N install when it is requested.
                    if (startupConfig.N2NOptions.RemoveTapAdapters)
                        n2n.RemoveTapAdapters();

                    if (startupConfig.N2NOptions.InstallN2NService || startupConfig.N2NOptions.InstallN2NClient)
                        n2n.InstallN2N(startupConfig.N2NOptions);

                    if (startupConfig.N2NOptions.InstallN2NService)
                    {
                        bool isN2NServiceInstalled = n2n.IsServiceInstalled(startupConfig.N2NOptions);
                        if (!isN2NServiceInstalled)
                        {
                            bool n2nServiceInstalled = n2n.InstallN2NService(startupConfig.N2NOptions);
                            if (n2nServiceInstalled)
                            {
                                n2n.SetupN2NService(startupConfig.N2NOptions);
                            }
                        }
                        else
                        {
                            Log.Info("Provjeravam konfiguraciju za N2N servis");
                            if (!N2N.IsN2NServiceSetup(startupConfig.N2NOptions))
                                n2n.SetupN2NService(startupConfig.N2NOptions);
                            else
                                Log.Info("Već postoji konfiguracijska datoteka za N2N servis.");
                        }
                    }

                    // The client is installed only when it is missing. Unlike the service, it has
                    // no separate setup step here.
                    if (startupConfig.N2NOptions.InstallN2NClient)
                    {
                        bool isN2NClientInstalled = n2n.IsClientInstalled(startupConfig.N2NOptions);
                        if (!isN2NClientInstalled)
                        {
                            n2n.InstallN2NClient(startupConfig.N2NOptions);
                        }
                    }
                }

                if (startupConfig.SevenZipOptions != null)
                    new SevenZip(Log, Utils).Install(startupConfig.SevenZipOptions);

                if (startupConfig.ChromeOptions != null)
                    new Chrome(Log, Utils).Install(startupConfig.ChromeOptions);

                // .NET 3.5 is installed just before SQL Server because the check below needs it
                // for any version other than Sql2022. The second Dotnet40 call repeats the earlier
                // one whenever DotNet40Options is set.
                if (startupConfig.DotNet35Options != null)
                    new Calriza.MachineSetup.Dotnet35(Log, Utils).Install(startupConfig.DotNet35Options);

                if (startupConfig.DotNet40Options != null)
                    new Calriza.MachineSetup.Dotnet40(Log, Utils).InstallFull(startupConfig.DotNet40Options);

                if (startupConfig.SqlServerOptions != null)
                {
                    if (startupConfig.SqlServerOptions.Version == SqlServerVersion.Sql2022
                        || MachineSetup.Dotnet35.IsInstalled())
                    {
                        new Calriza.MachineSetup.SqlServer(Log, Utils)
                        .Install(startupConfig.SqlServerOptions);
                    }
                    else
                        Log.Warn("SQL server zahtjeva .NET 3.5. SQL server neće biti instaliran.");
                }

                if (startupConfig.ManagementStudioOptions != null)
                {
                    new ManagementStudio(Log, Utils)
                    .Install(startupConfig.ManagementStudioOptions);
                }

                // Second attempt at the two web services. Each is installed if it is still missing
                // and its role and full .NET 4.0 are now in place. This covers the case where .NET
                // 4.0 was installed by the steps in between.
                if (startupConfig.OpenVpnOptions != null)
                {
                    if (openVpn != null &&
                        !CalrizaDeployer.IsCalrizaWebPutServiceInstalled() &&
                        openVpn.IsServerInstalled(startupConfig.OpenVpnOptions.ServerAdapterName) &&
                        startupConfig.OpenVpnOptions.InstallOpenVpnServer &&
                        MachineSetup.Dotnet40.IsFullVersionInstalled())
                    {
                        CalrizaDeployer.InstallCalrizaWebPutService();
                    }

                    if (openVpn != null &&
                        !CalrizaDeployer.IsCalrizaWebGetServiceInstalled() &&
                        openVpn.IsClientInstalled(startupConfig.OpenVpnOptions.ClientAdapterName) &&
                        startupConfig.OpenVpnOptions.InstallOpenVpnClient &&
                        MachineSetup.Dotnet40.IsFullVersionInstalled())
                    {
                        CalrizaDeployer.InstallCalrizaWebGetService();
                    }
                }

                // Each deploy list is processed only when it is non-empty. A false result is
                // logged and the run continues.
                if (startupConfig.InstallExe != null && startupConfig.InstallExe.Any())
                {
                    Log.Info("Instaliram Calriza aplikacije");
                    if (!CalrizaDeployer.DeployExe(startupConfig.InstallExe))
                    {
                        Globals.Log.Error("Instalacija Calriza aplikacija nije uspjela.");
                    }
                }

                if (startupConfig.InstallFiles != null && startupConfig.InstallFiles.Any())
                {
                    Log.Info("Instaliram Calriza datoteke");
                    if (!CalrizaDeployer.DeployFiles(startupConfig.InstallFiles))
                    {
                        Globals.Log.Error("Instalacija Calriza datoteka nije uspjela.");
                    }
                }

                if (startupConfig.ResolveExeDependencies != null && startupConfig.ResolveExeDependencies.Any())
                {
                    Log.Info("Instaliram Calriza datoteke ovisnosti");
                    if (!CalrizaDeployer.DeployExeDependencies(startupConfig.ResolveExeDependencies))
                    {
                        Globals.Log.Error("Instalacija Calriza datoteka ovisnosti nije uspjela.");
                    }
                }

                if (startupConfig.ResolveFileDependencies != null && startupConfig.ResolveFileDependencies.Any())
                {
                    if (!CalrizaDeployer.DeployFiles(startupConfig.ResolveFileDependencies))
                    {
                        Globals.Log.Error("Instalacija Calriza datoteka nije uspjela.");
                    }
                }

                // The support process is started only when its executable has been deployed to the
                // deploy folder and full .NET 4.0 is installed. Otherwise neither remote-support
                // tool is installed, and nothing is logged about them.
                if (File.Exists(Path.Combine(FileLocations.DeployTargetDirectory(), "Calriza.Sys.SupportStarter.exe")) && MachineSetup.Dotnet40.IsFullVersionInstalled())
                {
                    SysSupport sysSupport = new SysSupport();
                    bool started = sysSupport.Start();
                    if (started)
                    {
                        Globals.Log.Info("Čitam MachineGuidId");
                        // A null or empty id means the value could not be read. Both
                        // remote-support installers are then skipped and only errors are logged.
                        string machineGuidId = sysSupport.ReadMachineGuidId(30);

                        if (!string.IsNullOrEmpty(machineGuidId))
                        {
                            Console.Title = string.Format("MachineGuidId: {0}", machineGuidId);
                            Globals.Log.InfoFormat("MachineGuidId: {0}", machineGuidId);

                            if (startupConfig.RemotelyOptions != null)
                            {
                                // The id is appended as both device alias and device id to
                                // whatever parameters the options already hold. The concatenation
                                // treats a null parameter string as empty.
                                startupConfig.RemotelyOptions.SetupCommandLineParameters = startupConfig.RemotelyOptions.SetupCommandLineParameters + " -devicealias \"" + machineGuidId + "\" -deviceuuid \"" + machineGuidId + "\"";
                                Remotely remotely = new Remotely(Log, Utils);
                                remotely.Install(startupConfig.RemotelyOptions);
                            }

                            if (startupConfig.RustDeskOptions != null)
                            {
                                // The RustDesk Id is "X" plus the first 10 characters of the
                                // upper-cased id with spaces and hyphens removed. For example,
                                // 1a2b3c4d-5e6f-7a8b gives X1A2B3C4D5E. An id with fewer than 10
                                // such characters makes Substring throw, which the outer catch
                                // turns into a return of 1.
                                startupConfig.RustDeskOptions.Id = "X" + machineGuidId.ToUpper().Replace(" ", string.Empty).Replace("-", string.Empty).Substring(0, 10);
                                RustDesk rustDesk = new RustDesk(Log, Utils);
                                rustDesk.Install(startupConfig.RustDeskOptions);
                            }
                        }
                        else
                        {
                            Globals.Log.Warn("MachineGuidId nije uspješno pročitan.");
                            if (startupConfig.RemotelyOptions != null)
                            {
                                Globals.Log.Error("Instalacija agenta za podršku nije moguća bez MachineGuidId-a.");
                            }

                            if (startupConfig.RustDeskOptions != null)
                            {
                                Globals.Log.Error("RustDesk instalacija nije moguća bez MachineGuidId-a.");
                            }
                        }
                    }
                    else
                    {
                        // Start returned false, so no id can be read. This error is logged whether
                        // or not any remote-support tool was requested.
                        Globals.Log.Error("Instalacija agenta za podršku nije moguća bez MachineGuidId-a.");
                    }
                }

                if (startupConfig.AcrobatReaderOptions != null)
                {
                    AcrobatReader acrobatReader = new AcrobatReader(Globals.Log, Utils);
                    acrobatReader.Install(startupConfig.AcrobatReaderOptions);
                }

                if (startupConfig.LibreOfficeOptions != null)
                {
                    Log.Debug("Instaliram LibreOffice");
                    new LibreOffice(Globals.Log, Utils).Install(startupConfig.LibreOfficeOptions);
                }

                // Example: 125.4 seconds elapsed is logged as 2 minutes and 5 seconds.
                stopwatch.Stop();

                if (startupConfig.PerformCleanup)
                    FileLocations.PerformCleanup();

                // Whole minutes and the seconds past them. The stopwatch is stopped before cleanup,
                // so cleanup time is not counted.
                Log.InfoFormat("Proteklo vrijeme: {0} minuta i {1} sekundi", (int)stopwatch.Elapsed.TotalMinutes, stopwatch.Elapsed.Seconds);

                Log.Info("Gotovo :)");
                Console.WriteLine();

                // The logger's summary is printed after the closing message. Nothing is printed
                // when it is empty.
                String logText = Log.GetSummary();

                if (!String.IsNullOrEmpty(logText))
                {
                    Console.Write(logText);
                    Console.WriteLine();
                }

                return 0;
            }
            catch (Exception ex)
            {
                // The message goes to the error level and the full exception only to the debug
                // level. Steps after the failing one are not run.
                Log.Error("Došlo je do greške :( Instalacija se ne može nastaviti!");
                Log.Error(ex.Message);
                Log.Debug(ex);
                return 1;
            }
        }

        /// <summary>
        /// Writes configuration values back to the ini file, each only when it is set, so an absent
        /// value never clears what is stored. A write that returns false is logged, and the
        /// remaining writes still run.
        /// </summary>
        private static void UpdateIni(StartConfiguration startupConfig)
        {
            if (startupConfig.SifraStroja != null)
            {
                if (!CalrizaIniFile.SetSifraStroja((int)startupConfig.SifraStroja))
                    Globals.Log.Error("Zapisivanje šifre stroja neuspješno");
            }

            // The server address is written only when SQL Server is being configured and the ini
            // has no server yet; a value of only spaces counts as none. An empty or MSSQLSERVER
            // instance name gives (LOCAL), and an instance named SQL2022 gives (LOCAL)\SQL2022.
            if (startupConfig.SqlServerOptions != null && string.IsNullOrEmpty(CalrizaIniFile.Server?.Trim()))
            {


                string server;

                if (string.IsNullOrEmpty(startupConfig.SqlServerOptions.InstanceName) ||
                    string.Equals(startupConfig.SqlServerOptions.InstanceName, "MSSQLSERVER", StringComparison.OrdinalIgnoreCase))
                    server = "(LOCAL)";
                else
                    server = "(LOCAL)\\" + startupConfig.SqlServerOptions.InstanceName;

                if (!CalrizaIniFile.SetServer(server))
                    Globals.Log.Error("Zapisivanje adrese servera neuspješno");

            }

            // Each VPN value is written only when it was set. For example, ClientKey stays empty,
            // and is not written, when key generation was not requested.
            if (startupConfig.OpenVpnOptions != null)
            {
                if (startupConfig.OpenVpnOptions.VpnPort != null)
                {
                    if (!CalrizaIniFile.SetVpnPort((int)startupConfig.OpenVpnOptions.VpnPort))
                        Globals.Log.Error("Zapisivanje VPN porta neuspješno");
                }

                if (!string.IsNullOrEmpty(startupConfig.OpenVpnOptions.ClientKey))
                {
                    if (!CalrizaIniFile.SetVpnUser(startupConfig.OpenVpnOptions.ClientKey))
                        Globals.Log.Error("Zapisivanje VPN korisnika neuspješno");
                }

                if (startupConfig.OpenVpnOptions.SifraUdaljenogStroja != null)
                {
                    if (!CalrizaIniFile.SetSifraUdaljenogStroja(startupConfig.OpenVpnOptions.SifraUdaljenogStroja.Value))
                        Globals.Log.Error("Zapisivanje šifre udaljenog stroja neuspješno");
                }

                if (startupConfig.OpenVpnOptions.Protokol != null)
                {
                    if (!CalrizaIniFile.SetVpnProtokol(startupConfig.OpenVpnOptions.Protokol.Value))
                        Globals.Log.Error("Zapisivanje VPN protokola neuspješno");
                }

                if (!string.IsNullOrEmpty(startupConfig.OpenVpnOptions.ServerCjenik))
                {
                    if (!CalrizaIniFile.SetServerCjenik(startupConfig.OpenVpnOptions.ServerCjenik))
                        Globals.Log.Error("Zapisivanje adrese servera za cjenik neuspješno");
                }
            }

            if (!String.IsNullOrEmpty(startupConfig.BackupDirectory))
            {
                if (!CalrizaIniFile.SetFolderZaZastitu(startupConfig.BackupDirectory))
                    Globals.Log.Error("Zapisivanje mape za zaštitu neuspješno");
            }

            if (!String.IsNullOrEmpty(startupConfig.ZipBackupDirectory))
            {
                if (!CalrizaIniFile.SetFolderZaZipZastitu(startupConfig.ZipBackupDirectory))
                    Globals.Log.Error("Zapisivanje mape za ZIP zaštitu neuspješno");
            }
        }

        /// <summary>
        /// ManyConsole searches this assembly for ConsoleCommand types. These are the commands Main
        /// dispatches to when arguments are given.
        /// </summary>
        public static IEnumerable<ConsoleCommand> GetCommands()
        {
            return ConsoleCommandDispatcher.FindCommandsInSameAssemblyAs(typeof(Program));
        }

        /// <summary>
        /// Display data for one local SQL instance. It is used to list the instances and to pick
        /// migration candidates by Version.
        /// </summary>
        private class SqlInstanceInfo
        {
            public string Instance
            {
                get;
                set;
            }

            public string Version
            {
                get;
                set;
            }

            public string Edition
            {
                get;
                set;
            }
        }


        /// <summary>
        /// Queries each instance for its version and edition and turns null answers into empty
        /// strings, so callers can call string methods on them. The output keeps the order of the
        /// input list.
        /// </summary>
        private static List<SqlInstanceInfo> GetSqlInstanceInfos(IList<string> instances)
        {
            var ret = new List<SqlInstanceInfo>();

            foreach (string instance in instances)
            {
                var sql = new MachineSetup.SqlServer(instance);
                var si = new SqlInstanceInfo();
                si.Version = sql.Version() ?? string.Empty;
                si.Edition = sql.Edition() ?? string.Empty;
                si.Instance = instance;
                CalrizaDeployer.GetSifraServera(instance);
                ret.Add(si);
            }
            return ret;
        }
    }
}

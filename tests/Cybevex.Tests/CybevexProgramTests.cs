using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using ManyConsole;
using MachineSetup.Utils;
using Microsoft.Win32;
using Xunit;

namespace Cybevex.Tests
{
    public class CybevexProgramTests
    {
        private static int Dispatch(params string[] args)
        {
            using (var output = new StringWriter())
                return ConsoleCommandDispatcher.DispatchCommand(Program.GetCommands(), args, output, false);
        }

        /// <summary>
        /// Runs a command and returns its result with the errors it logged.
        /// </summary>
        private static (int, string) Run(params string[] args)
        {
            var before = Globals.Log.GetSummary().Length;
            var result = Dispatch(args);
            return (result, Globals.Log.GetSummary().Substring(before));
        }

        [Fact]
        public void HelpAndUsageErrorsGiveMinusOne()
        {
            Assert.Equal(new[] { "7zip", "Remotely", "RustDesk", "SqlServer", "Support", "TeamViewer", "UltraVnc" },
                Program.GetCommands().Select(c => c.Command).OrderBy(c => c, StringComparer.Ordinal));
            Assert.Equal(-1, Dispatch("help"));
            Assert.Equal(-1, Dispatch("7zip", "suvisno"));
        }

        [Fact]
        public void SevenZipIsInstalledOnceFromTheDownloadFolder()
        {
            const string entry = @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\7-Zip";
            var standin = new Uri(typeof(SetupStandin.Program).Assembly.CodeBase).LocalPath;
            var exe = Path.Combine(CalrizaEnvironment.Download, "exe");
            File.Copy(standin, Path.Combine(exe, "7z1604-x64.exe"), true);
            File.Copy(Path.Combine(Path.GetDirectoryName(standin), "setups.ini"), Path.Combine(exe, "setups.ini"), true);
            Environment.SetEnvironmentVariable("ProgramW6432", CalrizaEnvironment.Root);
            var program = Path.Combine(CalrizaEnvironment.Root, "7-Zip", "7z.exe");
            try
            {
                using (new RegistryScope(entry))
                {
                    Assert.Equal(0, Dispatch("7zip"));
                    Assert.StartsWith("7-Zip", (string)Registry.GetValue(entry, "DisplayName", null));
                    Assert.True(File.Exists(program));

                    File.Delete(program);
                    Assert.Equal(0, Dispatch("7zip"));
                    Assert.False(File.Exists(program));
                }
            }
            finally
            {
                Environment.SetEnvironmentVariable("ProgramW6432", null);
            }
        }

        [Fact]
        public void RemotelyChecksItsIdAndArguments()
        {
            Assert.Equal((1, "ERROR: Neispravan Machine Guid!" + Environment.NewLine), Run("remotely", "-i", "nije-guid", "-s", "false"));
            var (result, errors) = Run("Remotely", "--id={0E8A5C36-1B40-4C5A-9E1F-5B8B7E2C1D33}", "/s:true", "-a", "-quiet -deviceuuid X");
            Assert.Equal(1, result);
            Assert.Contains("deviceuuid navodi se isključivo preko id opcije", errors);
            Assert.Contains("devicealias navodi se isključivo", Run("Remotely", "-i", "0e8a5c361b404c5a9e1f5b8b7e2c1d33", "-s", "TRUE", "-a", "-DeviceAlias Y").Item2);
        }

        [Fact]
        public void RustDeskAndTeamViewerCheckTheirValues()
        {
            Assert.Equal(1, Run("RustDesk", "-i", "012345678").Item1);
            Assert.Equal(1, Run("TeamViewer", "-p=kratk").Item1);
        }

        [Fact]
        public void SupportWritesTheMachineCodeAndReportsAFailedInstall()
        {
            var ini = new IniFile(Path.Combine(CalrizaEnvironment.Calriza, "config.ini"));
            var (result, errors) = Run("Support", "-s", "42");
            Assert.Equal(1, result);
            Assert.Contains("Instalacija Calriza support servisa nije uspjela.", errors);
            Assert.Equal("42", ini.Read("SifraStroja", "Calriza"));
            Assert.False(File.Exists(Path.Combine(CalrizaEnvironment.Calriza, "Calriza.Sys.SupportStarter.exe")));
        }

        [Fact]
        public void SqlServerMigrationNeedsAnInstalled2008R2Instance()
        {
            const string sql = @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Microsoft SQL Server";
            const string sessionManager = @"HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Control\Session Manager";
            using (new RegistryScope(sql, sessionManager))
            {
                Assert.Contains("Potrebno je navesti naziv instance", Run("SqlServer", "-m", "-v", "2022").Item2);
                Assert.Contains("SQL Server STARI nije instaliran", Run("SqlServer", "-m", "-v", "2022", "-i", "STARI").Item2);

                Registry.SetValue(sql + @"\Instance Names\SQL", "STARI", "MSSQL16.STARI");
                Registry.SetValue(sql + @"\MSSQL16.STARI\Setup", "Version", "16.0.1000.6");
                Assert.Contains("SQL Server STARI nije SQL Server 2008 R2", Run("SqlServer", "--migrate", "-v=2022", "--instance=STARI").Item2);

                Registry.SetValue(sessionManager, "PendingFileRenameOperations", new[] { @"\??\C:\a.tmp" }, RegistryValueKind.MultiString);
                var (result, errors) = Run("SqlServer", "-m", "-v", "2022", "-i", "STARI");
                Assert.Equal(1, result);
                Assert.Contains("Operativni sustav čeka ponovno pokretanje", errors);
            }
        }

        private static object CallProgram(string method, params object[] arguments)
        {
            return typeof(Program).GetMethod(method, System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).Invoke(null, arguments);
        }

        [Fact]
        public void InteractiveMigrationInstallsSqlServer2022()
        {
            var infoType = typeof(Program).GetNestedType("SqlInstanceInfo", System.Reflection.BindingFlags.NonPublic);
            var info = Activator.CreateInstance(infoType, true);
            infoType.GetProperty("Instance").SetValue(info, "STARI");
            var candidates = (System.Collections.IList)Activator.CreateInstance(typeof(System.Collections.Generic.List<>).MakeGenericType(infoType));
            candidates.Add(info);
            var config = new StartConfiguration();

            Assert.Equal(0, CallProgram("ConfigureInteractiveSqlServerMigration", config, candidates));
            Assert.Equal(Calriza.MachineSetup.SqlServerVersion.Sql2022, config.SqlServerOptions.Version);
            Assert.Equal("STARI", config.SqlServerOptions.InstanceName);
        }

        [Fact]
        public void TheDefaultInstanceIsWrittenAsLocal()
        {
            var ini = new IniFile(Path.Combine(CalrizaEnvironment.Calriza, "config.ini"));
            foreach (var instance in new[] { null, "mssqlserver", "SQL1" })
            {
                ini.Write("Adresa", "", "Server");
                CallProgram("UpdateIni", new StartConfiguration { SqlServerOptions = new Calriza.MachineSetup.SqlServerOptions { InstanceName = instance } });
                Assert.Equal(instance == "SQL1" ? @"(LOCAL)\SQL1" : "(LOCAL)", ini.Read("Adresa", "Server"));
            }
        }

        [Fact]
        public void SetupRunsFromTheStartupFile()
        {
            var root = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "cybevex-run-" + Guid.NewGuid())).FullName;
            try
            {
                var programFiles = Directory.CreateDirectory(Path.Combine(root, "programfiles")).FullName;
                File.WriteAllText(Path.Combine(root, "Cybevex.startup.json"), @"{
                    ""SifraStroja"": 12,
                    ""DisableUac"": true,
                    ""AllowInsecureGuestAuth"": true,
                    ""EnableRpcOverNamedPipes"": true,
                    ""EnableClickOnceTrust"": true,
                    ""SetTrustZone"": true,
                    ""OpenVpnOptions"": { ""InstallOpenVpnServer"": false, ""InstallOpenVpnClient"": false,
                                          ""VpnPort"": 1195, ""ClientKey"": ""blagajna1"", ""SifraUdaljenogStroja"": 7, ""Protokol"": 0 }
                }");

                var start = new ProcessStartInfo("mono", "\"" + new Uri(typeof(Program).Assembly.CodeBase).LocalPath + "\"")
                {
                    UseShellExecute = false,
                    WorkingDirectory = root,
                    RedirectStandardInput = true,
                    RedirectStandardOutput = true, RedirectStandardError = true
                };
                start.EnvironmentVariables["PROGRAMFILES"] = programFiles;
                start.EnvironmentVariables["TEMP"] = root;
                start.EnvironmentVariables["HOME"] = root;
                start.EnvironmentVariables["MONO_REGISTRY_PATH"] = Path.Combine(root, "registry");
                using (var process = Process.Start(start))
                {
                    process.StandardInput.Close();
                    var output = process.StandardOutput.ReadToEnd();
                    Assert.True(process.WaitForExit(60000));
                    Assert.True(process.ExitCode == 0, process.ExitCode + output + process.StandardError?.ReadToEnd());
                    Assert.Contains("Gotovo :)", output);
                }

                var ini = new IniFile(Path.Combine(programFiles, "Calriza", "config.ini"));
                Assert.Equal(new[] { "12", "1195", "blagajna1", "7", "udp" },
                    new[] { ini.Read("SifraStroja", "Calriza"), ini.Read("Port", "VPN"), ini.Read("User", "VPN"), ini.Read("SifraUdaljenogStroja", "VPN"), ini.Read("Protokol", "VPN") });

                Func<string, string> values = key => File.ReadAllText(Path.Combine(root, "registry", "LocalMachine", key.ToLower(), "values.xml")).Replace("\n", " ");
                Assert.Contains("name=\"ConsentPromptBehaviorAdmin\" type=\"int\">0<", values(@"software/microsoft/windows/currentversion/policies/system"));
                Assert.Contains("name=\"AllowInsecureGuestAuth\" type=\"int\">1<", values(@"system/currentcontrolset/services/lanmanworkstation/parameters"));
                Assert.Contains("name=\"RpcProtocols\" type=\"int\">7<", values(@"software/policies/microsoft/windows nt/printers/rpc"));
                Assert.Contains("name=\"Internet\" type=\"string\">Enabled<", values(@"software/microsoft/.netframework/security/trustmanager/promptinglevel"));
            }
            finally
            {
                Directory.Delete(root, true);
            }
        }
    }
}

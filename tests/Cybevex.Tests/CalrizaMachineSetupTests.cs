using System;
using System.IO;
using System.Linq;
using Calriza.MachineSetup;
using log4net;
using MachineSetup.Utils;
using N2nEdge;
using Newtonsoft.Json;
using Xunit;

namespace Cybevex.Tests
{
    public class CalrizaMachineSetupTests
    {
        public CalrizaMachineSetupTests()
        {
            Assert.NotNull(CalrizaEnvironment.Root);
        }

        [Fact]
        public void SetupFilesAreLookedForInTheDownloadFolderThenTheShareThenTheWeb()
        {
            var options = new SevenZipOptions { SevenZipx64Exe = "7z-test-x64.exe", SevenZipx86Exe = "7z-test.exe" };
            var inDownload = Path.Combine(CalrizaEnvironment.Download, "exe", "7z-test-x64.exe");
            var onShare = Path.Combine(CalrizaEnvironment.Share, "exe", "7z-test-x64.exe");

            Assert.Equal("https://downloads.example/setup/exe/7z-test-x64.exe", FileLocations.SevenZipSetupLocation(options));

            File.WriteAllText(onShare, "");
            Assert.Equal(onShare, FileLocations.SevenZipSetupLocation(options));

            File.WriteAllText(inDownload, "");
            Assert.Equal(inDownload, FileLocations.SevenZipSetupLocation(options));

            // The OS's bitness picks the file, for the TAP driver too.
            Assert.EndsWith("/tap-x64.exe", FileLocations.TapDriverSetupLocation(new TapDriverOptions { TapDriverx64Exe = "tap-x64.exe" }));
        }

        [Fact]
        public void PathsStartingWithAVariableAreResolved()
        {
            Environment.SetEnvironmentVariable("CYBEVEX_TEST_ROOT", "/opt/test");
            Assert.Equal(Path.Combine("/opt/test", "Calriza"), FileLocations.ResolveActualPath(@"%CYBEVEX_TEST_ROOT%\Calriza"));
            Assert.Equal("/opt/test", FileLocations.ResolveActualPath("%CYBEVEX_TEST_ROOT%"));
            Assert.Equal(@"\Calriza", FileLocations.ResolveActualPath(@"%CYBEVEX_TEST_NONE%\Calriza"));
            Assert.Equal(@"C:\Calriza", FileLocations.ResolveActualPath(@"C:\Calriza"));
            Assert.Equal(Path.Combine(CalrizaEnvironment.Calriza, "config.ini"), FileLocations.CalrizaIniFileLocation());
        }

        [Fact]
        public void ConfigIniValuesAreCheckedOnTheWayInAndOut()
        {
            var ini = new IniFile(Path.Combine(CalrizaEnvironment.Calriza, "config.ini"));

            // On a fresh machine nothing has made the Calriza folder yet.
            Directory.Delete(CalrizaEnvironment.Calriza, true);
            Assert.True(CalrizaIniFile.SetSifraStroja(12));
            Assert.Equal(12, CalrizaIniFile.SifraStroja);
            Assert.Throws<ArgumentOutOfRangeException>(() => CalrizaIniFile.SetSifraStroja(0));
            Assert.Throws<ArgumentOutOfRangeException>(() => CalrizaIniFile.SetSifraUdaljenogStroja(-1));
            Assert.Throws<ArgumentNullException>(() => CalrizaIniFile.SetServer(null));

            Assert.True(CalrizaIniFile.SetVpnProtokol(VpnProtokol.udp));
            Assert.Equal("udp", ini.Read("Protokol", "VPN"));
            Assert.Equal(VpnProtokol.udp, CalrizaIniFile.Protokol);
            ini.Write("Protokol", " TCP ", "VPN");
            Assert.Equal(VpnProtokol.tcp, CalrizaIniFile.Protokol);
            ini.Write("Protokol", "icmp", "VPN");
            Assert.Null(CalrizaIniFile.Protokol);

            ini.Write("Port", "nije broj", "VPN");
            Assert.Null(CalrizaIniFile.VpnPort);
            Assert.True(CalrizaIniFile.SetVpnPort(1194));
            Assert.Equal(1194, CalrizaIniFile.VpnPort);

            // A value that does not read back as written is reported with the file.
            Assert.False(CalrizaIniFile.UpdateIni("Kasa", "ServerCjenik", " razmak "));
            Assert.Contains("ini datoteku " + Path.Combine(CalrizaEnvironment.Calriza, "config.ini") + " neuspješno", Calriza.MachineSetup.Globals.Log.GetSummary());
        }

        [Fact]
        public void SqlServerVersionPicksItsSetupFiles()
        {
            var options = new SqlServerOptions { Version = SqlServerVersion.Sql2022 };
            Assert.Equal(("SQLEXPR_x64_ENU.exe", "SqlServer2022.ini"), (options.SqlServerx64Exe, options.SetupConfigurationFile));

            options.Version = SqlServerVersion.Sql2008R2;
            Assert.Equal(("SQLEXPRWT_x86_ENU.exe", "SQLEXPRWT_x86_ENU.exe", "sqlserver.ini"), (options.SqlServerx64Exe, options.SqlServerx86Exe, options.SetupConfigurationFile));

            // The startup file keeps the version as a number.
            var json = JsonConvert.SerializeObject(new SqlServerOptions { Version = SqlServerVersion.Sql2022 });
            Assert.Contains("\"Version\":2", json);
            Assert.Equal("SqlServer2022.ini", JsonConvert.DeserializeObject<SqlServerOptions>(json).SetupConfigurationFile);
        }

        private static (TripleLogger, SummaryLog) Logger()
        {
            var summary = new SummaryLog();
            return (new TripleLogger(LogManager.GetLogger("test"), new ConsoleLog(), summary), summary);
        }

        [Fact]
        public void ASetupThatCannotStartIsReportedAsNotInstalled()
        {
            File.WriteAllText(Path.Combine(CalrizaEnvironment.Download, "exe", "chrome-nije-program.exe"), "");
            var (log, summary) = Logger();
            new Calriza.MachineSetup.Chrome(log, new Utils(log)).Install(new ChromeOptions { Chromex64Exe = "chrome-nije-program.exe", Chromex86Exe = "chrome-nije-program.exe" });
            Assert.Contains("WARN: Google Chrome nije instaliran", summary.GetSummary());
        }

        [Fact]
        public void SqlServerSetupStopsWhenItsConfigurationCannotBeHad()
        {
            var web = Directory.CreateDirectory(Path.Combine(CalrizaEnvironment.Root, "web-b9")).FullName;
            File.WriteAllText(Path.Combine(web, "scripts-b9.txt"), "");
            File.WriteAllText(Path.Combine(CalrizaEnvironment.Download, "exe", "SQLEXPR_x64_ENU.exe"), "");
            var (log, summary) = Logger();
            using (var server = new LocalWebServer(web))
            {
                var options = new SqlServerOptions { Version = SqlServerVersion.Sql2022, InstanceName = "CYBEVEXTEST", ScriptsIndexFile = "scripts-b9.txt" };
                options.SetupConfigurationFile = "nema-b9.ini";
                options.SetupConfigurationFileWebUrl = options.SqlScriptsWebUrl = server.Url;
                try { new Calriza.MachineSetup.SqlServer(log, new Utils(log)).Install(options); }
                catch (Exception) { }
            }
            Assert.Contains("Preuzimanje nije uspjelo!", summary.GetSummary());
            Assert.DoesNotContain("Instaliram SqlServer", summary.GetSummary());
        }

        [Fact]
        public void SqlServer2008R2UninstallUsesTheSetupInTheDownloadFolder()
        {
            const string sql32 = @"HKEY_LOCAL_MACHINE\SOFTWARE\WOW6432Node\Microsoft\Microsoft SQL Server";
            using (new Cybevex.Tests.RegistryScope(sql32))
            {
                Microsoft.Win32.Registry.SetValue(sql32 + @"\Instance Names\SQL", "STARI", "MSSQL10_50.STARI");
                File.WriteAllText(Path.Combine(CalrizaEnvironment.Download, "exe", "SQLEXPRWT_x86_ENU.exe"), "");
                File.WriteAllText(Path.Combine(CalrizaEnvironment.Download, "configuration", "Sql2008Uninstall.ini"), "[OPTIONS]");
                var (log, summary) = Logger();

                Assert.False(new Calriza.MachineSetup.SqlServer(log, new Utils(log)).UninstallSql2008R2(new SqlServerOptions { InstanceName = "STARI" }));
                Assert.DoesNotContain("setup nije pronađen", summary.GetSummary());
                Assert.Contains("Deinstaliram SqlServer 2008 R2", summary.GetSummary());
            }
        }

        // A self-signed certificate (CN=Cybevex test root).
        private const string CertificateBase64 =
            "MIICFjCCAX+gAwIBAgIURPqxjPTbWTd/BaR1OhHoofs/na4wDQYJKoZIhvcNAQELBQAwHDEaMBgGA1UEAwwRQ3liZXZleCB0ZXN0IHJvb3QwIBcNMjYxMjE0MDAyNTIwWhgPMjEyNjExMjAwMDI1MjBaMBwxGjAYBgNVBAMMEUN5YmV2ZXggdGVzdCByb290MIGfMA0GCSqGSIb3DQEBAQUAA4GNADCBiQKBgQC83rJwInj/M4hnwCq451zEgZWB6QF3i+9CrJ5Jm61wQmOZ2BAQj+AzqXxrzgw63rc9euWfS5LGWByLalAMYEtsVE2Y3UDgbdRmkauOSJL2uAeOY62JrQNnqsnVa5ckpW1W9Llp3SVeZbQzbRpCDxWT6lVXhKB/1rXvx1VBRI+djwIDAQABo1MwUTAdBgNVHQ4EFgQUnnMJZGYCpHvkszAbfL9zg15PHIEwHwYDVR0jBBgwFoAUnnMJZGYCpHvkszAbfL9zg15PHIEwDwYDVR0TAQH/BAUwAwEB/zANBgkqhkiG9w0BAQsFAAOBgQCwWoW7ZfhfNGHy9WR/KuKLO1p+9ZcBnXu4hP3E0EQ/0235dnpqcN9Pso6IoHZOMwGFa6VZA+GDI36JZwQw78X1j0pmCVxvLDFBV3VgRyst+nvgvBMBHCzM+i0zgBQc9x5lWYhNOkKA2kW1SULm3zdF94kfTwA/jOXsQqRjbgpWWg==";

        [Fact]
        public void CertificatesInTheDownloadFolderAreInstalledToo()
        {
            var certificate = new System.Security.Cryptography.X509Certificates.X509Certificate2(
                Convert.FromBase64String(CertificateBase64));
            File.WriteAllBytes(Path.Combine(CalrizaEnvironment.Download, "configuration", "MicRooCerAut2011_2011_03_22.crt"), certificate.RawData);
            File.WriteAllText(Path.Combine(CalrizaEnvironment.Download, "exe", "NDP472-KB4054530-x86-x64-AllOS-ENU.exe"), "");
            var store = new System.Security.Cryptography.X509Certificates.X509Store(System.Security.Cryptography.X509Certificates.StoreName.AuthRoot, System.Security.Cryptography.X509Certificates.StoreLocation.LocalMachine);
            var (log, _) = Logger();
            try
            {
                new Dotnet472(log, new Utils(log)).Install(new DotNet472Options());
                Assert.True(CertificateUtils.CertificateExists(System.Security.Cryptography.X509Certificates.StoreName.AuthRoot,
                    System.Security.Cryptography.X509Certificates.StoreLocation.LocalMachine, certificate.Thumbprint.ToLower()));
            }
            finally
            {
                store.Open(System.Security.Cryptography.X509Certificates.OpenFlags.ReadWrite);
                store.Remove(certificate);
                store.Close();
            }
        }

        [Fact]
        public void RustDeskDirectConnectionsCanBeTurnedOff()
        {
            const string uninstall = @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\CybevexTestRustDesk";
            var program = Path.Combine(CalrizaEnvironment.Root, "rustdesk.exe");
            File.WriteAllText(program, "#!/bin/sh\necho \"$@\" > \"$0.args\"\n");
            System.Diagnostics.Process.Start("chmod", "+x " + program).WaitForExit();
            using (new Cybevex.Tests.RegistryScope(uninstall))
            {
                Microsoft.Win32.Registry.SetValue(uninstall, "DisplayName", "RustDesk");
                Microsoft.Win32.Registry.SetValue(uninstall, "DisplayIcon", program);
                var (log, _) = Logger();

                typeof(Calriza.MachineSetup.RustDesk).GetMethod("SetDirectServer", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)
                    .Invoke(new Calriza.MachineSetup.RustDesk(log, new Utils(log)), new object[] { new RustDeskOptions { DirectServer = false } });
                Assert.Equal("--option direct-server N", File.ReadAllText(program + ".args").Trim());
            }
        }

        [Fact]
        public void AnExistingOpenVpnKeyIsNamedWhenNotOverwritten()
        {
            const string openVpn = @"HKEY_LOCAL_MACHINE\SOFTWARE\OpenVPN";
            var installDir = Directory.CreateDirectory(Path.Combine(CalrizaEnvironment.Root, "OpenVPN", "easy-rsa", "keys")).Parent.Parent.FullName;
            var key = Path.Combine(installDir, "easy-rsa", "keys", "client.key");
            File.WriteAllText(key, "");
            using (new Cybevex.Tests.RegistryScope(openVpn))
            {
                Microsoft.Win32.Registry.SetValue(openVpn, "", installDir);
                var (log, summary) = Logger();

                var copied = typeof(Calriza.MachineSetup.OpenVpn).GetMethod("CopyKeys", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)
                    .Invoke(new Calriza.MachineSetup.OpenVpn(log, new Utils(log)), new object[] { key, false });
                Assert.Equal(false, copied);
                Assert.Contains("Datoteka " + key + " već postoji", summary.GetSummary());
            }
        }

        [Fact]
        public void ConnectedN2NClientsAreListedFromTheEdge()
        {
            using (var edge = new ManagementPort(0) { Community = "calriza" })
            {
                edge.Peers.Add(new Peer { IP4Address = "10.64.0.5/24", MacAddress = "02:00:00:00:00:05", SockAddress = "127.0.0.1:50000", Description = "blagajna1" });
                edge.Start();

                var summary = new SummaryLog();
                var log = new TripleLogger(LogManager.GetLogger("n2n"), new ConsoleLog(), summary);
                new N2N(log, new Utils(log)).ListConnectedClients(new N2NOptions { N2NServiceManagmentPort = edge.Port });

                var lines = summary.GetSummary();
                Assert.Contains("N2N Community calriza", lines);
                Assert.Contains(lines.Split('\n'), l => l.Contains("blagajna1") && l.Contains("10.64.0.5/24") && l.Contains("02:00:00:00:00:05"));
            }
        }
    }
}

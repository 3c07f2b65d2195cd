using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using MachineSetup;
using MachineSetup.Utils;
using Microsoft.Win32;
using Xunit;

namespace Cybevex.Tests
{
    public class MachineSetupUtilsTests
    {
        private const string Uninstall = @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\";
        private const string Uninstall32 = @"HKEY_LOCAL_MACHINE\SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall\";

        [Fact]
        public void InstalledApplicationsComeFromBothUninstallKeys()
        {
            using (new RegistryScope(Uninstall + "CybevexTest7z", Uninstall32 + "CybevexTestChrome", Uninstall + "CybevexTestNoName"))
            {
                Assert.False(new SevenZip().IsInstalled());

                Registry.SetValue(Uninstall + "CybevexTest7z", "DisplayName", "7-Zip 19.00 (x64)");
                Registry.SetValue(Uninstall + "CybevexTest7z", "InstallLocation", @"C:\Program Files\7-Zip\");
                Registry.SetValue(Uninstall32 + "CybevexTestChrome", "DisplayName", "Google Chrome");
                Registry.SetValue(Uninstall + "CybevexTestNoName", "Publisher", "nobody");

                var apps = RegistryHelper.GetInstalledApplications().ToList();
                Assert.Contains("7-Zip 19.00 (x64)", apps);
                Assert.Contains("Google Chrome", apps);
                Assert.DoesNotContain(null, apps);

                var sevenZip = new SevenZip();
                Assert.True(sevenZip.IsInstalled());
                Assert.Equal(@"C:\Program Files\7-Zip\", sevenZip.InstallLocation());
                Assert.Equal(Uninstall32 + "CybevexTestChrome", RegistryHelper.GetInstalledAppRegistrySubKey("Google Chrome"), ignoreCase: true);
                Assert.Null(RegistryHelper.GetInstalledAppRegistrySubKey("Nema"));
            }
        }

        [Fact]
        public void ServicesAreTheWin32ServiceKeys()
        {
            const string services = @"HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Services\";
            using (new RegistryScope(services + "n2n", services + "cybevextestdriver"))
            {
                Registry.SetValue(services + "n2n", "Type", 0x10);
                Registry.SetValue(services + "cybevextestdriver", "Type", 0x1);

                var list = ServiceHelper.ListAllServices().ToList();
                Assert.Contains("n2n", list);
                Assert.DoesNotContain("cybevextestdriver", list);
                Assert.Equal("n2n", N2N.GetServiceDisplayName("n2n"));
                Assert.False(ServiceHelper.StartService(null, 1));
                Assert.False(ServiceHelper.StopService(null, 1));
            }
        }

        [Fact]
        public void IniFileReadsWhatWasWrittenBySection()
        {
            var path = Path.GetTempFileName();
            try
            {
                File.WriteAllLines(path, new[] { "[Calriza]", "SifraStroja=5", "", "[VPN]", "Port=1194" });
                var ini = new IniFile(path);

                ini.Write("Port", "443", "VPN");
                ini.Write("User", "korisnik", "VPN");
                ini.Write("Naziv", "x", "calriza");
                ini.Write("Adresa", "(LOCAL)", "Server");

                Assert.Equal("443", ini.Read("port", "vpn"));
                Assert.Equal("korisnik", ini.Read("User", "VPN"));
                Assert.Equal("5", ini.Read("SifraStroja", "Calriza"));
                Assert.Equal("(LOCAL)", ini.Read("Adresa", "Server"));
                Assert.Equal("", ini.Read("Port", "Calriza"));
                Assert.Equal(new[] { "[Calriza]", "SifraStroja=5", "Naziv=x", "", "[VPN]", "Port=443", "User=korisnik", "[Server]", "Adresa=(LOCAL)" }, File.ReadAllLines(path));
                Assert.Equal("", new IniFile(path + ".nema").Read("Port", "VPN"));
            }
            finally
            {
                File.Delete(path);
            }
        }

        [Fact]
        public void DownloadClientFinishesWithOrWithoutSuccess()
        {
            var folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "cybevex-test-" + Guid.NewGuid())).FullName;
            File.WriteAllBytes(Path.Combine(folder, "setup.exe"), new byte[100000]);
            var target = Path.Combine(folder, "preuzeto.exe");
            try
            {
                using (var server = new LocalWebServer(folder))
                {
                    var ok = new DownloadClient(server.Url + "setup.exe", target);
                    var missing = new DownloadClient(server.Url + "nema.exe", target + ".2");
                    var bad = new DownloadClient("nije adresa", target + ".3");
                    SpinWait.SpinUntil(() => ok.DownloadFinished && missing.DownloadFinished && bad.DownloadFinished, 10000);

                    Assert.True(ok.DownloadSuccessfull);
                    Assert.Equal(100, ok.PercentDone);
                    Assert.Equal(100000, new FileInfo(target).Length);
                    Assert.True(missing.DownloadFinished);
                    Assert.False(missing.DownloadSuccessfull);
                    Assert.IsType<WebException>(missing.Error);
                    Assert.False(File.Exists(target + ".2"));
                    Assert.False(bad.DownloadSuccessfull);
                    Assert.NotNull(bad.Error);
                }
            }
            finally
            {
                Directory.Delete(folder, true);
            }
        }

        [Fact]
        public void StartProcessPassesArgumentsAndWorkingFolder()
        {
            var folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "cybevex-test-" + Guid.NewGuid())).FullName;
            try
            {
                var process = OsUtils.StartProcess("/bin/sh", "-c \"pwd > out.txt; echo $0 >> out.txt\" prvi", folder);
                Assert.True(process.WaitForExit(10000));
                Assert.Equal(new[] { folder, "prvi" }, File.ReadAllLines(Path.Combine(folder, "out.txt")));
            }
            finally
            {
                Directory.Delete(folder, true);
            }
        }

        [Fact]
        public void OsSettingsAreWrittenToTheRegistry()
        {
            const string policies = @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\System";
            const string delivery = @"HKEY_LOCAL_MACHINE\SOFTWARE\Policies\Microsoft\Windows\DeliveryOptimization";
            const string workstation = @"HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Services\LanmanWorkstation\Parameters";
            const string rpc = @"HKEY_LOCAL_MACHINE\SOFTWARE\Policies\Microsoft\Windows NT\Printers\RPC";
            const string print = @"HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Control\Print";
            const string trust = @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\.NETFramework\Security\TrustManager\PromptingLevel";
            const string zone = @"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Internet Settings\ZoneMap\Domains\vendor.example";
            using (new RegistryScope(policies, delivery, workstation, rpc, print, trust, zone))
            {
                OsUtils.DisableUacNotifications();
                OsUtils.DisableP2PUpdates();
                Assert.True(OsUtils.AllowInsecureGuestAuth());
                OsUtils.EnableRpcServerOverNamedPipes();
                OsUtils.EnableRpcClientOverNamedPipes();
                OsUtils.DisableRpcAuth();
                OsUtils.EnableClickOnceTrust();
                OsUtils.SetTrustZone();

                Assert.Equal(0, Registry.GetValue(policies, "ConsentPromptBehaviorAdmin", null));
                Assert.Equal(0, Registry.GetValue(policies, "PromptOnSecureDesktop", null));
                Assert.Equal(0, Registry.GetValue(delivery, "DODownloadMode", null));
                Assert.Equal(1, Registry.GetValue(workstation, "AllowInsecureGuestAuth", null));
                Assert.Equal(7, Registry.GetValue(rpc, "RpcProtocols", null));
                Assert.Equal(1, Registry.GetValue(rpc, "RpcUseNamedPipeProtocol", null));
                Assert.Equal(0, Registry.GetValue(print, "RpcAuthnLevelPrivacyEnabled", null));
                Assert.Equal("Enabled", Registry.GetValue(trust, "Internet", null));
                Assert.Equal(2, Registry.GetValue(zone, "https", null));
            }
        }

        [Fact]
        public void RestartPendingAndOsVersionAreReadFromTheRegistry()
        {
            const string sessionManager = @"HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Control\Session Manager";
            const string currentVersion = @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows NT\CurrentVersion";
            using (new RegistryScope(sessionManager, currentVersion))
            {
                Registry.SetValue(sessionManager, "PendingFileRenameOperations", new[] { "" }, RegistryValueKind.MultiString);
                Assert.False(OsUtils.GetRestartPending());
                Registry.SetValue(sessionManager, "PendingFileRenameOperations", new[] { @"\??\C:\a.tmp", "" }, RegistryValueKind.MultiString);
                Assert.True(OsUtils.GetRestartPending());

                Registry.SetValue(currentVersion, "ProductName", "Windows 10 Pro");
                Registry.SetValue(currentVersion, "CurrentVersion", "6.3");
                Registry.SetValue(currentVersion, "CurrentBuildNumber", "19045");
                Registry.SetValue(currentVersion, "CurrentMajorVersionNumber", 10);
                Registry.SetValue(currentVersion, "CurrentMinorVersionNumber", 0);
                Assert.Equal(new System.Collections.Generic.KeyValuePair<string, string>("Windows 10 Pro", "10.0.19045"), OsUtils.GetOsVersionAndCaption());

                using (var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion", true))
                {
                    key.DeleteValue("CurrentMajorVersionNumber");
                    key.DeleteValue("CurrentMinorVersionNumber");
                    key.SetValue("CurrentVersion", "6.1");
                    key.SetValue("CurrentBuildNumber", "7601");
                }
                Assert.Equal("6.1.7601", OsUtils.GetOsVersionAndCaption().Value);
            }
        }

        [Fact]
        public void TcpPortsAreSeenOpenOnlyWhileSomethingListens()
        {
            var listener = new System.Net.Sockets.TcpListener(IPAddress.IPv6Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            Assert.False(NetworkUtils.IsLocalTcpPortAvailable(port));
            Assert.True(NetworkUtils.IsRemoteTcpPortOpen("::1", port, 2000));
            listener.Stop();
            Assert.False(NetworkUtils.IsRemoteTcpPortOpen("::1", port, 2000));
        }
    }
}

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

            Assert.Equal("http://downloads.example/setup/exe/7z-test-x64.exe", FileLocations.SevenZipSetupLocation(options));

            File.WriteAllText(onShare, "");
            Assert.Equal(onShare, FileLocations.SevenZipSetupLocation(options));

            File.WriteAllText(inDownload, "");
            Assert.Equal(inDownload, FileLocations.SevenZipSetupLocation(options));

            options.WebUrl = "http://setup-server.example/files/exe/";
            options.SevenZipx64Exe = "7z-other.exe";
            Assert.Equal("http://setup-server.example/files/exe/7z-other.exe", FileLocations.SevenZipSetupLocation(options));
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

            Assert.True(CalrizaIniFile.SetSifraStroja(12));
            Assert.Equal(12, CalrizaIniFile.SifraStroja);
            Assert.Throws<ArgumentOutOfRangeException>(() => CalrizaIniFile.SetSifraStroja(0));
            Assert.Throws<ArgumentOutOfRangeException>(() => CalrizaIniFile.SetSifraIdaljenogStroja(-1));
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

        [Fact]
        public void ConnectedN2NClientsAreListedFromTheEdge()
        {
            using (var edge = new ManagementPort(0) { Community = "calriza" })
            {
                edge.Peers.Add(new Peer { IP4Address = "10.64.0.5/24", MacAddress = "02:00:00:00:00:05", SockAddress = "127.0.0.1:50000", Description = "blagajna1" });
                edge.Start();

                var summary = new SummaryLog();
                var log = new TripleLogger(LogManager.GetLogger("n2n"), new ConsoleLog(), summary);
                new N2N(log, new Utils(log)).ListConnectedClients(new N2NOptions { ListClientsManagmentPort = edge.Port });

                var lines = summary.GetSummary();
                Assert.Contains("N2N Community calriza", lines);
                Assert.Contains(lines.Split('\n'), l => l.Contains("blagajna1") && l.Contains("10.64.0.5/24") && l.Contains("02:00:00:00:00:05"));
            }
        }
    }
}

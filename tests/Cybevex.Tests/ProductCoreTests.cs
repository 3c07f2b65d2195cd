using System;
using System.IO;
using System.Linq;
using MachineSetup;
using MachineSetup.Utils;
using Microsoft.Win32;
using Xunit;

namespace Cybevex.Tests
{
    public class ProductCoreTests : IDisposable
    {
        private const string Uninstall = @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\";
        private const string Sql = @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Microsoft SQL Server";
        private const string Sql32 = @"HKEY_LOCAL_MACHINE\SOFTWARE\WOW6432Node\Microsoft\Microsoft SQL Server";
        private const string OpenVpnKey = @"HKEY_LOCAL_MACHINE\SOFTWARE\OpenVPN";
        private const string TeamViewerKey = @"HKEY_LOCAL_MACHINE\SOFTWARE\WOW6432Node\TeamViewer";
        private readonly RegistryScope _registry = new RegistryScope(Uninstall + "CybevexTestProduct", Sql, Sql32, OpenVpnKey, TeamViewerKey);
        private readonly string _folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "cybevex-test-" + Guid.NewGuid())).FullName;

        public void Dispose()
        {
            _registry.Dispose();
            Directory.Delete(_folder, true);
        }

        [Fact]
        public void SqlInstancesAreReadFromBothRegistryViews()
        {
            Registry.SetValue(Sql + @"\Instance Names\SQL", "MSSQLSERVER", "MSSQL16.MSSQLSERVER");
            Registry.SetValue(Sql32 + @"\Instance Names\SQL", "SQLEXPRESS", "MSSQL10_50.SQLEXPRESS");
            Registry.SetValue(Sql32 + @"\MSSQL10_50.SQLEXPRESS\Setup", "Version", "10.50.1600.1");
            Registry.SetValue(Sql32 + @"\MSSQL10_50.SQLEXPRESS\Setup", "Edition", "Express Edition");
            Registry.SetValue(Sql32 + @"\MSSQL10_50.SQLEXPRESS\Setup", "SQLDataRoot", @"C:\SQL\MSSQL");
            Registry.SetValue(Sql32 + @"\MSSQL10_50.SQLEXPRESS\Setup", "SQLBinRoot", @"C:\SQL\MSSQL\Binn");
            Registry.SetValue(Sql32 + @"\MSSQL10_50.SQLEXPRESS\MSSQLServer", "BackupDirectory", @"C:\SQL\Backup");
            Registry.SetValue(Sql32 + @"\MSSQL10_50.SQLEXPRESS\MSSQLServer\SuperSocketNetLib\Tcp\IPAll", "TcpPort", "");
            Registry.SetValue(Sql32 + @"\MSSQL10_50.SQLEXPRESS\MSSQLServer\SuperSocketNetLib\Tcp\IPAll", "TcpDynamicPorts", "49172");

            Assert.Equal(new[] { "MSSQLSERVER", "SQLEXPRESS" }, SqlServer.GetLocalSqlInstances().OrderBy(x => x));

            var express = new SqlServer("sqlexpress");
            Assert.True(express.IsInstalled());
            Assert.False(new SqlServer("OSTALO").IsInstalled());
            Assert.StartsWith("10.5", express.Version());
            Assert.Equal("Express Edition", express.Edition());
            Assert.Equal(Path.Combine(@"C:\SQL\MSSQL", "DATA"), express.DefaultData());
            Assert.Equal(@"C:\SQL\Backup", express.BackupDirectory());
            Assert.Equal(Path.Combine(@"C:\SQL\MSSQL\Binn", "sqlservr.exe"), express.InstallLocation());
            Assert.Null(express.TcpPort());
            Assert.Equal(49172, express.TcpDynamicPorts());

            express.SetTcpPort(1433);
            Assert.Equal(1433, express.TcpPort());
            Assert.Null(express.TcpDynamicPorts());
            Assert.Null(new SqlServer("MSSQLSERVER").TcpPort());

            Registry.SetValue(Sql32 + @"\MSSQL10_50.SQLEXPRESS\MSSQLServer", "DefaultData", @"D:\Baze");
            Assert.Equal(@"D:\Baze", express.DefaultData());
        }

        [Fact]
        public void OpenVpnFoldersComeFromItsRegistryKey()
        {
            Assert.Null(OpenVpn.InstallLocation());
            Assert.Null(OpenVpn.KeysDir());

            Registry.SetValue(OpenVpnKey, "", _folder);
            Registry.SetValue(OpenVpnKey, "config_dir", Path.Combine(_folder, "config"));
            Registry.SetValue(OpenVpnKey, "exe_path", Path.Combine(_folder, "bin", "openvpn.exe"));

            Assert.Equal(_folder, OpenVpn.InstallLocation());
            Assert.Equal(Path.Combine(_folder, "config"), OpenVpn.ConfigDir());
            Assert.Equal(Path.Combine(_folder, "bin"), OpenVpn.BinDir());
            Assert.Null(OpenVpn.EasyRsaDir());

            Directory.CreateDirectory(Path.Combine(_folder, "easy-rsa", "keys"));
            Assert.Equal(Path.Combine(_folder, "easy-rsa"), OpenVpn.EasyRsaDir());
            Assert.Equal(Path.Combine(_folder, "easy-rsa", "keys"), OpenVpn.KeysDir());
        }

        [Fact]
        public void TeamViewerIdAndProgramPath()
        {
            var teamViewer = new TeamViewer();
            Assert.Equal(0L, teamViewer.GetTeamViewerId());
            Assert.Null(teamViewer.GetExecutablePath());

            Registry.SetValue(TeamViewerKey, "ClientID", unchecked((int)3000000000), RegistryValueKind.DWord);
            Registry.SetValue(TeamViewerKey, "InstallationDirectory", _folder);
            Assert.Equal(3000000000L, teamViewer.GetTeamViewerId());
            Assert.Null(teamViewer.GetExecutablePath());

            File.WriteAllText(Path.Combine(_folder, "TeamViewer.exe"), "");
            Assert.Equal(Path.Combine(_folder, "TeamViewer.exe"), teamViewer.GetExecutablePath());
        }

        [Fact]
        public void UltraVncSettersWriteItsIniFile()
        {
            var vnc = new UltraVnc();
            Assert.False(vnc.SetPortNumber(5900));

            Registry.SetValue(Uninstall + "CybevexTestProduct", "DisplayName", "UltraVnc");
            Registry.SetValue(Uninstall + "CybevexTestProduct", "InstallLocation", _folder);

            Assert.True(vnc.SetAllowLoopback(true));
            Assert.True(vnc.SetFileTransferEnabled(false));
            Assert.True(vnc.SetAutoPortSelect(false));
            Assert.True(vnc.SetPortNumber(5901));
            Assert.True(vnc.SetInputsEnabled(true));
            Assert.True(vnc.SetRemoveAero(true));
            Assert.True(vnc.SetRemoveWallpaper(false));
            Assert.True(vnc.SetPassword("tajna"));

            var ini = new IniFile(Path.Combine(_folder, "ultravnc.ini"));
            Assert.Equal(new[] { "1", "0", "0", "5901", "1", "1", "0" },
                new[] { "AllowLoopback", "FileTransferEnabled", "AutoPortSelect", "PortNumber", "InputsEnabled", "RemoveAero", "RemoveWallpaper" }.Select(k => ini.Read(k, "admin")));
            // The DES bytes, then their checksum: their sum, mod 256.
            var passwd = ini.Read("passwd", "ultravnc");
            var bytes = Enumerable.Range(0, 9).Select(i => Convert.ToInt32(passwd.Substring(2 * i, 2), 16)).ToList();
            Assert.Equal(18, passwd.Length);
            Assert.Equal(bytes.Take(8).Sum() % 256, bytes[8]);
            Assert.True(vnc.SetPassword("druga"));
            Assert.NotEqual(passwd, ini.Read("passwd", "ultravnc"));
        }
    }
}

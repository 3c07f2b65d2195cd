using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using log4net;
using MachineSetup.Utils;

namespace MachineSetup {
    /// <summary>
    /// UltraVNC server: the Add/Remove entry, the uvnc_service service and the settings in
    /// ultravnc.ini of the install folder. Each setter answers whether the value reads back.
    /// </summary>
    public class UltraVnc : IApplicationBase, IService {
        private static readonly ILog Log = Globals.Log;
        private const string ServiceName = "uvnc_service";
        private const string Admin = "admin";
        // The fixed DES key of VNC passwords, in the bit order of a standard DES implementation.
        private static readonly byte[] VncPasswordKey = { 0xE8, 0x4A, 0xD6, 0x60, 0xC4, 0x72, 0x1A, 0xE0 };

        public bool Install(string path, string parameters = null) {
            if (path == null) throw new ArgumentNullException(nameof(path));
            Log.InfoFormat("Starting install of {0}", path);
            if (parameters != null) Log.InfoFormat("Parameters: {0}", parameters);
            var process = OsUtils.StartProcess(path, parameters);
            process.WaitForExit();
            Log.DebugFormat("Process exit code is {0} ", process.ExitCode);

            if (this.IsInstalled()) {
                Log.InfoFormat("UltraVnc is installed");
                return true;
            }

            Log.WarnFormat("Install of {0} was NOT sucessfull", path);
            return false;
        }

        public string GetInstalledDisplayName() {
            return RegistryHelper.GetInstalledApplications().FirstOrDefault(x => x.ToLower().StartsWith("ultravnc"));
        }

        public string GetServiceDisplayName() {
            return ServiceHelper.ListAllServices().FirstOrDefault(x => string.Equals(x, ServiceName, StringComparison.OrdinalIgnoreCase));
        }

        private bool SetValue(string section, string key, string value) {
            var installLocation = this.InstallLocation();
            if (installLocation == null) return false;

            var ini = new IniFile(System.IO.Path.Combine(installLocation, "ultravnc.ini"));
            ini.Write(key, value, section);
            return ini.Read(key, section) == value;
        }

        private bool SetValue(string key, bool value) {
            return SetValue(Admin, key, value ? "1" : "0");
        }

        public bool SetAllowLoopback(bool allow) { return SetValue("AllowLoopback", allow); }
        public bool SetFileTransferEnabled(bool enabled) { return SetValue("FileTransferEnabled", enabled); }
        public bool SetAutoPortSelect(bool autoPort) { return SetValue("AutoPortSelect", autoPort); }
        public bool SetInputsEnabled(bool enabled) { return SetValue("InputsEnabled", enabled); }
        public bool SetRemoveAero(bool remove) { return SetValue("RemoveAero", remove); }
        public bool SetRemoveWallpaper(bool remove) { return SetValue("RemoveWallpaper", remove); }
        public bool SetPortNumber(int port) { return SetValue(Admin, "PortNumber", port.ToString()); }

        /// <summary>
        /// The VNC password (up to 8 characters), stored DES-encrypted as UltraVNC does: a Windows
        /// profile struct, the 8 bytes and their checksum (their sum, mod 256).
        /// </summary>
        public bool SetPassword(string password) {
            var plain = new byte[8];
            Encoding.ASCII.GetBytes(password ?? string.Empty, 0, Math.Min(8, (password ?? string.Empty).Length), plain, 0);
            using (var des = DES.Create()) {
                des.Mode = CipherMode.ECB;
                des.Padding = PaddingMode.None;
                des.Key = VncPasswordKey;
                var encrypted = des.CreateEncryptor().TransformFinalBlock(plain, 0, plain.Length);
                return SetValue("ultravnc", "passwd", BitConverter.ToString(encrypted).Replace("-", string.Empty) + (encrypted.Sum(b => b) % 256).ToString("X2"));
            }
        }
    }
}

/*
 * Reads and writes a fixed set of settings in one ini file, whose path comes from
 * FileLocations.CalrizaIniFileLocation. One IniFile instance is created lazily and reused by every
 * getter and setter. Getters trim text values and return null instead of throwing for missing or
 * unparsable numbers and protocols. Setters check their argument and then call UpdateIni.
 * UpdateIni creates the file when it is absent, writes the value and reads it back to report
 * whether the write held.
 */
using System;
using MachineSetup.Utils;

namespace Calriza.MachineSetup
{
public static class CalrizaIniFile
{
    /// <summary>
    /// Lock object taken while the shared IniFile instance is created.
    /// </summary>
    private static readonly object Locker = new object();
        private static IniFile _ini;
    /// <summary>
    /// Returns the cached IniFile and creates it on first use. The path is read only at creation,
    /// so a later change to the location is not seen by this instance.
    /// </summary>
    private static IniFile IniFile()
    {
        if (_ini == null)
        {
            lock (Locker)
            {
                _ini = new IniFile(FileLocations.CalrizaIniFileLocation());
            }
        }

        return _ini;
    }

    public static bool UpdateIni(string section, string key, string value)
    {
        if (section == null) throw new ArgumentNullException(nameof(section));
        if (key == null) throw new ArgumentNullException(nameof(key));

        var iniFileName = FileLocations.CalrizaIniFileLocation();
        // An empty file, and its folder, are created before the first write on a machine that has
        // no ini file yet.
        if (!System.IO.File.Exists(iniFileName))
        {
            System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(iniFileName));
            System.IO.File.WriteAllText(iniFileName, string.Empty);
        }

        Globals.Log.DebugFormat("Ažuriram ini {0}", iniFileName);
        Globals.Log.DebugFormat("Zapisujem vrijednost {0} za ključ {1}", key, value);
        IniFile().Write(key, value, section);

        // Success means the value read back equals the written string exactly; for example,
        // writing "42" and reading "42" gives true. Any mismatch is logged as an error and gives
        // false.
        var ret = IniFile().Read(key, section) == value;

        if (ret)
        {
            Globals.Log.DebugFormat("Ini datoteka {0} uspješno ažurirana", iniFileName);
            return true;
        }

        Globals.Log.ErrorFormat("Zapisivanje {0}:{1} u  ini datoteku {2} neuspješno!", key, value, iniFileName);
        return false;
    }

    /// <summary>
    /// Stores true as "1" and false as "0" through the string overload, so the same read-back check
    /// applies.
    /// </summary>
    public static bool UpdateIni(string section, string key, bool value)
    {
        return UpdateIni(section, key, value ? "1" : "0");
    }

    /// <summary>
    /// Returns null for a missing, empty or non-integer value. Whitespace is trimmed before
    /// parsing, so " 12 " gives 12 and "12a" gives null.
    /// </summary>
    private static int? ReadNumeric(string key, string section = null)
    {
        string rez = IniFile().Read(key, section);
        if (string.IsNullOrEmpty(rez)) return null;
        if (int.TryParse(rez.Trim(), out var ret))
            return ret;
        return null;
    }

    /// <summary>
    /// Each of these numeric getters reads the file again on every access rather than caching the
    /// value.
    /// </summary>
    public static int? SifraStroja => ReadNumeric("SifraStroja", "Calriza");
    public static int? SifraUdaljenogStroja => ReadNumeric("SifraUdaljenogStroja", "VPN");

    public static string VpnUser => IniFile().Read("User", "VPN")?.Trim();
    public static VpnProtokol? Protokol
    {
        get
        {
            // The null-conditional Trim lets a null from Read fall through to the empty check
            // below.
            string rez = IniFile().Read("Protokol", "VPN")?.Trim();
            if (string.IsNullOrEmpty(rez)) return null;
            // Comparison is made on the lowercased text against the enum names, so "UDP" or "Udp"
            // gives udp. Any other text gives null.
            if (rez.ToLower() == VpnProtokol.udp.ToString()) return VpnProtokol.udp;
            if (rez.ToLower() == VpnProtokol.tcp.ToString()) return VpnProtokol.tcp;
            return null;
        }
    }

    public static int? VpnPort => ReadNumeric("Port", "VPN");
    /// <summary>
    /// Text getters return the trimmed value, or null when Read returns null.
    /// </summary>
    public static string Server => IniFile().Read("Adresa", "Server")?.Trim();
    public static string FolderZaZastitu => IniFile().Read("FolderZaZastitu", "Server")?.Trim();
    public static string FolderZaZipZastitu => IniFile().Read("FolderZaZipZastitu", "Server")?.Trim();
    public static string ServerCjenik => IniFile().Read("ServerCjenik", "Kasa")?.Trim();

    public static bool SetServer(string server)
    {
        if (server == null) throw new ArgumentNullException(nameof(server));
        return UpdateIni("Server", "Adresa", server);
    }

    public static bool SetSifraStroja(int sifraStroja)
    {
        // Only positive codes are accepted; 0 or a negative value throws before anything is
        // written.
        if (!(sifraStroja>0)) throw new ArgumentOutOfRangeException(nameof(sifraStroja));
        return UpdateIni("Calriza", "SifraStroja", sifraStroja.ToString());
    }
    public static bool SetSifraUdaljenogStroja(int sifraUdaljenogStroja)
    {
        // Unlike SetSifraStroja, zero is accepted here; only negative values throw.
        if (sifraUdaljenogStroja<0) throw new ArgumentOutOfRangeException(nameof(sifraUdaljenogStroja));

        return UpdateIni("VPN", "SifraUdaljenogStroja", sifraUdaljenogStroja.ToString());
    }

    public static bool SetVpnUser(string user)
    {
        if (user == null) throw new ArgumentNullException(nameof(user));

        return UpdateIni("VPN", "User", user);
    }

    public static bool SetVpnProtokol(VpnProtokol protokol)
    {
       // Writes the enum member name, which the Protokol getter matches back case-insensitively.
       return UpdateIni("VPN", "Protokol", protokol.ToString());
    }
    public static bool SetVpnPort(int port)
    {
        // Zero is accepted; only negative ports throw.
        if (port<0) throw new ArgumentOutOfRangeException(nameof(port));

        return UpdateIni("VPN", "Port", port.ToString());
    }

    public static bool SetFolderZaZastitu(string path)
    {
        if (path == null) throw new ArgumentNullException(nameof(path));

        return UpdateIni("Server", "FolderZaZastitu", path);
    }
    public static bool SetFolderZaZipZastitu(string path)
    {
        if (path == null) throw new ArgumentNullException(nameof(path));

        return UpdateIni("Server", "FolderZaZipZastitu", path);
    }

    public static bool SetServerCjenik(string hostname)
    {
        if (hostname == null) throw new ArgumentNullException(nameof(hostname));

        return UpdateIni("Kasa", "ServerCjenik", hostname);
    }
}
}

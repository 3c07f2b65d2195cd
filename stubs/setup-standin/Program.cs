// Stand-in for the products' setup programs. Copied under a product's setup file name and started
// with that product's arguments, it leaves what that setup leaves and the code checks afterwards,
// as the section of that file name in setups.ini beside it describes. "--as <section>" applies a
// section by name (the run script lays the Windows base this way); a section "<file name> <first
// argument>" is taken before the file name's own. In an entry, {/NAME} stands for the value of the
// argument /NAME=value or /NAME:value. Where the code copies the stand-in on its own (nssm), no
// setups.ini lies beside it: the file SETUPS_INI names is read then.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading;
using Microsoft.Win32;

namespace SetupStandin
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            var self = new Uri(Assembly.GetEntryAssembly().CodeBase).LocalPath;
            var section = args.Length > 1 && args[0] == "--as" ? args[1] : Path.GetFileName(self);
            var data = Path.Combine(Path.GetDirectoryName(self), "setups.ini");
            if (!File.Exists(data)) data = Environment.GetEnvironmentVariable("SETUPS_INI") ?? data;

            var all = File.ReadAllLines(data).Select(l => l.Trim()).ToList();
            if (args.Length > 0 && all.Contains("[" + section + " " + args[0] + "]", StringComparer.OrdinalIgnoreCase))
                section += " " + args[0];
            var lines = all.SkipWhile(l => !string.Equals(l, "[" + section + "]", StringComparison.OrdinalIgnoreCase)).ToList();
            if (lines.Count == 0)
            {
                Console.Error.WriteLine("{0}: no section [{1}] in {2}", Path.GetFileName(self), section, data);
                return 1603;
            }

            Console.Error.WriteLine("{0} {1}", Path.GetFileName(self), string.Join(" ", args));
            foreach (var line in lines.Skip(1).TakeWhile(l => !l.StartsWith("[")).Where(l => l.Length > 0 && !l.StartsWith(";")))
            {
                var key = line.Substring(0, line.IndexOf('=')).Trim();
                var entry = Regex.Replace(line.Substring(line.IndexOf('=') + 1).Trim(), @"\{(/\w+)\}", m =>
                    args.Where(a => a.StartsWith(m.Groups[1].Value + "=", StringComparison.OrdinalIgnoreCase) || a.StartsWith(m.Groups[1].Value + ":", StringComparison.OrdinalIgnoreCase))
                        .Select(a => a.Substring(m.Groups[1].Value.Length + 1).Trim('"')).FirstOrDefault() ?? string.Empty);
                // SQL Server names the default instance's service MSSQLSERVER, a named one's MSSQL$<name>.
                var parts = Environment.ExpandEnvironmentVariables(entry).Replace("MSSQL$MSSQLSERVER", "MSSQLSERVER").Split('|');
                var path = parts[0].Replace('\\', Path.DirectorySeparatorChar);
                switch (key)
                {
                    case "uninstall":
                        var uninstallKey = @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\" + parts[0];
                        Registry.SetValue(uninstallKey, "DisplayName", parts[1]);
                        if (parts.Length > 2)
                            Registry.SetValue(uninstallKey, "InstallLocation", parts[2]);
                        break;
                    case "value":
                        var typed = parts[2].Split(new[] { ':' }, 2);
                        if (typed[0] == "dword")
                            Registry.SetValue(parts[0], parts[1], int.Parse(typed[1]), RegistryValueKind.DWord);
                        else
                            Registry.SetValue(parts[0], parts[1], typed[1]);
                        break;
                    case "print":
                        // The quoted value of the first of the keys (key = 'value') that the file holds.
                        var file = File.Exists(path) ? File.ReadAllLines(path) : new string[0];
                        Console.WriteLine(parts.Skip(1).SelectMany(k => file.Select(l => Regex.Match(l, @"^\s*" + Regex.Escape(k) + @"\s*=\s*'(.*)'")))
                            .FirstOrDefault(m => m.Success)?.Groups[1].Value);
                        break;
                    case "keep":
                        // A program with a window stays open until it is ended.
                        Thread.Sleep(Timeout.Infinite);
                        break;
                    case "service":
                        // The setup starts the service: the services stand-in keeps the running ones there.
                        File.AppendAllLines(Path.Combine(Environment.GetEnvironmentVariable("HOME"), "services-running"), new[] { parts[0] });
                        break;
                    case "file":
                    case "copy":
                        if (Path.GetDirectoryName(path) != string.Empty)
                            Directory.CreateDirectory(Path.GetDirectoryName(path));
                        if (key == "file")
                            File.WriteAllText(path, parts.Length > 1 ? parts[1] + Environment.NewLine : string.Empty);
                        else if (Path.GetFullPath(path) != self)
                        {
                            // The copy runs as a stand-in too, with this data beside it.
                            File.Copy(self, path, true);
                            File.Copy(data, Path.Combine(Path.GetDirectoryName(Path.GetFullPath(path)), "setups.ini"), true);
                        }
                        // Mono here finds a path on a drive (C:\...) as one name in the current folder, but opens
                        // it through folders of those names: the file lies in the folders, the name links to it.
                        if (Regex.IsMatch(parts[0], @"^[A-Za-z]:\\"))
                            symlink(path, parts[0]);
                        break;
                }
            }
            return 0;
        }

        [DllImport("libc")]
        private static extern int symlink(string target, string linkPath);
    }
}

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace MachineSetup.Utils
{
    /// <summary>
    /// An ini file of [sections] and key=value lines, read and written as Windows' profile calls
    /// do: names without regard to case, the file in the system's code page.
    /// </summary>
    public class IniFile
    {
        private readonly string _path;

        public IniFile(string path)
        {
            _path = path;
        }

        /// <summary>
        /// The key's value in the section; empty when the file, section or key is missing.
        /// </summary>
        public string Read(string key, string section)
        {
            var lines = Lines();
            var index = Find(lines, key, section);
            return index < 0 ? string.Empty : lines[index].Substring(lines[index].IndexOf('=') + 1).Trim();
        }

        public void Write(string key, string value, string section)
        {
            var lines = Lines();
            var index = Find(lines, key, section);
            var line = key + "=" + value;

            if (index >= 0)
                lines[index] = line;
            else
            {
                var start = lines.FindIndex(l => IsSection(l, section));
                if (start < 0)
                {
                    lines.Add("[" + section + "]");
                    lines.Add(line);
                }
                else
                {
                    var end = lines.FindIndex(start + 1, l => l.TrimStart().StartsWith("["));
                    if (end < 0) end = lines.Count;
                    while (end > start + 1 && lines[end - 1].Trim().Length == 0) end--;
                    lines.Insert(end, line);
                }
            }

            File.WriteAllLines(_path, lines, Encoding.Default);
        }

        private List<string> Lines()
        {
            return File.Exists(_path) ? File.ReadAllLines(_path, Encoding.Default).ToList() : new List<string>();
        }

        private static bool IsSection(string line, string section)
        {
            line = line.Trim();
            return line.StartsWith("[") && line.EndsWith("]") &&
                   string.Equals(line.Substring(1, line.Length - 2).Trim(), section, StringComparison.OrdinalIgnoreCase);
        }

        private static int Find(List<string> lines, string key, string section)
        {
            var inSection = false;
            for (var i = 0; i < lines.Count; i++)
            {
                var line = lines[i].Trim();
                if (line.StartsWith("["))
                    inSection = IsSection(line, section);
                else if (inSection && line.Contains("=") &&
                         string.Equals(line.Substring(0, line.IndexOf('=')).Trim(), key, StringComparison.OrdinalIgnoreCase))
                    return i;
            }
            return -1;
        }
    }
}

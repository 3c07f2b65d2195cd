using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Win32;

namespace Cybevex.Tests
{
    /// <summary>
    /// Puts the given registry keys back as they were when the test ends: values restored, added
    /// values and keys deleted.
    /// </summary>
    public sealed class RegistryScope : IDisposable
    {
        private readonly List<Action> _restore = new List<Action>();

        public RegistryScope(params string[] keys)
        {
            foreach (var fullName in keys)
            {
                var hive = fullName.StartsWith("HKEY_CURRENT_USER") ? Registry.CurrentUser : Registry.LocalMachine;
                var path = fullName.Substring(fullName.IndexOf('\\') + 1);

                // The topmost missing key is deleted whole; an existing one gets its values back.
                var parts = path.Split('\\');
                var missing = Enumerable.Range(1, parts.Length).Select(n => string.Join("\\", parts.Take(n)))
                    .FirstOrDefault(p => { using (var k = hive.OpenSubKey(p)) return k == null; });
                if (missing != null)
                {
                    _restore.Add(() => hive.DeleteSubKeyTree(missing, false));
                    continue;
                }

                using (var key = hive.OpenSubKey(path))
                {
                    var values = key.GetValueNames().ToDictionary(n => n, n => Tuple.Create(key.GetValue(n), key.GetValueKind(n)));
                    _restore.Add(() =>
                    {
                        using (var k = hive.OpenSubKey(path, true))
                        {
                            foreach (var name in k.GetValueNames().Where(n => !values.ContainsKey(n)))
                                k.DeleteValue(name);
                            foreach (var value in values)
                                k.SetValue(value.Key, value.Value.Item1, value.Value.Item2);
                        }
                    });
                }
            }
        }

        public void Dispose()
        {
            _restore.ForEach(a => a());
        }
    }
}

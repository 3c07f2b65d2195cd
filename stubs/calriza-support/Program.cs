// Stand-in for Calriza.Sys.SupportStarter.exe, deployed like any Calriza file. Started, it leaves
// the support service running (itself with --service) and exits. The service answers the
// "calriza" named pipe: it introduces itself as "Calriza Support" and answers "machineguidid" with
// this machine's GUID. Each message is a two-byte big-endian length and UTF-16LE text.
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Reflection;
using System.Text;
using Microsoft.Win32;

namespace CalrizaSupport
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            if (args.Length == 0 || args[0] != "--service")
            {
                var self = new Uri(Assembly.GetEntryAssembly().CodeBase).LocalPath;
                Process.Start(new ProcessStartInfo(self, "--service") { UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(self) });
                return;
            }

            while (true)
            {
                using (var pipe = new NamedPipeServerStream("calriza", PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances))
                {
                    pipe.WaitForConnection();
                    try
                    {
                        Write(pipe, "Calriza Support");
                        if (Read(pipe) == "machineguidid")
                            Write(pipe, MachineGuid());
                    }
                    catch (IOException)
                    {
                    }
                }
            }
        }

        /// <summary>
        /// Windows keeps it in the registry; elsewhere the system's machine id stands for it.
        /// </summary>
        private static string MachineGuid()
        {
            var guid = Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Cryptography", "MachineGuid", null) as string;
            return guid ?? new Guid(File.ReadAllText("/etc/machine-id").Trim()).ToString();
        }

        private static string Read(Stream stream)
        {
            var length = stream.ReadByte() * 256 + stream.ReadByte();
            var buffer = new byte[length];
            for (var read = 0; read < length;)
                read += stream.Read(buffer, read, length - read);
            return Encoding.Unicode.GetString(buffer);
        }

        private static void Write(Stream stream, string text)
        {
            var buffer = Encoding.Unicode.GetBytes(text);
            stream.WriteByte((byte)(buffer.Length / 256));
            stream.WriteByte((byte)(buffer.Length & 255));
            stream.Write(buffer, 0, buffer.Length);
            stream.Flush();
        }
    }
}

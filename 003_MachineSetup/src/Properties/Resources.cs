using System.IO;

namespace MachineSetup.Properties
{
    /// <summary>
    /// Resources embedded by the project file: log4netconfig is ../log4net.config, the log4net
    /// configuration that MachineSetup, Calriza.MachineSetup and Cybevex load by default.
    /// </summary>
    public static class Resources
    {
        public static byte[] log4netconfig
        {
            get
            {
                using (var stream = new MemoryStream())
                {
                    typeof(Resources).Assembly.GetManifestResourceStream("log4netconfig").CopyTo(stream);
                    return stream.ToArray();
                }
            }
        }
    }
}

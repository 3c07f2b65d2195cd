using System.IO;

namespace Cybevex.Properties
{
    /// <summary>
    /// Resources embedded by the project file: log4netconfig is the shared log4net.config.
    /// </summary>
    internal static class Resources
    {
        internal static byte[] log4netconfig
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

using System.IO;

namespace Calriza.MachineSetup.Properties
{
    /// <summary>
    /// The library's resources: the log4net configuration that MachineSetup embeds, and the SQL
    /// scripts of Sql/, embedded by the project file.
    /// </summary>
    internal static class Resources
    {
        internal static byte[] log4netconfig => global::MachineSetup.Properties.Resources.log4netconfig;

        internal static string sqlDbInfo => Script("sqlDbInfo");
        internal static string sqlSifraServera => Script("sqlSifraServera");
        internal static string sqlSifraServeraUpsert => Script("sqlSifraServeraUpsert");

        private static string Script(string name)
        {
            using (var reader = new StreamReader(typeof(Resources).Assembly.GetManifestResourceStream(name)))
                return reader.ReadToEnd();
        }
    }
}

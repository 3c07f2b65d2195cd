/*
 * Process-wide folder and share settings kept in static properties. The static constructor sets
 * them once before first use, and any later assignment replaces a default for the rest of the
 * process.
 */
namespace Calriza.MachineSetup
{
    public static class DirectoryOptions
    {
        static DirectoryOptions()
        {
            // If the SourcesRoot key is absent, AppSettings returns null and ?? keeps the default
            // assigned here.
            SourcesRoot = @"\\192.168.5.32\Visual\Cybevex";
            // The program's configuration file (appSettings) may point it elsewhere.
            SourcesRoot = System.Configuration.ConfigurationManager.AppSettings["SourcesRoot"] ?? SourcesRoot;

            // Holds the literal %TEMP% token; nothing in this class expands it.
            DownloadRoot = @"%TEMP%\Cybevex";

            ConfigurationSubDirectory = "configuration";

            SqlScriptsSubDirectory = "sqlscripts";

            ExeSubDirectory = "exe";

            DeploySubDirectory = "deploy";

            LanShareUsername = "setupuser";
            LanSharePassword = string.Empty;
        }

        public static string SourcesRoot { get; set; }

        public static string DownloadRoot { get; set; }

        public static string ConfigurationSubDirectory { get; set; }

        public static string SqlScriptsSubDirectory { get; set; }

        public static string ExeSubDirectory { get; set; }

        public static string DeploySubDirectory { get; set; }

        public static string LanShareUsername { get; set; }

        public static string LanSharePassword { get; set; }
    }
}

/*
 * Holds process-wide defaults for deployment, the SQL Server connection, web download locations
 * and file names. The static constructor sets them once, and the static setters can change them
 * afterwards. The server address and credentials can be overridden from the application's
 * appSettings. When a key is missing, the built-in address is kept and a credential is left as an
 * empty string.
 */
namespace Calriza.MachineSetup
{
    public static class CalrizaOptions
    {
        static CalrizaOptions()
        {
            // Stored with %PROGRAMFILES% unexpanded, so any reader has to expand the environment
            // variable itself to get a real path.
            DeployTargetDirectory = @"%PROGRAMFILES%\Calriza";
            DeployTargetDirectoryShareName = "Calriza";
            DeployTargetDirectoryShareDescription = "Calriza knjigovodstvo";

            SqlDatabasesDirectory = @"%PROGRAMFILES%\Calriza\Baze";
            // Built-in default, replaced on the next line whenever appSettings supplies a value.
            SqlServerAddress = "192.168.5.32";
            // The program's configuration file (appSettings) may point it elsewhere.
            SqlServerAddress = System.Configuration.ConfigurationManager.AppSettings["SqlServerAddress"] ?? SqlServerAddress;
            // The account and its password are read from the program's configuration file.
            SqlServerUsername = System.Configuration.ConfigurationManager.AppSettings["SqlServerUsername"] ?? string.Empty;
            SqlServerPassword = System.Configuration.ConfigurationManager.AppSettings["SqlServerPassword"] ?? string.Empty;

            DatabaseName = "Calriza";
            // Holds a plain number; no unit is attached to it in this class.
            ConnectTimeOut = 10;

            InstallFilesWebUrl = @"http://setup-server.example/update/datoteke";
            InstallExeWebUrl = @"http://setup-server.example/update/aplikacije";

            // Both are bare names with no directory part.
            ConfigIniFile = "config.ini";
            BackupDirectory = "sql-backup";
   }

   public static string DeployTargetDirectory  { get; set; }

        public static string SqlDatabasesDirectory { get; set; }
        public static string SqlServerAddress { get; set; }
        public static string SqlServerUsername { get; set; }
        public static string SqlServerPassword { get; set; }
        /// <summary>
        /// Not set in the static constructor, so it stays false unless a caller changes it.
        /// </summary>
        public static bool IntegratedSecurity { get; set; }
        public static int ConnectTimeOut { get; set; }

        public static string DatabaseName { get; set; }

        public static string DeployTargetDirectoryShareName { get; set; }
        public static string DeployTargetDirectoryShareDescription { get; set; }
      
        public static string InstallFilesWebUrl { get; set; }
        public static string InstallExeWebUrl { get; set; }

        public static string ConfigIniFile { get; set; }
        public static string BackupDirectory { get; set; }
    }
}

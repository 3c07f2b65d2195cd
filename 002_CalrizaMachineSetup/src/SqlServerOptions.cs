using MachineSetup.Utils;

namespace Calriza.MachineSetup
{
    /// <summary>
    /// Postavke za instalaciju i podešavanje SQL servera
    /// </summary>
    public class SqlServerOptions
    {
        /// <summary>
        /// Backing field for Version. The setter also rewrites the exe names and
        /// SetupConfigurationFile, so always assign through the property.
        /// </summary>
        private SqlServerVersion version;

        /// <summary>
        /// Public konstruktor s defaultnim vrijednostima za instalaciju SQL servera
        /// </summary>
        public SqlServerOptions()
        {
            var is64Bit = OsUtils.Is64BitOperatingSystem();
            // Assigned through the property so that its setter fills SqlServerx86Exe,
            // SqlServerx64Exe and SetupConfigurationFile. A 64-bit OS gets Sql2008R2 and any other
            // OS gets Sql2005.
            Version = is64Bit ? SqlServerVersion.Sql2008R2 : SqlServerVersion.Sql2005; // default je Sql2008R2, ali samo ako je instalacija 64bitna; inače je sql2005          
            WebUrl = "https://downloads.example/setup/exe"; // default web url adresa na kojoj se nalaze instalacije
            SetupConfigurationFileWebUrl = "https://downloads.example/setup/configuration"; // default web url konfiguracije za ini
            SqlScriptsWebUrl = "https://downloads.example/setup/sqlscripts"; // default web url sql skripti
            // {0} is a format placeholder for the configuration file path. The quotes keep a path
            // containing spaces as one argument.
            SetupCommandLineParameters = "/CONFIGURATIONFILE=\"{0}\"";
            ScriptsIndexFile = "scripts.txt";
            Password = null;
            // Scripts run after install by default; the list comes from ScriptsIndexFile under
            // SqlScriptsWebUrl.
            ExecuteScripts = true;
            InstanceName = null; // default je null
            SetPublicDatabaseDirectory = false; // da li će se napraviti public database directory
            SifraServera = null; // default je null
            // Set whatever Version is; per its description it is not used for SQL 2008 R2.
            // PerformMigration is not set here, so it starts false.
            UninstallConfigurationFile = "Sql2008Uninstall.ini";
        }         

        /// <summary>
        /// Naziv 32-bitnog exe-a koji se nalazi na weburlu
        /// </summary>
        public string SqlServerx86Exe { get; set; }

        /// <summary>
        /// Naziv 64-bitnog exe-a koji se nalazi na weburlu
        /// </summary>
        public string SqlServerx64Exe { get; set; }

        /// <summary>
        /// Adresa weba preko koje će se skinuti setup fileovi
        /// </summary>
        public string WebUrl { get; set; }

        /// <summary>
        /// Adresa weba preko koje će se skinuti ini file
        /// </summary>
        public string SetupConfigurationFileWebUrl { get; set; }

        /// <summary>
        /// Adresa weba preko koje će se skinuti sql skripte
        /// </summary>
        public string SqlScriptsWebUrl { get; set; }

        /// <summary>
        /// Ini file koji se predaje setup.exe-u za instalaciju
        /// </summary>
        public string SetupConfigurationFile { get; set; }

        /// <summary>
        /// Lokacija indeksnog filea u kojem su popisane sql skripte koje je potrebno izvršiti
        /// </summary>
        public string ScriptsIndexFile { get; set; }

        /// <summary>
        /// Password za sql
        /// </summary>
        public string Password { get; set; }

        /// <summary>
        /// Da li će nakon instalacije izvršiti sql skripte
        /// </summary>
        public bool ExecuteScripts { get; set; }

        /// <summary>
        /// Parametri koji se predaju sql setup-u
        /// </summary>
        public string SetupCommandLineParameters { get; set; }

        /// <summary>
        /// bazni naziv instance
        /// </summary>
        public string InstanceName { get; set; }

        /// <summary>
        /// da li se public database directory polje podešava na značajku
        /// </summary>
        public bool SetPublicDatabaseDirectory { get; set; }

        /// <summary>
        /// Šifra servera (audituje se)
        /// </summary>
        public int? SifraServera { get; set; }

        /// <summary>
        /// Verzija sql servera koja će se instalirati
        /// </summary>
        public SqlServerVersion Version
        {
            get { return version; }
            set
            {
                version = value;
                // Every version other than Sql2008R2 takes the else branch. Each assignment of
                // Version overwrites custom exe names and the ini file, so set Version first and
                // custom names afterwards.
                if (version == SqlServerVersion.Sql2008R2)
                {
                    SqlServerx64Exe = "SQLEXPRWT_x86_ENU.exe"; // default 64-bitnog sql exe-a se treba nalaziti na weburlu
                    SqlServerx86Exe = "SQLEXPRWT_x86_ENU.exe"; // default 32-bitnog sql exe-a se treba nalaziti na weburlu
                    SetupConfigurationFile = "sqlserver.ini"; // default ini file koji se koristi pri instalaciji
                }
                else
                {
                    SqlServerx64Exe = "SQLEXPR_x64_ENU.exe"; // default 64-bitnog sql exe-a se treba nalaziti na weburlu
                    SqlServerx86Exe = "SQLEXPR_x64_ENU.exe"; // default 32-bitnog sql exe-a se treba nalaziti na weburlu
                    SetupConfigurationFile = "SqlServer2022.ini"; // default ini file koji se koristi pri instalaciji
                }
            }
        }

        /// <summary>
        /// vrati duboki clone objekta
        /// </summary>
        /// <returns></returns>
        public new SqlServerOptions MemberwiseClone()
        {
            // All fields are strings, value types or nullables, so the memberwise copy shares
            // nothing mutable with the original.
            return (SqlServerOptions)base.MemberwiseClone();
        }

        /// <summary>
        /// Da li se prisilno nadograduju postojeće baze
        /// </summary>
        public bool PerformMigration { get; set; }

        /// <summary>
        /// Ini file koji se koristi kod deinstalacije sql servera. Ne koristi se ako je SQL 2008 R2
        /// </summary>
        public string UninstallConfigurationFile { get; set; }
    }
}

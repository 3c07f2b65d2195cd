namespace Calriza.MachineSetup
{
    /// <summary>
    /// Describes one database. DbSize and LogSize are in megabytes; the remaining fields are plain
    /// values with no checks.
    /// </summary>
    public class DbInfo
    {
        public int DatabaseId { get; set; }

        public string Name { get; set; }
        
        public int CompatibilityLevel { get; set; }

        public string Mdf { get; set; }

        public string DataFile { get; set; }

        public string LogFile { get; set; }

        /// <summary>
        /// velicina baze u Mb
        /// </summary>
        public decimal DbSize { get; set; }

        /// <summary>
        /// velicina log filea u Mb
        /// </summary>
        public decimal LogSize { get; set; }
    }
}

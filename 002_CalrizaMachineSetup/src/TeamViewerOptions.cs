namespace Calriza.MachineSetup
{
    /// <summary>
    /// Postavke za instalaciju i podešavanje TeamViewer programa
    /// </summary>
    public class TeamViewerOptions
    {
        /// <summary>
        /// Public konstruktor s defaultnim vrijednostima za instalaciju TeamViewer-a
        /// </summary>
        public TeamViewerOptions()
        {
            // The same file serves both architectures, so one download covers either.
            TeamViewerx86Exe = "TeamViewer_Setup-vfd.exe"; // default 32-bitnog exe-a se treba nalaziti na weburlu
            TeamViewerx64Exe = "TeamViewer_Setup-vfd.exe"; // default 64-bitnog exe-a se treba nalaziti na weburlu
            WebUrl = "https://downloads.example/setup/exe"; // default web url adresa na kojoj se nalaze instalacije
            SetupCommandLineParameters = "/S"; // defaultni parametri koji se predaju setup exe-u
            // A non-empty default means Install sets the password unless a caller clears it. A
            // null or empty value skips that step.
            Password = "<TEAMVIEWER_PASSWORD>"; // default lozinka
        }

        /// <summary>
        /// Naziv 32-bitnog exe-a koji se nalazi na weburlu; ako nije naveden uzima se default vrijednost
        /// </summary>
        public string TeamViewerx86Exe { get; set; }

        /// <summary>
        /// Naziv 64-bitnog exe-a koji se nalazi na weburlu; ako nije naveden uzima se default vrijednost
        /// </summary>
        public string TeamViewerx64Exe { get; set; }

        /// <summary>
        /// Adresa weba preko koje će se skinuti instalacija
        /// </summary>
        public string WebUrl { get; set; }

        /// <summary>
        /// TeamViewer-ova lozinka koja će se namjestiti nakon instalacije
        /// </summary>
        public string Password { get; set; }

        /// <summary>
        /// Parametri koji se predaju instalaciji TeamViewer-a
        /// </summary>
        public string SetupCommandLineParameters { get; set; }
    }
}

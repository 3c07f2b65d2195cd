namespace Calriza.MachineSetup
{
    /// <summary>
    /// Postavke za instalaciju i podešavanje SevenZip programa
    /// </summary>
    public class SevenZipOptions
    {
        /// <summary>
        /// Public konstruktor s defaultnim vrijednostima za instalaciju SevenZip-a
        /// </summary>
        public SevenZipOptions()
        {
            // These defaults must exist as files under WebUrl. /S is handed unchanged to the setup
            // exe.
            SevenZipx86Exe = "7z1604.exe"; // default 32-bitnog exe-a se treba nalaziti na weburlu
            SevenZipx64Exe = "7z1604-x64.exe"; // default 64-bitnog exe-a se treba nalaziti na weburlu
            WebUrl = "https://downloads.example/setup/exe"; // default web url adresa na kojoj se nalaze instalacije
            SetupCommandLineParameters = "/S"; // defaultni parametri koji se predaju setup exe-u
        }

        /// <summary>
        /// Naziv 32-bitnog exe-a koji se nalazi na weburlu; ako nije naveden uzima se default vrijednost
        /// </summary>
        public string SevenZipx86Exe { get; set; }

        /// <summary>
        /// Naziv 64-bitnog exe-a koji se nalazi na weburlu; ako nije naveden uzima se default vrijednost
        /// </summary>
        public string SevenZipx64Exe { get; set; }

        /// <summary>
        /// Adresa weba preko koje će se skinuti instalacija
        /// </summary>
        public string WebUrl { get; set; }


        /// <summary>
        /// Parametri koji se predaju instalaciji SevenZip-a
        /// </summary>
        public string SetupCommandLineParameters { get; set; }
    }
}

namespace Calriza.MachineSetup
{
    /// <summary>
    /// Postavke za instalaciju i podešavanje UltraVnc programa
    /// </summary>
    public class UltraVncOptions
    {
        /// <summary>
        /// Public konstruktor s defaultnim vrijednostima za instalaciju UltraVnc-a
        /// </summary>
        public UltraVncOptions()
        {
            UltraVncx86Exe = "UltraVNC_Setup_x86.exe"; // default 32-bitnog exe-a se treba nalaziti na weburlu
            UltraVncx64Exe = "UltraVNC_Setup_x64.exe"; // default 64-bitnog exe-a se treba nalaziti na weburlu
            WebUrl = "https://downloads.example/setup/exe"; // default web url adresa na kojoj se nalaze instalacije
            SetupConfigurationFile = "ultravnc.inf"; // default konfiguracija instalacije
            SetupConfigurationFileWebUrl = "https://downloads.example/setup/configuration"; // default web url adresa konfiguracije
            SetupCommandLineParameters = "/verysilent /norestart /loadinf=\"{0}\""; // {0} je konfiguracija, {1} lozinka
            Password = "<ULTRAVNC_PASSWORD>"; // default lozinka
            AllowLoopback = true;
            FileTransferEnabled = true;
            AutoPort = false;
            Port = 5900;
            InputsEnabled = true;
            RemoveAero = true;
            RemoveWallpaper = true;
        }

        /// <summary>
        /// Naziv 32-bitnog exe-a koji se nalazi na weburlu
        /// </summary>
        public string UltraVncx86Exe { get; set; }

        /// <summary>
        /// Naziv 64-bitnog exe-a koji se nalazi na weburlu
        /// </summary>
        public string UltraVncx64Exe { get; set; }

        /// <summary>
        /// Adresa weba preko koje će se skinuti instalacija
        /// </summary>
        public string WebUrl { get; set; }

        /// <summary>
        /// Naziv konfiguracijske datoteke instalacije
        /// </summary>
        public string SetupConfigurationFile { get; set; }

        /// <summary>
        /// Adresa weba preko koje će se skinuti konfiguracijska datoteka
        /// </summary>
        public string SetupConfigurationFileWebUrl { get; set; }

        /// <summary>
        /// Parametri koji se predaju instalaciji: {0} je putanja do konfiguracije, {1} lozinka
        /// </summary>
        public string SetupCommandLineParameters { get; set; }

        /// <summary>
        /// Lozinka za udaljeno spajanje (najviše 8 znakova)
        /// </summary>
        public string Password { get; set; }

        public bool AllowLoopback { get; set; }
        public bool FileTransferEnabled { get; set; }
        public bool AutoPort { get; set; }
        public int Port { get; set; }
        public bool InputsEnabled { get; set; }
        public bool RemoveAero { get; set; }
        public bool RemoveWallpaper { get; set; }
    }
}

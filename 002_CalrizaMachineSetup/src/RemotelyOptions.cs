namespace Calriza.MachineSetup
{
    /// <summary>
    /// Installation settings for the Remotely agent and desktop client. The constructor fills in
    /// defaults, and every property can be overridden afterwards.
    /// </summary>
    public class RemotelyOptions
    {
        public RemotelyOptions()
        {
            RemotelyAgentExe = "Remotely_Install-[523e].exe";
            RemotelyDesktopExe  = "Remotely_Desktop.exe";
            WebUrl = "https://downloads.example/setup/exe";
            MicrosoftCertFile = "MicRooCerAut_2010-06-23.crt";
            X1CertFile = "isrgrootx1.der";
            SetupConfigurationFileWebUrl = "https://downloads.example/setup/configuration";
            // Escaped quotes keep each value a single command-line argument even when it contains
            // spaces.
            SetupCommandLineParameters = "-install -quiet -organizationid \"<organization-id>\" -serverurl \"https://remote.support.example\" -devicegroup \"Operativa\"";
            RemotelyDesktopSubDir = "Desktop";
            ClientDesktopShortcutTitle = "Tehnička podrška";
            // Both flags default to true, so the client starts and the desktop shortcut is placed
            // unless they are turned off.
            StartDesktopClient = true;
            InstallClientShortcut = true;
            // Each thumbprint default is 40 hex characters, the length of a SHA-1 certificate
            // thumbprint. Change it together with its certificate file.
            MicrosoftCertFileThumbprint = "3b1efd3a66ea28b16697394703a72ca340a05bd5";
            X1CertFileThumbprint = "cabd2a79a1076a31f21d253635cb039d4329a5e8";
        }

        /// <summary>
        /// Naziv preuzetog exe file-a za Windows
        /// </summary>
        public string RemotelyAgentExe { get; set; }

        /// <summary>
        /// Naziv exe file-a desktop aplikacije
        /// </summary>
        public string RemotelyDesktopExe { get; set; }

        /// <summary>
        /// WEB server lokacija na kojoj se nalaze instalacijske datoteke
        /// </summary>
        public string WebUrl { get; set; }

        /// <summary>
        /// Microsoft certifikat
        /// </summary>
        public string MicrosoftCertFile { get; set; }

        /// <summary>
        /// X1 certifikat
        /// </summary>
        public string X1CertFile { get; set; }

        /// <summary>
        /// Datoteka koja sadrži konfiguraciju za Remotely
        /// </summary>
        public string SetupConfigurationFileWebUrl { get; set; }

        /// <summary>
        /// CommandLineParameters
        /// </summary>
        public string SetupCommandLineParameters { get; set; }

        /// <summary>
        /// Podmapa za Desktop aplikaciju
        /// </summary>
        public string RemotelyDesktopSubDir { get; set; }

        /// <summary>
        /// Naziv shortcuta na Desktopu za Remotely
        /// </summary>
        public string ClientDesktopShortcutTitle { get; set; }

        /// <summary>
        /// Ako je postavljeno na true, onda će nakon instalacije pokrenuti Remotely Client
        /// </summary>
        public bool StartDesktopClient { get; set; }

        /// <summary>
        /// Inice se shortcut za Client spušta na Desktop
        /// </summary>
        public bool InstallClientShortcut { get; set; }

        /// <summary>
        /// Thumbprint paired with MicrosoftCertFile.
        /// </summary>
        public string MicrosoftCertFileThumbprint { get; set; }

        /// <summary>
        /// Thumbprint paired with X1CertFile.
        /// </summary>
        public string X1CertFileThumbprint { get; set; }        
    }
}

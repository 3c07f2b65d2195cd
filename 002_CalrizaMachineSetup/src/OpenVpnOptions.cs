namespace Calriza.MachineSetup
{
    /// <summary>
    /// Postavke za instalaciju i podešavanje OpenVpn-a
    /// </summary>
    public class OpenVpnOptions
    {
        /// <summary>
        /// Public konstruktor s defaultnim vrijednostima za instalaciju OpenVpn-a
        /// </summary>
        public OpenVpnOptions()
        {
            // The x86 and x64 setup names must match files published under WebUrl; changing a
            // default here means publishing a file with the new name.
            OpenVpnx86Exe = "openvpn-install-2.3.12-I602-i686.exe"; // default 32-bitnog exe-a se treba nalaziti na weburlu
            OpenVpnx64Exe = "openvpn-install-2.3.12-I602-x86_64.exe"; // default 64-bitnog exe-a se treba nalaziti na weburlu
            OpenVpnServx86Exe = "OpenVpnServx86.exe"; // default 32-bitnog exe-a se treba nalaziti na weburlu
            OpenVpnServx64Exe = "OpenVpnServx64.exe"; // default 64-bitnog exe-a se treba nalaziti na weburlu
            WebUrl = "https://downloads.example/setup/exe"; // default web url adresa na kojoj se nalaze instalacije
            // SetupConfigurationFile is fetched from SetupConfigurationFileWebUrl, not from
            // WebUrl.
            SetupConfigurationFile = "openvpn.cer"; // default konfiguracija za instalaciju        
            SetupConfigurationFileWebUrl = "https://downloads.example/setup/configuration"; // default web url konfiguracije
            // The whole string goes unchanged to the setup exe. Each /SELECT_x=1 turns one
            // component on and =0 leaves it out, so removing a switch leaves that choice to the
            // installer.
            SetupCommandLineParameters = "/S /SELECT_SHORTCUTS=0 /SELECT_OPENVPN=1 /SELECT_SERVICE=1 /SELECT_TAP=1 /SELECT_OPENVPNGUI=1 /SELECT_ASSOCIATIONS=1 /SELECT_OPENSSL_UTILITIES=1 /SELECT_EASYRSA=1 /SELECT_PATH=1 /SELECT_OPENSSLDLLS=1 /SELECT_LZODLLS=1 /SELECT_PKCS11DLLS=1"; // defaultni parametri koji se predaju setup exe-u
            // The client and server adapters have separate default names, so both can be told
            // apart on one machine.
            ClientAdapterName = "OpenVPN"; // default ime network adaptera na strani klijenta
            ServerAdapterName = "OpenVPN-SERVER"; // default ime network adaptera na strani servera
            // The certificate, key, config and script entries below are bare file names with no
            // directory part.
            CaKey = "ca.key";
            CaPem = "ca.pem";
            CaCrt = "ca.crt";
            OpenSslConf = "openssl-1.0.0.cnf";
            GenerateBat = "generate.bat";
            Dh = "dh1024.pem";
            ServerConf = "server.ovpn";
            ServerKey = "server.key";
            ServerCrt = "server.crt";
            // All four install and setup switches start false, so a default instance installs and
            // configures nothing until a caller turns one on.
            InstallOpenVpnClient = false;
            InstallOpenVpnServer = false;
            SetupOpenVpnServer = false;
            SetupOpenVpnClient = false;
            // Null here means "not given". Protokol, VpnPort and SifraUdaljenogStroja are nullable
            // so that a missing value is not confused with 0 or with a default protocol.
            ClientKey = null;
            Protokol = null;
            VpnPort = null;
            SifraUdaljenogStroja = null; // default je null
            PatchOpenVpnServ = false;
            CheckExpiredCertificate = false;
        }

        /// <summary>
        /// Naziv 32-bitnog filea koji se nalazi na weburlu za instalaciju openvpn-a
        /// </summary>
        public string OpenVpnx86Exe { get; set; }

        /// <summary>
        /// Naziv 64-bitnog filea koji se nalazi na weburlu za instalaciju openvpn-a
        /// </summary>
        public string OpenVpnx64Exe { get; set; }

        /// <summary>
        /// Naziv 32-bitnog filea koji se nalazi na weburlu za instalaciju openvpn-a servera
        /// </summary>
        public string OpenVpnServx86Exe { get; set; }

        /// <summary>
        /// Naziv 64-bitnog filea koji se nalazi na weburlu za instalaciju openvpn-a servera
        /// </summary>
        public string OpenVpnServx64Exe { get; set; }

        /// <summary>
        /// Adresa weba preko koje će se skinuti setup fileovi
        /// </summary>
        public string WebUrl { get; set; }

        /// <summary>
        /// Lokacija filea koji sadrži konfiguracije za instalaciju
        /// </summary>
        public string SetupConfigurationFile { get; set; }

        /// <summary>
        /// URL filea koji sadrži konfiguracije za instalaciju
        /// </summary>
        public string SetupConfigurationFileWebUrl { get; set; }

        /// <summary>
        /// Parametri koji se predaju instalaciji
        /// </summary>
        public string SetupCommandLineParameters { get; set; }

        /// <summary>
        /// Naziv ovpn adaptera
        /// </summary>
        public string ClientAdapterName { get; set; }

        /// <summary>
        /// Naziv net adaptera (servera)
        /// </summary>
        public string ServerAdapterName { get; set; }

        /// <summary>
        /// naziv filea Ca.key
        /// </summary>
        public string CaKey { get; set; }
        
        /// <summary>
        /// naziv filea Ca.pem
        /// </summary>
        public string CaPem { get; set; }
        
        /// <summary>
        /// naziv filea Ca.crt
        /// </summary>
        public string CaCrt { get; set; }
        
        /// <summary>
        /// naziv filea openssl.conf
        /// </summary>
        public string OpenSslConf { get; set; }

        /// <summary>
        /// naziv filea generate.bat
        /// </summary>
        public string GenerateBat { get; set; }
        
        /// <summary>
        /// naziv filea dh1024.pem
        /// </summary>
        public string Dh { get; set; }
        
        /// <summary>
        /// naziv filea server.ovpn
        /// </summary>
        public string ServerConf { get; set; }
        
        /// <summary>
        /// naziv filea server.key
        /// </summary>
        public string ServerKey { get; set; }
        
        /// <summary>
        /// naziv filea server.crt
        /// </summary>
        public string ServerCrt { get; set; }

        /// <summary>
        /// Da li se instalira OpenVpn klijent
        /// </summary>
        public bool InstallOpenVpnClient { get; set; }

        /// <summary>
        /// Da li se instalira OpenVpn server
        /// </summary>
        public bool InstallOpenVpnServer { get; set; }

        /// <summary>
        /// Da li se obavlja konfiguracija OpenVpn servera
        /// </summary>
        public bool SetupOpenVpnServer { get; set; }

        /// <summary>
        /// Da li se obavlja konfiguracija OpenVpn klijenta
        /// </summary>
        public bool SetupOpenVpnClient { get; set; }

        /// <summary>
        /// klijent ključ koji identificira stroj
        /// </summary>
        public string ClientKey { get; set; }

        /// <summary>
        /// Protokol koji će se koristiti
        /// </summary>
        public VpnProtokol? Protokol { get; set; }

        /// <summary>
        /// Port za vpn konekciju
        /// </summary>
        public int? VpnPort { get; set; }

        /// <summary>
        /// Šifra udaljenog stroja
        /// </summary>
        public int? SifraUdaljenogStroja { get; set; }

        /// <summary>
        /// Not set in the constructor, so it starts null.
        /// </summary>
        public string ServerCjenik { get; set; }

        /// <summary>
        /// Set to false in the constructor, like CheckExpiredCertificate.
        /// </summary>
        public bool PatchOpenVpnServ { get; set; }

        public bool CheckExpiredCertificate { get; set; }
    }
}

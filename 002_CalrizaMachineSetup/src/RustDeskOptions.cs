/*
 * Default settings for RustDesk.Install: setup file name, download base URL, server config string,
 * password, and three switches. Id stays null, so no Id is set unless a caller assigns one.
 */
using Newtonsoft.Json;

namespace Calriza.MachineSetup
{
    public class RustDeskOptions
    {
        public RustDeskOptions()
        {
            RustDeskExe = "rustdesk.exe";
            WebUrl = "https://downloads.example/setup/exe";
            Config = "rustdesk-host=remote.example,relay=remote.example,key=<RUSTDESK_SERVER_KEY>";
            Password = "<RUSTDESK_PASSWORD>";
            DirectServer = true;
            InstallService = true;
            StartClient = false;
        }

        public string RustDeskExe { get; set; }

        public string WebUrl { get; set; }

        public string Config { get; set; }

        public string Password { get; set; }

        public bool DirectServer { get; set; }

        public bool InstallService { get; set; }

        public string Id { get; set; }

        public bool StartClient { get; set; }
    }
}

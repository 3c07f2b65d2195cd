/*
 * Default Chrome install settings: installer file names for both architectures, the download base
 * URL, and silent-install switches passed to the setup executable.
 */
namespace Calriza.MachineSetup
{
    public class ChromeOptions
    {
        public ChromeOptions()
        {
            Chromex86Exe = "chrome_installer.exe";
            Chromex64Exe = "chrome_installer.exe";
            WebUrl = "https://downloads.example/setup/exe";
            SetupCommandLineParameters = "/silent /install";
        }

        public string Chromex86Exe { get; set; }

        public string Chromex64Exe { get; set; }

        public string WebUrl { get; set; }

        public string SetupCommandLineParameters { get; set; }
    }
}

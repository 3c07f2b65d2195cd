/*
 * Defaults for the TapDriver step: x86 and x64 setup file names, both set to the same file, a
 * download base URL, and the setup command line.
 */
namespace Calriza.MachineSetup
{
    public class TapDriverOptions
    {
        public TapDriverOptions()
        {
            TapDriver86Exe = "tap-windows-9.24.7-I601-Win10.exe";
            TapDriverx64Exe = "tap-windows-9.24.7-I601-Win10.exe";
            WebUrl = "https://downloads.example/setup/exe";
            SetupCommandLineParameters = "/S SELECT_UTILITIES=1";
        }

        public string TapDriver86Exe { get; set; }

        public string TapDriverx64Exe { get; set; }

        public string WebUrl { get; set; }

        public string SetupCommandLineParameters { get; set; }
    }
}

/*
 * Default settings for the C++ runtime step: two setup file names, a download base URL, and the
 * command line handed to the setup executable.
 */
namespace Calriza.MachineSetup
{
    public class CppRedistributableOptions
    {
        public CppRedistributableOptions()
        {
            CppRedistributablex86Exe = "VC_redist.x86.exe";
            CppRedistributablex64Exe = "VC_redist.x64.exe";
            WebUrl = "https://downloads.example/setup/exe";
            SetupCommandLineParameters = "/q /norestart";
        }

        public string CppRedistributablex86Exe { get; set; }

        public string CppRedistributablex64Exe { get; set; }

        public string WebUrl { get; set; }

        public string SetupCommandLineParameters { get; set; }
    }
}

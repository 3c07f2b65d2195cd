/*
 * Defaults for the Dotnet40 step: one setup file name used for both the Client and Full installs,
 * a download base URL, and the setup command line.
 */
namespace Calriza.MachineSetup
{
    public class DotNet40Options
    {
        public DotNet40Options()
        {
            Dotnet40Exe = "dotnetFx40_Full_x86_x64.exe";
            WebUrl = "https://downloads.example/setup/exe";
            SetupCommandLineParameters = "/q /norestart";
        }

        public string Dotnet40Exe { get; set; }

        public string WebUrl { get; set; }

        public string SetupCommandLineParameters { get; set; }
    }
}

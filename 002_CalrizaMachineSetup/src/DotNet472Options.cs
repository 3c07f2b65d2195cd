/*
 * Default settings for installing .NET Framework 4.7.2: a setup file name with its web address, a
 * certificate file with its own web address, and the arguments passed to setup. Dotnet472 fetches
 * the certificate file through FileLocations and adds it to the machine store before setup runs.
 */
namespace Calriza.MachineSetup
{
    public class DotNet472Options
    {
        public DotNet472Options()
        {
            Dotnet472Exe = "NDP472-KB4054530-x86-x64-AllOS-ENU.exe";
            WebUrl = @"https://setup-server.example/files/exe";

            SetupConfigurationFile = "MicRooCerAut2011_2011_03_22.crt";
            SetupConfigurationFileWebUrl = @"https://setup-server.example/files/configuration";
            SetupCommandLineParameters = "/q /norestart";
        }

        public string Dotnet472Exe { get; set; }
        public string WebUrl { get; set; }

        public string SetupConfigurationFile { get; set; }
        public string SetupConfigurationFileWebUrl { get; set; }

        public string SetupCommandLineParameters { get; set; }
    }
}

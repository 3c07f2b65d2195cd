// ReSharper disable once CheckNamespace
namespace Calriza.MachineSetup
{
    /// <summary>
    /// Defaults for the ManagementStudio step: setup file name, download base URL, and the command
    /// line passed to the installer.
    /// </summary>
    public class ManagementStudioOptions
    {
        public ManagementStudioOptions()
        {
            SSMSExe = "SSMS-Setup-ENU.exe";
            WebUrl = "https://downloads.example/setup/exe";
            SetupCommandLineParameters = "/INSTALL /QUIET /DoNotInstallAzureDataStudio=1";
        }

        public string SSMSExe { get; set; }

        public string WebUrl { get; set; }

        public string SetupCommandLineParameters { get; set; }
    }
}

namespace Calriza.MachineSetup
{
    public class DotNet35Options
    {
        public DotNet35Options()
        {
            DotNet35Exe = "microsoft-windows-netfx3-system35-update-onlineupdateagent.exe";
            WebUrl = @"http://setup-server.example/files/exe";
            SetupCommandLineParameters = "/quiet /q /norestart";
        }

        public string DotNet35Exe { get; set; }
        public string WebUrl { get; set; }
        public string SetupCommandLineParameters { get;  set; }
    }
}

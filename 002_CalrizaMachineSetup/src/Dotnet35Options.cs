namespace Calriza.MachineSetup
{
    /// <summary>
    /// Postavke za instalaciju dotNet 3.5
    /// </summary>
    public class DotNet35Options
    {
        /// <summary>
        /// Public konstruktor s defaultnim vrijednostima za instalaciju dotNet-a 3.5
        /// </summary>
        public DotNet35Options()
        {
            Dotnet35Exe = "microsoft-windows-netfx3-system35-update-onlineupdateagent.exe";
            WebUrl = @"http://setup-server.example/files/exe";
            SetupCommandLineParameters = "/quiet /q /norestart";
        }

        /// <summary>
        /// Naziv exe-a koji se pokreće za instalaciju dotNet 3.5, a koji se nalazi na weburlu; ako nije naveden uzima se default vrijednost
        /// </summary>
        public string Dotnet35Exe { get; set; }

        /// <summary>
        /// Adresa weba preko koje će se skinuti instalacija
        /// </summary>
        public string WebUrl { get; set; }

        /// <summary>
        /// Parametri koji se predaju instalaciji dotNet-a 3.5
        /// </summary>
        public string SetupCommandLineParameters { get;  set; }
    }
}

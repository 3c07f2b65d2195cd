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
            Dotnet35Exe = "dotnetfx35.exe"; // default exe-a koji instalira dotNet 3.5 se treba nalaziti na weburlu
            WebUrl = "https://downloads.example/setup/exe"; // default web url adresa na kojoj se nalaze instalacije
            SetupCommandLineParameters = "/q /norestart"; // defaultni parametri koji se predaju setup exe-u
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

/*
 * Default settings for the office suite install: x86 and x64 installer package names, a web
 * address, and one string of command-line properties passed to the package.
 */
namespace Calriza.MachineSetup
{
    public class LibreOfficeOptions
    {
        public LibreOfficeOptions()
        {
            LibreOfficex86Exe = "LibreOffice_7.2.5_Win_x86.msi";
            LibreOfficex64Exe = "LibreOffice_7.2.5_Win_x64.msi";
            WebUrl = @"https://setup-server.example/files/exe";
            // LibreOffice.Install reads this into a local and hands it to the wrapped installer as
            // one unchanged string.
            SetupCommandLineParameters = @"/norestart /qn SELECT_WORD=1 SELECT_EXCEL=1 SELECT_POWERPOINT=1 REGISTER_ALL_MSO_TYPES=1 UI_LANGS=en_US,hr,bs RebootYesNo=No ISCHECKFORPRODUCTUPDATES=0 QUICKSTART=0 VC_REDIST=0";
        }

        public string LibreOfficex86Exe { get; set; }
        public string LibreOfficex64Exe { get; set; }

        public string WebUrl { get; set; }
        public string SetupCommandLineParameters { get; set; }
    }
}

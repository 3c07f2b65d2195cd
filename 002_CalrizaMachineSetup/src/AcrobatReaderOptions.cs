/*
 * Holds default settings for the reader install: x86 and x64 setup file names, which by default
 * name the same file, a web address, and the setup arguments; the caller can overwrite each one.
 */
namespace Calriza.MachineSetup
{
    public class AcrobatReaderOptions
    {
        public AcrobatReaderOptions()
        {
            AcrobatReaderx86Exe = "AcroRdrDC1502020039_en_US.exe";
            AcrobatReaderx64Exe = "AcroRdrDC1502020039_en_US.exe";
            WebUrl = @"https://setup-server.example/files/exe";
            SetupCommandLineParameters = @"/sAll /rs";
        }

        public string AcrobatReaderx86Exe { get; set; }
        public string AcrobatReaderx64Exe { get; set; }

        public string WebUrl { get; set; }
        public string SetupCommandLineParameters { get; set; }
    }
}

using System;
using System.IO;
using Calriza.MachineSetup;

namespace Cybevex.Tests
{
    /// <summary>
    /// FileLocations and CalrizaIniFile keep what they find for the whole process, so every test
    /// shares one set of folders: the Calriza folder, the download folder and the share folder.
    /// </summary>
    public static class CalrizaEnvironment
    {
        public static readonly string Root = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "cybevex-tests-" + Guid.NewGuid())).FullName;
        public static readonly string Calriza = Directory.CreateDirectory(Path.Combine(Root, "Calriza")).FullName;
        public static readonly string Download = Directory.CreateDirectory(Path.Combine(Root, "download", "exe")).Parent.FullName;
        public static readonly string Share = Directory.CreateDirectory(Path.Combine(Root, "share", "exe")).Parent.FullName;

        static CalrizaEnvironment()
        {
            CalrizaOptions.DeployTargetDirectory = Calriza;
            DirectoryOptions.DownloadRoot = Download;
            DirectoryOptions.SourcesRoot = Share;
            CalrizaOptions.SqlServerAddress = "127.0.0.1";
            Directory.CreateDirectory(Path.Combine(Download, "configuration"));
            Directory.CreateDirectory(Path.Combine(Download, "sqlscripts"));
            AppDomain.CurrentDomain.DomainUnload += (s, e) => Directory.Delete(Root, true);
        }
    }
}

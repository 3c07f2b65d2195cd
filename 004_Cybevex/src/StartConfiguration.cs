/*
 * Holds start-up settings as plain settable properties: on/off switches, two directory strings,
 * four string lists, a nullable integer and a set of option objects whose types come from
 * Calriza.MachineSetup. The class has no logic or validation of its own, so whatever reads it
 * decides what each value means and in what order to act on it. A new instance leaves every bool
 * false and every string, list, options object and SifraStroja null.
 */
using System.Collections.Generic;
using Calriza.MachineSetup;

namespace Cybevex
{
  public class StartConfiguration
  {
    public bool DownloadFromNetworkShare { get; set; }

    public bool PerformCleanup { get; set; }

    public bool DisableUac { get; set; }

    public bool DisableP2PUpdates { get; set; }

    public bool SetMaxiumumPerformancePowerPlan { get; set; }

    public bool EnableNetworkDiscovery { get; set; }

    public bool EnableFilePrinterSharing { get; set; }

    public bool DisablePasswordProtectedSharing { get; set; }

    public bool EnableGuestAccess { get; set; }

    public bool AllowInsecureGuestAuth { get; set; }

    public bool SetPublicDeployTargetDirectory { get; set; }

    public bool ShareDeployTargetDirectory { get; set; }

    public bool CheckDecimalSeparator { get; set; }

    public string BackupDirectory { get; set; }

    public string ZipBackupDirectory { get; set; }

    /// <summary>
    /// None of the lists is created by the class, so a reader must check for null before
    /// enumerating rather than expect an empty list.
    /// </summary>
    public List<string> InstallExe { get; set; }

    public List<string> InstallFiles { get; set; }

    public List<string> ResolveExeDependencies { get; set; }

    public List<string> ResolveFileDependencies { get; set; }

    /// <summary>
    /// Nullable, so null means no value was given, which stays distinct from zero.
    /// </summary>
    public int? SifraStroja { get; set; }

    public bool EnableRpcOverNamedPipes { get; set; }

    public bool EnableClickOnceTrust { get; set; }

    public bool SetTrustZone { get; set; }

    /// <summary>
    /// Each options property from here down is null until assigned, so a reader must treat null as
    /// not configured.
    /// </summary>
    public FinaOptions FinaOptions { get; set; }

    public UltraVncOptions UltraVncOptions { get; set; }

    public OpenVpnOptions OpenVpnOptions { get; set; }

    public TeamViewerOptions TeamViewerOptions { get; set; }

    public SqlServerOptions SqlServerOptions { get; set; }

    public SevenZipOptions SevenZipOptions { get; set; }

    public ChromeOptions ChromeOptions { get; set; }

    public AcrobatReaderOptions AcrobatReaderOptions { get; set; }

    public LibreOfficeOptions LibreOfficeOptions { get; set; }

    public DotNet35Options DotNet35Options { get; set; }

    public DotNet40Options DotNet40Options { get; set; }

    public DotNet462Options DotNet462Options { get; set; }

    public DotNet472Options DotNet472Options { get; set; }

    public RemotelyOptions RemotelyOptions { get; set; }

    public N2NOptions N2NOptions { get; set; }

    public RustDeskOptions RustDeskOptions { get; set; }

    public CalrizaCertOptions CalrizaCertOptions { get; set; }

    public ManagementStudioOptions ManagementStudioOptions { get; set; }
  }
}

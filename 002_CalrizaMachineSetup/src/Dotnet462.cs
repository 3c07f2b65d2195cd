/*
 * Installs .NET Framework 4.6.2 when the MachineSetup.Dotnet462 check reports it missing. The
 * private path fetches the setup file and a certificate file when FileLocations says they are
 * needed. It adds the certificate to the local machine's AuthRoot store and then runs setup on a
 * background task while the progress helper shows an indeterminate indicator. A failed download
 * ends the attempt without running setup. The outcome is judged by repeating the installed check.
 */
using System;
using System.Threading.Tasks;
using MachineSetup;
using MachineSetup.Utils;
using log4net;

namespace Calriza.MachineSetup
{
public class Dotnet462
{
    readonly ILog _log;
    readonly IProgressHelper _progressHelper;

    public Dotnet462(ILog log, IProgressHelper progressHelper)
    {
        if (log == null) throw new ArgumentNullException(nameof(log));
        if (progressHelper == null) throw new ArgumentNullException(nameof(progressHelper));

        _log = log;
        _progressHelper = progressHelper;
    }

    public void Install(DotNet462Options options)
    {
        if (options == null) throw new ArgumentNullException(nameof(options));

        if (!global::MachineSetup.Dotnet462.IsInstalled())
        {
            _log.Debug(".NET Framework 4.6.2 nije instaliran.");
            // RegularInstall returns nothing, so the installed check right after it decides which
            // message is logged.
            RegularInstall(options);

            if (global::MachineSetup.Dotnet462.IsInstalled())
            {
                _log.Debug(".NET Framework 4.6.2 instaliran");
            }
            else
            {
                _log.Warn(".NET Framework 4.6.2 instalacija nije uspjela");
            }
        }
        else
        {
            _log.Debug(".NET Framework 4.6.2 je već instaliran.");
        }
    }

    /// <summary>
    /// Steps run in a fixed order: setup file, certificate download, certificate install, then
    /// setup. Each step runs only when every earlier download succeeded.
    /// </summary>
    void RegularInstall(DotNet462Options options)
    {
        // Stays true when the files are already present, so skipped downloads count as success.
        var success = true;

        if (FileLocations.ExeNeedsDownload(FileLocations.DotNet462SetupLocation(options)))
        {
            _log.Info("Preuzimam .NET Framework 4.6.2 instalaciju.");
            var client = FileLocations.DownloadExe(FileLocations.DotNet462SetupLocation(options), null);
            success = _progressHelper.DownloadWithProgress(client);
        }

        if (success)
        {
            _log.DebugFormat(".NET Framework 4.6.2 instalacija se nalazi na lokaciji {0}",
                FileLocations.DotNet462SetupLocation(options));

            if (FileLocations.ExeNeedsDownload(FileLocations.DotNet462SetupLocation(options)))
            {
                _log.Info("Preuzimam .NET Framework 4.6.2 instalaciju.");
                var downloadClient = FileLocations.DownloadExe(FileLocations.DotNet462SetupLocation(options), null);
                success = _progressHelper.DownloadWithProgress(downloadClient);
            }

            if (success)
            {
                // preuzmi sertifikat
                if (FileLocations.ConfigurationNeedsDownload(
                        FileLocations.DotNet462SetupConfigurationFileLocation(options)))
                {
                    _log.Info("Preuzimam .NET Framework 4.6.2 certifikat.");
                    var downloadClient =
                        FileLocations.DownloadConfiguration(
                            FileLocations.DotNet462SetupConfigurationFileLocation(options), null);
                    success = _progressHelper.DownloadWithProgress(downloadClient);
                }

                if (success)
                {
                    _log.Info("Instaliram .NET 4.6.2 certifikat");
                    // Reads the whole certificate file into memory and adds it to AuthRoot under
                    // LocalMachine. An exception from reading the file is not caught here and
                    // leaves Install.
                    CertificateUtils.AddCertificate(
                        System.Security.Cryptography.X509Certificates.StoreName.AuthRoot,
                        System.Security.Cryptography.X509Certificates.StoreLocation.LocalMachine,
                        System.IO.File.ReadAllBytes(
                            FileLocations.DotNet462SetupConfigurationFileLocation(options)));
                    _log.Debug(".NET 4.6.2 certifikat instaliran");
                }

                // Returns without running setup when the certificate download failed.
                if (!success)
                    return;

                _log.Info("Instaliram .NET Framework 4.6.2");
                var taskFactory = new TaskFactory();
                string parameters = options.SetupCommandLineParameters;
                // The setup path is recomputed inside the task from options; the arguments are
                // read into a local beforehand.
                var task = taskFactory.StartNew<bool>(() => global::MachineSetup.Dotnet462.Install(FileLocations.DotNet462SetupLocation(options), parameters));

                // Blocks this thread until the task completes, so the exception check below sees
                // the final state.
                _progressHelper.ShowIndeterminateProgress(() => task.IsCompleted);

                // Only the innermost exception is logged, with its message at error level and the
                // full exception at debug level.
                if (task.Exception != null)
                {
                    _log.Error(task.Exception.Flatten().GetBaseException().Message);
                    _log.Debug(task.Exception.Flatten().GetBaseException());
                }
            }
        }
    }
}
}

/*
 * Installs two certificates into the local machine's trusted root store, each only when its
 * thumbprint is not already there. For each certificate, Install asks FileLocations for a local
 * path, downloads the file through the progress helper when FileLocations says a download is
 * needed, and reads the bytes. It adds them only if ThumbprintMatches confirms the expected
 * thumbprint. CalrizaCertOptions supplies the file names and thumbprints; the two blocks run in
 * order, root first, and share only the retVal flag that drives the closing log line.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using log4net;
using MachineSetup.Utils;

namespace Calriza.MachineSetup
{
    /// <summary>
    /// Defaults for CalrizaCert.Install; the same thumbprint string goes to the store lookup and to
    /// ThumbprintMatches, so a file name and its thumbprint must be changed together.
    /// </summary>
    public class CalrizaCertOptions
    {
        public CalrizaCertOptions()
        {
            SetupConfigurationFileWebUrl = "https://downloads.example/setup/configuration";

            RootCaCertFile = "calriza.cer";
            RootCaCertThumbprint = "19fff83d9f911b8fa942bf1d24dbc2a02aea3302";

            CodeCertFile = "udes.cer";
            CodeCertThumbprint = "cd62e056cc9b51289ae15de315d8e8f6946e4124";
        }

        public string SetupConfigurationFileWebUrl { get; set; }
        public string RootCaCertFile { get; set; }

        /// <summary>
        /// Hex thumbprint; spaces are stripped and case is ignored when ThumbprintMatches compares
        /// it against the file.
        /// </summary>
        public string RootCaCertThumbprint { get; set; }

        public string CodeCertFile { get; set; }

        public string CodeCertThumbprint { get; set; }
    }

    public class CalrizaCert
    {
        readonly ILog _log;
        readonly IProgressHelper _progressHelper;

        /// <summary>
        /// Both dependencies are required; null throws at construction rather than later inside
        /// Install.
        /// </summary>
        public CalrizaCert(ILog log, IProgressHelper progressHelper)
        {
            if (log == null) throw new ArgumentNullException("log");
            if (progressHelper == null) throw new ArgumentNullException("progressHelper");

            _log = log;
            _progressHelper = progressHelper;
        }

        /// <summary>
        /// A failed download or a mismatched thumbprint never throws; it only logs and skips that
        /// certificate. Exceptions from the file read or the store helpers are not caught here, and
        /// options must not be null because it is dereferenced without a check.
        /// </summary>
        public void Install(CalrizaCertOptions options)
        {
            _log.Info("Provjeravam Calriza certifikate");

            // Both flags start true, so a certificate whose file is already on disk goes straight
            // to reading and verification. They turn false only after a failed download or a
            // thumbprint mismatch, and stay true for a certificate already in the store.
            var rootCertDownload = true;
            var codeCertDownload = true;

            // Becomes true once any certificate is added in this run; the summary at the end
            // weighs the two flags only when this is set.
            var retVal = false;

            _log.DebugFormat("Provjeravam Calriza certifikat {0}", options.RootCaCertFile);
            if (!CertificateUtils.CertificateExists(StoreName.Root, StoreLocation.LocalMachine, options.RootCaCertThumbprint))
            {
                _log.DebugFormat("Calriza certifikat {0} nije instaliran", options.RootCaCertFile);
                // When ConfigurationNeedsDownload is false, the file already at this path is used
                // as-is, and it still has to pass the thumbprint check below.
                if (FileLocations.ConfigurationNeedsDownload(FileLocations.CalrizaRootCaCertFileLocation(options)))
                {
                    _log.DebugFormat("Preuzimam Calriza certifikat {0}", options.RootCaCertFile);
                    var downLoadClient = FileLocations.DownloadConfiguration(FileLocations.CalrizaRootCaCertFileLocation(options));
                    // This bool decides whether the file is read at all; on false nothing is read
                    // or added.
                    rootCertDownload = _progressHelper.DownloadWithProgress(downLoadClient);
                    if (!rootCertDownload)
                    {
                        _log.ErrorFormat("Calriza certifikat {0} nije ispravno preuzet. Neće biti instaliran!", options.RootCaCertFile);
                    }
                }

                byte[] rootCertData = null;
                if (rootCertDownload)
                {
                    // File.ReadAllBytes throws if the file is missing, and nothing in this method
                    // catches that.
                    rootCertData = File.ReadAllBytes(FileLocations.CalrizaRootCaCertFileLocation(options));
                    // Checking the bytes themselves, not just the download result, keeps a stale
                    // or substituted local file out of the root store.
                    if (!ThumbprintMatches(rootCertData, options.RootCaCertThumbprint))
                    {
                        _log.ErrorFormat("Calriza certifikat {0} nema očekivani otisak. Neće biti instaliran!", options.RootCaCertFile);
                        rootCertDownload = false;
                    }
                }

                if (rootCertDownload)
                {
                    _log.DebugFormat("Instaliram certifikat {0}", options.RootCaCertFile);
                    // rootCertData is non-null here, because the flag can only still be true after
                    // the read above.
                    CertificateUtils.AddCertificate(StoreName.Root, StoreLocation.LocalMachine, rootCertData);
                    _log.DebugFormat("Calriza certifikat {0} uspješno instaliran", options.RootCaCertFile);
                    retVal = true;
                }
            }
            else
            {
                _log.DebugFormat("Calriza certifikat {0} je već instaliran", options.RootCaCertFile);
            }

            // The second certificate goes through the same sequence and is also checked for and
            // added in the Root store of the local machine; its outcome does not depend on the
            // first.
            if (!CertificateUtils.CertificateExists(StoreName.Root, StoreLocation.LocalMachine, options.CodeCertThumbprint))
            {
                _log.DebugFormat("Calriza certifikat {0} nije instaliran", options.CodeCertFile);
                if (FileLocations.ConfigurationNeedsDownload(FileLocations.CalrizaCodeCertFileLocation(options)))
                {
                    _log.DebugFormat("Preuzimam Calriza certifikat {0}", options.CodeCertFile);
                    var downLoadClient = FileLocations.DownloadConfiguration(FileLocations.CalrizaCodeCertFileLocation(options));
                    codeCertDownload = _progressHelper.DownloadWithProgress(downLoadClient);
                    if (!codeCertDownload)
                    {
                        _log.ErrorFormat("Calriza certifikat {0} nije ispravno preuzet. Neće biti instaliran!", options.CodeCertFile);
                    }
                }

                byte[] codeCertData = null;
                if (codeCertDownload)
                {
                    codeCertData = File.ReadAllBytes(FileLocations.CalrizaCodeCertFileLocation(options));
                    if (!ThumbprintMatches(codeCertData, options.CodeCertThumbprint))
                    {
                        _log.ErrorFormat("Calriza certifikat {0} nema očekivani otisak. Neće biti instaliran!", options.CodeCertFile);
                        codeCertDownload = false;
                    }
                }

                if (codeCertDownload)
                {
                    _log.DebugFormat("Instaliram Calriza certifikat {0}", options.CodeCertFile);
                    CertificateUtils.AddCertificate(StoreName.Root, StoreLocation.LocalMachine, codeCertData);
                    _log.DebugFormat("Calriza certifikat {0} uspješno instaliran", options.CodeCertFile);
                    retVal = true;
                }
            }
            else
            {
                _log.DebugFormat("Calriza certifikat {0} je već instaliran", options.CodeCertFile);
            }

            if (retVal)
            {
                // Worked case: the root certificate is added now (retVal true), but the code
                // certificate file fails the thumbprint check (codeCertDownload false), so the
                // error line is logged. If both are added, or one is added and the other was
                // already present, the success line is logged.
                if (rootCertDownload & codeCertDownload)
                {
                    _log.Info("Calriza certifikati uspješno instalirani");
                }
                else _log.Error("Calriza certifikati nisu ispravno instalirani");
            }
            else
            {
                _log.DebugFormat("Calriza certifikati su već instalirani.");
            }
        }

        /// <summary>
        /// Returns false instead of throwing for null data, an empty expected value, or bytes
        /// X509Certificate2 cannot parse (CryptographicException); any other exception propagates.
        /// Example: an expected "ab 12 cd" becomes "ab12cd" and matches a certificate Thumbprint of
        /// "AB12CD".
        /// </summary>
        private static bool ThumbprintMatches(byte[] certData, string expectedThumbprint)
        {
            if (certData == null || String.IsNullOrEmpty(expectedThumbprint)) return false;
            try
            {
                // The certificate is disposed after its Thumbprint, the hex SHA-1 hash of the
                // encoded certificate, is read.
                using (var cert = new X509Certificate2(certData))
                {
                    return String.Equals(cert.Thumbprint, expectedThumbprint.Replace(" ", String.Empty), StringComparison.OrdinalIgnoreCase);
                }
            }
            catch (CryptographicException)
            {
                return false;
            }
        }
    }
}

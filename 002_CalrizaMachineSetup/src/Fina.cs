/*
 * Installs three root CA certificates into the local machine's Root store. Each one follows the
 * same steps: skip it if a certificate with its configured thumbprint is already there; otherwise
 * download its file when the file-location helper says so, read the bytes, and add them only if
 * their thumbprint matches. Per-certificate success flags and a shared installation flag, kept
 * across the three steps, pick the final summary line. Logging goes through an injected log4net
 * logger, and downloads report progress through an injected helper.
 */
using System;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using MachineSetup.Utils;
using log4net;

namespace Calriza.MachineSetup
{

    public class Fina
    {
        private readonly ILog _log;
        private readonly IProgressHelper _progressHelper;

        public Fina(ILog log, IProgressHelper progressHelper)
        {
            // Both dependencies are required, so Install never needs to null-check them. A null
            // argument fails at construction with an ArgumentNullException that names the
            // parameter.
            if (log == null) throw new ArgumentNullException("log");
            if (progressHelper == null) throw new ArgumentNullException("progressHelper");
            _log = log;
            _progressHelper = progressHelper;
        }

        /// <summary>
        /// The three certificates are processed in order, and a failure in one does not stop the
        /// next from being tried. Exceptions from store access or file reading are not caught in
        /// this method.
        /// </summary>
        public void Install(FinaOptions options)
        {
            _log.Info("Provjeravam FINA certifikate");
            // The flags start true, so a certificate that is already present, or whose file needs
            // no download, counts as fine. A flag turns false only on a failed download or a
            // thumbprint mismatch.
            bool rootCaCertOk = true;
            bool rootRdcca2015CertOk = true;
            bool rdctduca2015CertOk = true;
            // Set when any of the three certificates is actually added to the store.
            bool installationPerformed = false;
            
            _log.DebugFormat("Provjeravam Fina certifikat {0}", options.RootCaCertFile);

            // Presence is decided by thumbprint in the LocalMachine Root store, not by file name,
            // so a certificate installed by other means also counts as present.
            if (!CertificateUtils.CertificateExists(StoreName.Root, StoreLocation.LocalMachine,
                    options.RootCaCertThumbprint))
            {
                _log.DebugFormat("Fina certifikat {0} nije instaliran", options.RootCaCertFile);

                // When no download is needed, the file already at the location is used as it is,
                // and the flag stays true.
                if (FileLocations.ConfigurationNeedsDownload(FileLocations.FinaRootCaCertFileLocation(options)))
                {
                    _log.DebugFormat("Preuzimam Fina certifikat {0}", options.RootCaCertFile);
                    var client = FileLocations.DownloadConfiguration(FileLocations.FinaRootCaCertFileLocation(options), null);
                    // The helper's boolean result becomes the success flag for this certificate.
                    rootCaCertOk = _progressHelper.DownloadWithProgress(client);
                    if (!rootCaCertOk)
                    {
                        _log.ErrorFormat("Fina certifikat {0} nije ispravno preuzet. Neće biti instaliran!",
                            options.RootCaCertFile);
                    }
                }

                // Reached after a successful download or when no download was needed. A failed
                // download skips reading and adding entirely.
                if (rootCaCertOk)
                {
                    byte[] cert = File.ReadAllBytes(FileLocations.FinaRootCaCertFileLocation(options));

                    // The bytes are checked against the configured thumbprint before the store is
                    // touched, so a file with other content is not added to the Root store.
                    if (ThumbprintMatches(cert, options.RootCaCertThumbprint))
                    {
                        _log.DebugFormat("Instaliram Fina certifikat {0}", options.RootCaCertFile);
                        CertificateUtils.AddCertificate(StoreName.Root, StoreLocation.LocalMachine, cert);
                        _log.DebugFormat("Fina certifikat {0} uspješno instaliran", options.RootCaCertFile);

                        installationPerformed = true;
                    }
                    else
                    {
                        // A mismatch counts as a failure, like a failed download, so the final
                        // summary reports an error.
                        rootCaCertOk = false;
                        _log.ErrorFormat("Fina certifikat {0} ne odgovara očekivanom otisku. Neće biti instaliran!",
                            options.RootCaCertFile);
                    }
                }
            }
            else
            {
                _log.DebugFormat("Fina certifikat {0} je već instaliran", options.RootCaCertFile);
            }

            _log.DebugFormat("Provjeravam Fina certifikat {0}", options.RootRdcca2015CertFile);

            // Same steps as the first certificate, using the second certificate's thumbprint, file
            // name and location, with its own flag.
            if (!CertificateUtils.CertificateExists(StoreName.Root, StoreLocation.LocalMachine,
                    options.RootRdcca2015Thumbprint))
            {
                _log.DebugFormat("Fina certifikat {0} nije instaliran", options.RootRdcca2015CertFile);

                if (FileLocations.ConfigurationNeedsDownload(FileLocations.FinaRootRdcca2015CertFileLocation(options)))
                {
                    _log.DebugFormat("Preuzimam Fina certifikat {0}", options.RootRdcca2015CertFile);
                    var client =
                        FileLocations.DownloadConfiguration(
                            FileLocations.FinaRootRdcca2015CertFileLocation(options), null);
                    rootRdcca2015CertOk = _progressHelper.DownloadWithProgress(client);
                    if (!rootRdcca2015CertOk)
                    {
                        _log.ErrorFormat("Fina certifikat {0} nije ispravno preuzet. Neće biti instaliran!",
                            options.RootRdcca2015CertFile);
                    }
                }

                if (rootRdcca2015CertOk)
                {
                    byte[] cert = File.ReadAllBytes(FileLocations.FinaRootRdcca2015CertFileLocation(options));

                    if (ThumbprintMatches(cert, options.RootRdcca2015Thumbprint))
                    {
                        _log.DebugFormat("Instaliram Fina certifikat {0}", options.RootRdcca2015CertFile);
                        CertificateUtils.AddCertificate(StoreName.Root, StoreLocation.LocalMachine, cert);
                        _log.DebugFormat("Fina certifikat {0} uspješno instaliran", options.RootRdcca2015CertFile);

                        installationPerformed = true;
                    }
                    else
                    {
                        rootRdcca2015CertOk = false;
                        _log.ErrorFormat("Fina certifikat {0} ne odgovara očekivanom otisku. Neće biti instaliran!",
                            options.RootRdcca2015CertFile);
                    }
                }
            }
            else
            {
                _log.DebugFormat("Fina certifikat {0} je već instaliran", options.RootRdcca2015CertFile);
            }
            
            _log.DebugFormat("Provjeravam Fina certifikat {0}", options.Rdctduca2015CertFile);

            // Third certificate, handled the same way. Because installationPerformed is shared,
            // adding any one of the three sets it.
            if (!CertificateUtils.CertificateExists(StoreName.Root, StoreLocation.LocalMachine,
                    options.Rdctduca2015Thumbprint))
            {
                _log.DebugFormat("Fina certifikat {0} nije instaliran", options.Rdctduca2015CertFile);

                if (FileLocations.ConfigurationNeedsDownload(FileLocations.FinaRdctduca2015CertFileLocation(options)))
                {
                    _log.DebugFormat("Preuzimam Fina certifikat {0}", options.Rdctduca2015CertFile);
                    var client =
                        FileLocations.DownloadConfiguration(
                            FileLocations.FinaRdctduca2015CertFileLocation(options), null);
                    rdctduca2015CertOk = _progressHelper.DownloadWithProgress(client);
                    if (!rdctduca2015CertOk)
                    {
                        _log.ErrorFormat("Fina certifikat {0} nije ispravno preuzet. Neće biti instaliran!",
                            options.Rdctduca2015CertFile);
                    }
                }

                if (rdctduca2015CertOk)
                {
                    byte[] cert = File.ReadAllBytes(FileLocations.FinaRdctduca2015CertFileLocation(options));

                    if (ThumbprintMatches(cert, options.Rdctduca2015Thumbprint))
                    {
                        _log.DebugFormat("Instaliram Fina certifikat {0}", options.Rdctduca2015CertFile);
                        CertificateUtils.AddCertificate(StoreName.Root, StoreLocation.LocalMachine, cert);
                        _log.DebugFormat("Fina certifikat {0} uspješno instaliran", options.Rdctduca2015CertFile);

                        installationPerformed = true;
                    }
                    else
                    {
                        rdctduca2015CertOk = false;
                        _log.ErrorFormat("Fina certifikat {0} ne odgovara očekivanom otisku. Neće biti instaliran!",
                            options.Rdctduca2015CertFile);
                    }
                }
            }
            else
            {
                _log.DebugFormat("Fina certifikat {0} je već instaliran", options.Rdctduca2015CertFile);
            }

            // The summary is written if a certificate was added or one failed. One failed
            // certificate among three turns the whole result into an error.
            if (installationPerformed || !(rootCaCertOk && rootRdcca2015CertOk && rdctduca2015CertOk))
            {
                // If all three were already present, nothing is added and all flags stay true, so
                // only the debug line below is written. If one is added and two were present, the
                // info line is written. Any mismatch or failed download gives the error line, even
                // if others were added.
                if (rootCaCertOk && rootRdcca2015CertOk && rdctduca2015CertOk)
                {
                    _log.Info("Fina certifikati uspješno instalirani");
                }
                else
                    _log.Error("Fina certifikati nisu ispravno instalirani");
            }
            else
            {
                _log.DebugFormat("FINA certifikati su već instalirani.");
            }
        }

        /// <summary>
        /// Returns true only when the bytes parse as a certificate and its thumbprint equals the
        /// expected value with spaces removed, compared case-insensitively.
        /// </summary>
        private static bool ThumbprintMatches(byte[] cert, string expectedThumbprint)
        {
            // An empty or missing expected thumbprint matches nothing, so the certificate is
            // rejected rather than added unchecked.
            if (string.IsNullOrEmpty(expectedThumbprint)) return false;
            try
            {
                using (var certificate = new X509Certificate2(cert))
                {
                    // Spaces are removed, so "AB 12 CD" becomes "AB12CD". Because the comparison
                    // ignores case, "ab12cd" matches too.
                    string expected = expectedThumbprint.Replace(" ", string.Empty);
                    return string.Equals(certificate.Thumbprint, expected, StringComparison.OrdinalIgnoreCase);
                }
            }
            catch (System.Security.Cryptography.CryptographicException)
            {
                // Bytes that X509Certificate2 cannot parse count as a mismatch, so the caller logs
                // and skips the file instead of throwing.
                return false;
            }
        }
    }
}

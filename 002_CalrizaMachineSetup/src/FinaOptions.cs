/*
 * Default settings naming three certificate files, each paired with a thumbprint string, plus one
 * web address property. All of them are plain settable properties, and this class neither uses nor
 * checks them.
 */
namespace Calriza.MachineSetup
{
    public class FinaOptions
    {
        public FinaOptions()
        {
            SetupConfigurationFileWebUrl = @"https://setup-server.example/files/configuration";

            RootCaCertFile = "FinaRootCA.cer";
            // Each file property has its thumbprint property beside it, so replacing a file name
            // calls for replacing the matching thumbprint as well.
            RootCaCertThumbprint = "6202BF169AF27FA67ED0CEC66B782B83226126E9";

            RootRdcca2015CertFile = "FinaRDCCA2015.cer";
            RootRdcca2015Thumbprint = "D8864390C76C9B71F0404FF376FC38FD73787D08";

            Rdctduca2015CertFile = "FinaRDC-TDUCA2015.cer";
            Rdctduca2015Thumbprint = "1CF52F38064BFA951E45B2F39CDE3FD5133135CD";
        }

        public string SetupConfigurationFileWebUrl { get; set; }

        public string RootCaCertFile { get; set; }
        public string RootCaCertThumbprint { get; set; }

        public string RootRdcca2015CertFile { get; set; }
        public string RootRdcca2015Thumbprint { get; set; }

        public string Rdctduca2015CertFile { get; set; }
        public string Rdctduca2015Thumbprint { get; set; }
    }
}

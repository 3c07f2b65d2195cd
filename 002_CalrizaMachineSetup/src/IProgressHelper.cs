using System;

namespace Calriza.MachineSetup
{
    /// <summary>
    /// Prikaz napretka preuzimanja i dugih radnji; program ga predaje svakom instalateru.
    /// </summary>
    public interface IProgressHelper
    {
        /// <summary>
        /// Čeka kraj preuzimanja i vraća je li uspjelo.
        /// </summary>
        bool DownloadWithProgress(global::MachineSetup.Utils.IDownloadClient client);

        /// <summary>
        /// Prikazuje napredak dok endProgressCallback ne vrati true.
        /// </summary>
        void ShowIndeterminateProgress(Func<bool> endProgressCallback);
    }
}

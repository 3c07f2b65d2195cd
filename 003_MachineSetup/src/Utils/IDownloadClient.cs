using System;

namespace MachineSetup.Utils
{
    /// <summary>
    /// A download under way; its caller polls DownloadFinished.
    /// </summary>
    public interface IDownloadClient
    {
        string Address { get; }
        string FileName { get; }
        bool DownloadFinished { get; }
        bool DownloadSuccessfull { get; }
        int PercentDone { get; }
        Exception Error { get; }
    }
}

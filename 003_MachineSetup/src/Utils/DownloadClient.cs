using System;
using System.ComponentModel;
using System.IO;
using System.Net;

namespace MachineSetup.Utils
{
    /// <summary>
    /// Downloads an http or UNC address to a file; starts in the constructor and sets
    /// DownloadFinished when done, whatever the outcome. A failed download leaves no file.
    /// </summary>
    public class DownloadClient : IDownloadClient
    {
        private readonly WebClient _client = new WebClient();

        public DownloadClient(string address, string fileName)
        {
            Address = address;
            FileName = fileName;

            _client.DownloadProgressChanged += (s, e) => PercentDone = e.ProgressPercentage;
            _client.DownloadFileCompleted += Completed;
            try
            {
                _client.DownloadFileAsync(new Uri(address), fileName);
            }
            catch (Exception ex)
            {
                Completed(this, new AsyncCompletedEventArgs(ex, false, null));
            }
        }

        public string Address { get; private set; }
        public string FileName { get; private set; }
        public bool DownloadFinished { get; private set; }
        public bool DownloadSuccessfull { get; private set; }
        public int PercentDone { get; private set; }
        public Exception Error { get; private set; }

        private void Completed(object sender, AsyncCompletedEventArgs e)
        {
            Error = e.Error;
            DownloadSuccessfull = e.Error == null && !e.Cancelled;
            if (DownloadSuccessfull) PercentDone = 100;
            _client.Dispose();
            if (!DownloadSuccessfull && File.Exists(FileName)) File.Delete(FileName);
            DownloadFinished = true;
        }
    }
}

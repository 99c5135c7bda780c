/*
 * Downloads an update archive into the application's base directory, unpacks it over the existing
 * files there and then deletes the archive. Clicking the download button starts the download,
 * which reports progress to the first bar and label. When the download completes, the completion
 * handler runs extraction on the UI thread, and extraction progress drives the second bar. When an
 * entry's bytes reach 100 percent, a one-shot timer is started that removes the archive.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Net;
using System.Net.Cache;
using System.Windows;
using System.Windows.Threading;
using Ionic.Zip;

namespace scalare_updater
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// The download target and the extraction source are the same file.
        /// </summary>
        private string downloadPath;
        private string zipPath;
        private string extractPath;
        private DispatcherTimer timerDel;

        public MainWindow()
        {
            InitializeComponent();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            downloadPath = AppDomain.CurrentDomain.BaseDirectory + "\\scalare_update.zip";
            zipPath = AppDomain.CurrentDomain.BaseDirectory + "\\scalare_update.zip";
            extractPath = AppDomain.CurrentDomain.BaseDirectory;

            // Created here but started only from the extraction progress handler.
            timerDel = new DispatcherTimer();
            timerDel.Interval = TimeSpan.FromMilliseconds(100);
            timerDel.Tick += TimerDel_Tick;
        }

        private void TimerDel_Tick(object sender, EventArgs e)
        {
            // Stopping first makes each start produce a single deletion attempt; any failure to
            // delete is ignored.
            timerDel.Stop();
            try
            {
                // Ticks run on the UI thread, which is busy inside ExtractZip until the archive is
                // closed, so the deletion comes after extraction releases the file.
                File.Delete(zipPath);
            }
            catch (Exception)
            {
            }
        }

        private void startDownload()
        {
            BackgroundWorker worker = new BackgroundWorker();
            worker.DoWork += (s, args) =>
            {
                using (WebClient client = new WebClient())
                {
                    client.CachePolicy = new RequestCachePolicy(RequestCacheLevel.NoCacheNoStore);
                    client.DownloadProgressChanged += client_DownloadProgressChanged;
                    client.DownloadFileCompleted += client_DownloadFileCompleted;
                    // The download runs asynchronously and finishes through the two handlers
                    // attached above.
                    client.DownloadFileAsync(new Uri("http://updates.example/scalare/download/scalare_update.zip"), downloadPath);
                }
            };
            worker.RunWorkerAsync();
        }

        private void client_DownloadProgressChanged(object sender, DownloadProgressChangedEventArgs e)
        {
            double bytesIn = e.BytesReceived;
            double totalBytes = e.TotalBytesToReceive;
            // For example, 512 of 2048 bytes gives 25.
            double percentage = bytesIn / totalBytes * 100;

            // The label and bar are updated on the window's dispatcher rather than directly from
            // the event.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                lblStatus.Text = "Downloaded " + e.BytesReceived + " of " + e.TotalBytesToReceive;
                progBar.Value = Math.Truncate(percentage);
            }));
        }

        private void client_DownloadFileCompleted(object sender, AsyncCompletedEventArgs e)
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                // An error or cancellation stops before extraction is attempted.
                if (e.Error != null || e.Cancelled)
                {
                    lblStatus.Text = "Error !";
                    return;
                }
                lblStatus.Text = "Completed";
                try
                {
                    ExtractZip(zipPath, extractPath);
                }
                catch (Exception)
                {
                    lblStatus2.Text = "Error !";
                }
            }));
        }

        private void btnClose_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void btnDownload_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                startDownload();
            }
            catch (Exception)
            {
                lblStatus.Text = "Error !";
            }
        }

        public void ExtractZip(string zipToExtract, string directory)
        {
            using (ZipFile zip = ZipFile.Read(zipToExtract))
            {
                zip.ExtractProgress += Zip_ExtractProgress;
                foreach (ZipEntry entry in zip)
                {
                    // Existing files in the directory are replaced without prompting.
                    entry.Extract(directory, ExtractExistingFileAction.OverwriteSilently);
                }
            }
        }

        private void Zip_ExtractProgress(object sender, ExtractProgressEventArgs e)
        {
            if (e.EventType == ZipProgressEventType.Extracting_EntryBytesWritten)
            {
                // Progress is per entry, so the bar restarts for each file. For example, 300 of
                // 1200 bytes gives 25 through integer division.
                progBar2.Value = e.BytesTransferred * 100 / e.TotalBytesToTransfer;
                // This can be reached once per entry, and each time it starts the deletion timer
                // again.
                if (progBar2.Value >= 100)
                {
                    lblStatus2.Text = "Completed";
                    timerDel.Start();
                }
            }
        }
    }
}

/*
 * Downloads the installer package for one release channel and checks it before handing it on.
 * DownloadInstallerContent reads the channel's entry from version.json next to the base URI,
 * downloads the listed file into a new per-call folder, and checks the file's RSA signature when
 * the transfer ends. Progress events go out as 0, then each new percentage, then 100. The returned
 * task is completed by hand through a TaskCompletionSource: it is cancelled with the token, and
 * when a step or the check fails DownloadFile is an empty string.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Net;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using log4net;
using MobileConcepts.Components.Http;
using WebInstaller.Helpers;
using WebInstaller.Helpers.RSA;

namespace WebInstaller.Installer.InstallationSteps
{
    public class WebDownloader : IInstallerStep
    {
        public struct DownloaderContent
        {
            public string DownloadFile;
            public string DownloadVersion;
        }

        private readonly Uri _baseUri;
        private readonly string _releaseChannel;

        private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod()?.DeclaringType);

        /// <summary>
        /// The channel name is lowercased before use, so "Live" and "LIVE" both look up "live" in
        /// the version data.
        /// </summary>
        public WebDownloader(Uri baseInstallerUri, string releaseChannel = "Live")
        {
            _baseUri = baseInstallerUri;
            _releaseChannel = releaseChannel.ToLower();
        }

        #region Implementation of IInstallerStep

        public event InstallationProgressChanged OnInstallationProgressChanged;

        public InstallationStep InstallationStep()
        {
            return WebInstaller.Installer.InstallationStep.Downloading;
        }

        public Task<DownloaderContent> DownloadInstallerContent(CancellationToken token, Settings settings)
        {
            var taskCompletion = new TaskCompletionSource<DownloaderContent>();
            Task.Run(async () =>
            {
                OnInstallationProgressChanged?.Invoke(InstallationStep(), 0);

                var installationSource = new InstallationSource(new Uri(_baseUri, "version.json"));
                await installationSource.InitializeServiceStatus(settings);
                var sourceData = await installationSource.GetSourceData(_releaseChannel);
                // With no data for the channel the caller gets an empty path and the version
                // "UNKNOWN", and no download is started.
                if (sourceData == null)
                {
                    Log.Fatal("Could not query version information file");
                    taskCompletion.SetResult(new DownloaderContent() {DownloadFile = string.Empty, DownloadVersion = "UNKNOWN"});
                    return;
                }

                var file = new Uri(sourceData.File);
                Log.Info($"Using installer content from {file}");
                var webClient = new DnsCachingWebClient();
                // Cancelling the token stops an in-flight WebClient transfer, not only the
                // Task.Run start.
                var cancelRegistration = token.Register(webClient.CancelAsync);
                var directory = PrepareDownloadDirectory();
                // A GUID name keeps the extension of the remote file, so "setup.exe" becomes
                // something like "<guid>.exe" and cannot clash with earlier downloads.
                var fileLocal = Path.Combine(directory, $"{Guid.NewGuid()}{Path.GetExtension(sourceData.File)}");
                // Starting at -1 lets the first report, even 0%, through. After that, repeated
                // events with the same percentage are dropped.
                int lastProgress = -1;
                webClient.DownloadProgressChanged += delegate(object sender, DownloadProgressChangedEventArgs e)
                {
                    if (e.ProgressPercentage != lastProgress)
                    {
                        lastProgress = e.ProgressPercentage;
                        OnInstallationProgressChanged?.Invoke(InstallationStep(), e.ProgressPercentage);
                    }
                };

                webClient.DownloadFileCompleted += delegate(object sender, AsyncCompletedEventArgs e)
                {
                    cancelRegistration.Dispose();
                    webClient.Dispose();
                    if (e.Cancelled)
                    {
                        taskCompletion.SetCanceled();
                        return;
                    }

                    if (e.Error != null)
                    {
                        Log.Fatal("Download failed", e.Error);
                        taskCompletion.SetResult(new DownloaderContent() {DownloadFile = string.Empty, DownloadVersion = sourceData.Version});
                        return;
                    }

                    OnInstallationProgressChanged?.Invoke(InstallationStep(), 100);
                    Log.Info("Download complete, checking file signature");
                    // Only the path of a file that passes the check is returned. On a failed check
                    // the version is still reported, so the caller can tell this case from a
                    // missing version entry, where it gets "UNKNOWN".
                    if (RsaHelper.VerifyFile(fileLocal, sourceData.Signature))
                    {
                        Log.Info("Signature passed validation");
                        taskCompletion.SetResult(new DownloaderContent() {DownloadFile = fileLocal, DownloadVersion = sourceData.Version});
                    }
                    else
                    {
                        Log.Fatal("Signature failed validation");
                        taskCompletion.SetResult(new DownloaderContent() {DownloadFile = string.Empty, DownloadVersion = sourceData.Version});
                    }
                };

                Log.Info("Downloading content");
                webClient.DownloadFileAsync(file, fileLocal);
            }, token).ContinueWith(run =>
            {
                // A cancelled start or a failed step before the transfer completes the task too.
                if (run.IsCanceled)
                {
                    taskCompletion.SetCanceled();
                }
                else if (run.IsFaulted)
                {
                    Log.Fatal("Download failed", run.Exception);
                    taskCompletion.SetResult(new DownloaderContent() {DownloadFile = string.Empty, DownloadVersion = "UNKNOWN"});
                }
            }, TaskContinuationOptions.ExecuteSynchronously);
            return taskCompletion.Task;
        }

        #endregion

        /// <summary>
        /// Each call makes a new GUID folder under the system profile's temp tree inside
        /// Environment.SystemDirectory. Access is restricted before emptying, so the folder is
        /// locked down before anything lands in it. Because the folder is new, the emptying step
        /// normally finds nothing.
        /// </summary>
        private static string PrepareDownloadDirectory()
        {
            string directory = Path.Combine(Environment.SystemDirectory, @"config\systemprofile\AppData\Local\Temp\NORVALIN\Update", $"{Guid.NewGuid()}");
            Directory.CreateDirectory(directory);
            DirectoryHelpers.SecureDirectoryAccess(directory);
            DirectoryHelpers.EmptyDirectory(directory);

            return directory;
        }
    }
}

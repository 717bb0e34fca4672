/*
 * Runs an installation from the web: fetches the click data, removes the previous generation, asks
 * for the terms, closes a running client, downloads and checks the package of the release channel,
 * unpacks it into the install directory and installs it. Each step's progress is handed on through
 * OnInstallationProgressChanged; the user's answers are asked for through the other events.
 */
using System;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using log4net;
using WebInstaller.Helpers;
using WebInstaller.Helpers.ClickData;
using WebInstaller.Installer.InstallationSteps;

namespace WebInstaller.Installer
{
    public class WebBasedInstaller
    {
        private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod()?.DeclaringType);

        private readonly string _installDirectory;
        private readonly Uri _baseInstallerUri;
        private readonly string _clickId;
        private readonly string _releaseChannel;
        /// <summary>
        /// Nothing resets this source, so once cancelled an instance stays cancelled, and a later
        /// StartInstallation gets an already cancelled token.
        /// </summary>
        private readonly CancellationTokenSource _cancellation = new CancellationTokenSource();
        /// <summary>
        /// Not readonly: StartInstallation replaces it with the click data's language when that one
        /// is supported.
        /// </summary>
        private string _language;

        public WebBasedInstaller(string installDirectory, Uri baseInstallerUri, string language, string clickId, string releaseChannel)
        {
            _installDirectory = installDirectory;
            _baseInstallerUri = baseInstallerUri;
            _language = language;
            _clickId = clickId;
            _releaseChannel = releaseChannel;
        }

        public event InstallationProgressChanged OnInstallationProgressChanged;
        public event Action<TaskCompletionSource<bool>> OnShowTermsAndConditions;
        public event Action<string> OnLanguageChanged;
        /// <summary>
        /// With several handlers, only the last one's return value is used; with none, the name
        /// passed on is null.
        /// </summary>
        public event Func<string> OnUninstallerStartMenuNameRequired;
        public event Action<TaskCompletionSource<bool>> OnCloseRunningProcesses;

        public bool IsCancellationRequested => _cancellation.IsCancellationRequested;

        public void CancelInstallation()
        {
            _cancellation.Cancel();
        }

        /// <summary>
        /// True when the package was installed. False when a step failed, or when the user declined
        /// the terms or refused to close the running client; these two also cancel the installation.
        /// </summary>
        public async Task<bool> StartInstallation()
        {
            var token = _cancellation.Token;
            try
            {
                var clickDataRequestor = new ClickDataRequestor(_clickId);
                // ReportProgress forwards every step's progress, so subscribers see one stream for
                // the whole installation.
                clickDataRequestor.OnInstallationProgressChanged += ReportProgress;
                await clickDataRequestor.GetClickData(token);
                var clickData = new ClickDataHelper(Globals.TrackingInitializer.ClickData);
                // The language is compared in lower case: click data "DE" becomes "de" if that is
                // in SupportedLanguages. Otherwise the constructor's language stays and
                // OnLanguageChanged is not raised.
                if (Array.IndexOf(Globals.SupportedLanguages, clickData.Language.ToLower()) > -1)
                {
                    _language = clickData.Language.ToLower();
                    OnLanguageChanged?.Invoke(_language);
                }

                var gen7Uninstaller = new Gen7Uninstaller();
                gen7Uninstaller.OnInstallationProgressChanged += ReportProgress;
                // IsGen7Installed is only checked when the click data allows removing old
                // versions.
                if (!clickData.DoNotUninstallOldVersions && gen7Uninstaller.IsGen7Installed())
                    await gen7Uninstaller.Uninstall();

                if (!clickData.SkipTermsAndConditions)
                {
                    // The handler receives the completion source and sets its result from the
                    // user's answer; the installation waits here until it does.
                    var termsAccepted = new TaskCompletionSource<bool>();
                    OnShowTermsAndConditions?.Invoke(termsAccepted);
                    if (!await termsAccepted.Task)
                        return Cancel("The terms and conditions were declined");
                }

                var closeRefused = false;
                // CloseProcess runs on a pool thread because its callback blocks on
                // closeAllowed.Task.Result until the user answers. Blocking there leaves the
                // calling thread free to show the question. The token given to Task.Run only keeps
                // the work from starting once cancelled.
                await Task.Run(() => ProcessHelpers.CloseProcess(Path.Combine(_installDirectory, "Dashboard.exe"), processName =>
                {
                    var closeAllowed = new TaskCompletionSource<bool>();
                    OnCloseRunningProcesses?.Invoke(closeAllowed);
                    closeRefused = !closeAllowed.Task.Result;
                    return !closeRefused;
                }), token);
                if (closeRefused)
                    return Cancel("Closing the running client was refused");

                // A release channel given to the constructor wins. When it is null or empty, the
                // click data's channel is used; for example, "Beta" is then sent as Environment
                // "beta".
                var releaseChannel = string.IsNullOrEmpty(_releaseChannel) ? clickData.ReleaseChannel : _releaseChannel;
                var webDownloader = new WebDownloader(_baseInstallerUri, releaseChannel);
                webDownloader.OnInstallationProgressChanged += ReportProgress;
                var content = await webDownloader.DownloadInstallerContent(token, new Settings
                {
                    Lang = _language,
                    Environment = releaseChannel.ToLower(),
                    Rid = _clickId,
                    InstallationCount = clickData.InstallationCounter
                });
                // A failed download or extraction returns false without cancelling, so
                // IsCancellationRequested still tells these apart from a refusal by the user.
                if (string.IsNullOrEmpty(content.DownloadFile))
                    return false;

                var contentExtractor = new ContentExtractor(_installDirectory);
                contentExtractor.OnInstallationProgressChanged += ReportProgress;
                if (!await contentExtractor.ExtractFiles(content.DownloadFile, token))
                    return false;

                var contentInstaller = new ContentInstaller(_installDirectory);
                contentInstaller.OnInstallationProgressChanged += ReportProgress;
                // The start menu name is asked for only now, right before installing.
                return await contentInstaller.InstallContent(clickData, _language, OnUninstallerStartMenuNameRequired?.Invoke(), content.DownloadVersion);
            }
            catch (OperationCanceledException)
            {
                Log.Info("Installation cancelled");
                return false;
            }
        }

        /// <summary>
        /// Cancelling the source is what makes IsCancellationRequested true for the caller after a
        /// refusal.
        /// </summary>
        private bool Cancel(string reason)
        {
            Log.Info(reason);
            CancelInstallation();
            return false;
        }

        private void ReportProgress(InstallationStep installationStep, int percentageProgress)
        {
            OnInstallationProgressChanged?.Invoke(installationStep, percentageProgress);
        }
    }
}

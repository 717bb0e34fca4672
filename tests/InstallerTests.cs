/*
 * Tests the full install and uninstall flows. The WebBasedInstaller tests supply click data
 * through the global tracking initializer and answer the terms and close-process prompts by
 * completing the TaskCompletionSource that each event hands over. They then read the local
 * server's request log, the registry and the download folder to see which steps ran. The
 * UnInstaller tests build what an installation leaves behind (a folder with a read-only file, two
 * shortcuts and an uninstall key). They check that each item is gone and that each step's progress
 * runs from 0 to 100.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Dashboard.Contracts.API.OAuth;
using Dashboard.MPAHelper.Tracking;
using Microsoft.Win32;
using WebInstaller.Helpers.FileSystem;
using WebInstaller.Helpers.Registry;
using WebInstaller.Installer;
using WebInstaller.Tracking.Events;
using Xunit;

namespace WebInstaller.Tests
{
    public class WebBasedInstallerTests : IDisposable
    {
        /// <summary>
        /// Uninstall key that marks the old generation as installed; Dispose deletes it whether or
        /// not the test removed it.
        /// </summary>
        private const string Gen7Key = "Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\ZentaVik 7";

        // Where WebDownloader puts a download; under Mono the system folder is empty, so it lies in the working folder.
        private static readonly string DownloadRoot = Path.Combine(Environment.SystemDirectory, @"config\systemprofile\AppData\Local\Temp\NORVALIN\Update");

        private readonly LocalServer _server = new LocalServer();
        private readonly List<InstallationStep> _steps = new List<InstallationStep>();
        private readonly List<string> _languages = new List<string>();
        private int _termsShown;

        public WebBasedInstallerTests()
        {
            TestSupport.Theme.GetHashCode();
            CgApiGlobalOAuthData.OAuthRequestInfos = new OAuthRequestInfos { BaseUri = _server.BaseUri };
            _server.Answer("/servicestatus", "{}");
            Globals.TrackingInitializer = new TrackingInitializer<WebInstallerClickData>();
            // The download folder is cleared first, so a later Directory.Exists check proves this
            // test fetched something.
            if (Directory.Exists(DownloadRoot))
                Directory.Delete(DownloadRoot, true);
        }

        public void Dispose()
        {
            RegistryHelper.GetLocalMaschineRegistry().DeleteSubKeyTree(Gen7Key, false);
            _server.Dispose();
        }

        /// <summary>
        /// clickData holds alternating keys and values, so ("language", "DE") becomes one Custom
        /// entry; an odd count would read past the end.
        /// </summary>
        private WebBasedInstaller Installer(bool acceptTerms, params string[] clickData)
        {
            var custom = new Dictionary<string, string>();
            for (var i = 0; i < clickData.Length; i += 2)
                custom[clickData[i]] = clickData[i + 1];
            Globals.TrackingInitializer.ClickData.Custom = custom;

            var installer = new WebBasedInstaller(TestSupport.NewTempDirectory(), _server.BaseUri, "en", "click42", null);
            installer.OnInstallationProgressChanged += (step, percentage) =>
            {
                // The lock is there because progress can arrive from other threads; each step is
                // kept only at its first report, so _steps records the order in which steps first
                // appeared.
                lock (_steps)
                    if (!_steps.Contains(step)) _steps.Add(step);
            };
            installer.OnLanguageChanged += _languages.Add;
            installer.OnShowTermsAndConditions += answer =>
            {
                _termsShown++;
                // Completing the TaskCompletionSource answers the prompt; false means the terms
                // were declined.
                answer.TrySetResult(acceptTerms);
            };
            return installer;
        }

        [Fact]
        public async Task StartInstallation_RunsTheStepsInOrder_WithTheClickDatasLanguageAndChannel()
        {
            RegistryHelper.GetLocalMaschineRegistry().CreateSubKey(Gen7Key).Close();
            // Only a beta channel is listed, so the download happens only if the click data's
            // "Beta" is used as the channel; the empty signature means the package can never
            // verify.
            _server.Answer("/version.json", "{\"beta\":{\"File\":\"" + _server.BaseUri + "package.zip\",\"Version\":\"8.2\",\"Signature\":\"\"}}");

            // Under Mono the download fails where WebDownloader restricts its folder's access rules.
            Assert.False(await Installer(true, "language", "DE", "releaseChannel", "Beta").StartInstallation());

            Assert.True(Directory.Exists(DownloadRoot), "the package of the click data's channel was not fetched");
            // "DE" came in, so the language is expected to be lowercased before OnLanguageChanged
            // is raised.
            Assert.Equal(new[] { "de" }, _languages);
            Assert.Equal(1, _termsShown);
            // Exactly these three steps in this order; the failed download stops the run before
            // any later step reports.
            Assert.Equal(new[] { InstallationStep.RetrievingClickId, InstallationStep.UninstallingGen7, InstallationStep.Downloading }, _steps.ToArray());
            // The key is gone, which shows the old generation's removal ran before the download.
            Assert.Null(RegistryHelper.GetLocalMaschineRegistry().OpenSubKey(Gen7Key));
            Assert.Contains("app_language=de", _server.Requests.First(r => r.AbsolutePath == "/servicestatus").Query);
        }

        [Fact]
        public async Task DecliningTheTerms_CancelsTheInstallation_AndDownloadsNothing()
        {
            var installer = Installer(false);

            Assert.False(await installer.StartInstallation());

            Assert.True(installer.IsCancellationRequested);
            // Declining must stop the run before the version data is requested.
            Assert.DoesNotContain(_server.Requests, r => r.AbsolutePath == "/version.json");
        }

        [Fact]
        public async Task ClickDataCanSkipTheTermsAndTheOldGenerationsRemoval_AndMissingVersionDataFailsWithoutCancelling()
        {
            RegistryHelper.GetLocalMaschineRegistry().CreateSubKey(Gen7Key).Close();
            // Empty version data makes the run fail at the download.
            _server.Answer("/version.json", "{}");
            var installer = Installer(true, "skipTermsAndConditions", "true", "doNotUninstallOldVersions", "true");

            Assert.False(await installer.StartInstallation());

            // Unlike a decline, missing version data is expected to fail without setting the
            // cancellation flag.
            Assert.False(installer.IsCancellationRequested);
            Assert.Equal(0, _termsShown);
            // doNotUninstallOldVersions is expected to keep the old generation's key.
            Assert.NotNull(RegistryHelper.GetLocalMaschineRegistry().OpenSubKey(Gen7Key));
            Assert.Contains(_server.Requests, r => r.AbsolutePath == "/version.json");
        }

        [Fact]
        public async Task RefusingToCloseTheRunningClient_CancelsTheInstallation()
        {
            var client = Path.Combine(TestSupport.NewTempDirectory(), "Dashboard");
            File.Copy("/bin/sleep", client);
            var process = System.Diagnostics.Process.Start(client, "60");
            try
            {
                var installer = Installer(true);
                // Answering false refuses to close the running client, which is expected to cancel
                // the run and leave the process alive.
                installer.OnCloseRunningProcesses += answer => answer.TrySetResult(false);

                Assert.False(await installer.StartInstallation());

                Assert.True(installer.IsCancellationRequested);
                Assert.False(process.HasExited);
            }
            finally
            {
                // The kill is unconditional because this test expects the process to survive.
                process.Kill();
            }
        }
    }

    public class UnInstallerTests
    {
        private readonly List<KeyValuePair<InstallationStep, int>> _progress = new List<KeyValuePair<InstallationStep, int>>();
        /// <summary>
        /// The product name comes from the theme because the test builds the install folder,
        /// shortcut and key names from it.
        /// </summary>
        private readonly string _productName = TestSupport.Theme.ProductName;

        private async Task Uninstall(string installDirectory)
        {
            var unInstaller = new UnInstaller(installDirectory);
            unInstaller.OnInstallationProgressChanged += (step, percentage) => _progress.Add(new KeyValuePair<InstallationStep, int>(step, percentage));
            await unInstaller.StartUninstallation();
        }

        [Fact]
        public async Task StartUninstallation_RemovesWhatTheInstallationCreated_InThreeSteps()
        {
            var installDirectory = Path.Combine(TestSupport.NewTempDirectory(), _productName);
            Directory.CreateDirectory(Path.Combine(installDirectory, "ExceptionLogs"));
            File.WriteAllText(Path.Combine(installDirectory, "Dashboard.dll"), "client");
            // A read-only file, so the deletion must get past that attribute.
            File.SetAttributes(Path.Combine(installDirectory, "Dashboard.dll"), FileAttributes.ReadOnly);
            var shortcut = new System.Diagnostics.ProcessStartInfo { FileName = Path.Combine(installDirectory, "Dashboard.exe"), WorkingDirectory = installDirectory };
            var desktopShortcut = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Desktop), _productName + ".lnk");
            var startMenuFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonStartMenu), "Programs", _productName);
            Assert.True(FileSystemHelpers.CreateShortcut(desktopShortcut, shortcut));
            Assert.True(FileSystemHelpers.CreateShortcut(Path.Combine(startMenuFolder, _productName + ".lnk"), shortcut));
            var uninstallKey = "Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\" + _productName;
            using (var key = RegistryHelper.GetLocalMaschineRegistry().CreateSubKey(uninstallKey))
                key.SetValue("InstallDir", installDirectory);

            await Uninstall(installDirectory);

            Assert.False(Directory.Exists(installDirectory));
            Assert.False(File.Exists(desktopShortcut));
            Assert.False(Directory.Exists(startMenuFolder));
            Assert.Null(RegistryHelper.GetLocalMaschineRegistry().OpenSubKey(uninstallKey));
            // Distinct keeps the order of first appearance, so the three steps must each start in
            // this order.
            Assert.Equal(new[] { InstallationStep.MetaUninstallation, InstallationStep.DeletingFiles, InstallationStep.DeletingUninstallationEntry },
                _progress.Select(p => p.Key).Distinct().ToArray());
            // Each step's first report must be 0 and its last report must be 100.
            Assert.All(_progress.GroupBy(p => p.Key), step => Assert.Equal(new[] { 0, 100 }, new[] { step.First().Value, step.Last().Value }));
        }

        [Fact]
        public async Task StartUninstallation_CompletesWhenNothingIsInstalled()
        {
            // A folder that does not exist: the uninstallation must still finish, with
            // DeletingUninstallationEntry at 100 as its last report.
            await Uninstall(Path.Combine(TestSupport.NewTempDirectory(), "missing"));

            Assert.Equal(InstallationStep.DeletingUninstallationEntry, _progress.Last().Key);
            Assert.Equal(100, _progress.Last().Value);
        }
    }
}

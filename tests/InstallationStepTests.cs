/*
 * Tests each installation step on its own: archive extraction, the version source and downloader
 * against a local HTTP server, content installation, removal of the old generation, and closing a
 * running process. The tests use the real registry, file system and processes, and the test
 * collection is not run in parallel. xUnit builds a new class instance for each test, so each
 * downloader test gets its own server. Its Dispose also deletes the settings key that a test may
 * have written.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Dashboard.Contracts.API.OAuth;
using WebInstaller.Helpers;
using WebInstaller.Helpers.ClickData;
using WebInstaller.Helpers.Registry;
using WebInstaller.Installer;
using WebInstaller.Installer.InstallationSteps;
using WebInstaller.Tracking.Events;
using Xunit;

namespace WebInstaller.Tests
{
    public class ContentExtractorTests
    {
        [Fact]
        public async Task ExtractFiles_UnpacksZipAnd7zWithTheirFolders_AndDeletesTheArchive()
        {
            // Both formats get the same assertions, so extraction must keep subfolders, end at
            // 100% and delete the archive for zip and 7z alike.
            foreach (var archiveName in new[] { "package.zip", "package.7z" })
            {
                var archive = Path.Combine(TestSupport.NewTempDirectory(), archiveName);
                File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "TestData", archiveName), archive);
                // The install folder does not exist yet, so the extractor is expected to create
                // it.
                var installDirectory = Path.Combine(TestSupport.NewTempDirectory(), "ZentaVik 8");
                var extractor = new ContentExtractor(installDirectory);
                var progress = new List<int>();
                extractor.OnInstallationProgressChanged += (step, percentage) => progress.Add(percentage);

                Assert.True(await extractor.ExtractFiles(archive, CancellationToken.None));

                Assert.Equal("root file\n", File.ReadAllText(Path.Combine(installDirectory, "root.txt")));
                Assert.Equal("nested file\n", File.ReadAllText(Path.Combine(installDirectory, "bin", "sub", "nested.txt")));
                // Only the last report is checked, so how many percentages come before it, and
                // which ones, is left open.
                Assert.Equal(100, progress.Last());
                Assert.False(File.Exists(archive));
            }
        }

        [Fact]
        public async Task ExtractFiles_RefusesAnUnknownArchiveType()
        {
            // A .rar name with plain text inside is expected to make ExtractFiles return false
            // rather than throw.
            var archive = Path.Combine(TestSupport.NewTempDirectory(), "package.rar");
            File.WriteAllText(archive, "not an archive");

            Assert.False(await new ContentExtractor(TestSupport.NewTempDirectory()).ExtractFiles(archive, CancellationToken.None));
        }
    }

    public class DownloadTests : IDisposable
    {
        private const string SettingsKey = "SOFTWARE\\ZentaVik";
        private readonly LocalServer _server = new LocalServer();

        public DownloadTests()
        {
            // Reads the theme only to create the theme manager early; the getter retries once
            // after a TypeLoadException, so later reads of theme data succeed.
            TestSupport.Theme.GetHashCode();
            // Points the OAuth base address at the local server so the service-status request
            // lands there; the empty JSON object lets initialisation finish without data.
            CgApiGlobalOAuthData.OAuthRequestInfos = new OAuthRequestInfos { BaseUri = _server.BaseUri };
            _server.Answer("/servicestatus", "{}");
        }

        public void Dispose()
        {
            // The false argument avoids an exception when the key is missing, because only one
            // test creates it.
            RegistryHelper.GetLocalMaschineRegistry().DeleteSubKeyTree(SettingsKey, false);
            _server.Dispose();
        }

        [Fact]
        public async Task GetSourceData_TakesTheAskedChannelElseLive()
        {
            // The version data has no "dev" channel, so the second lookup is expected to fall back
            // to live's 8.1.
            _server.Answer("/version.json", "{\"live\":{\"Version\":\"8.1\"},\"beta\":{\"Version\":\"8.2\"}}");
            var source = new InstallationSource(new Uri(_server.BaseUri, "version.json"));
            await source.InitializeServiceStatus(new Settings());

            Assert.Equal("8.2", (await source.GetSourceData("beta")).Version);
            Assert.Equal("8.1", (await source.GetSourceData("dev")).Version);
        }

        [Fact]
        public async Task InitializeServiceStatus_SendsTheSettings_AndPicksTheRegistrysSubVersion()
        {
            // The using block closes the key before the source reads the value.
            using (var key = RegistryHelper.GetLocalMaschineRegistry().CreateSubKey(SettingsKey))
                key.SetValue("versionIdentifier", "b");
            // Live lists two sub-versions; the registry value "b" is expected to select 8.1b over
            // the other entry.
            _server.Answer("/version.json", "{\"live\":{\"Version\":\"8.1\",\"Versions\":[{\"Identifier\":\"a\",\"Version\":\"8.1a\"},{\"Identifier\":\"b\",\"Version\":\"8.1b\"}]}}");
            var source = new InstallationSource(new Uri(_server.BaseUri, "version.json"));

            await source.InitializeServiceStatus(new Settings { Lang = "de", Environment = "beta", Rid = "click42", InstallationCount = 3 });

            // Single also asserts that InitializeServiceStatus sent exactly one service-status
            // request.
            var query = _server.Requests.Single(r => r.AbsolutePath == "/servicestatus").Query;
            foreach (var parameter in new[] { "os=win", "app_language=de", "environment=beta", "rid=click42", "app_installation_count=3", "versionIdentifier=b" })
                Assert.Contains(parameter, query);
            Assert.Equal("8.1b", (await source.GetSourceData("live")).Version);
        }

        [Fact]
        public async Task DownloadInstallerContent_WithoutVersionDataGivesNoFileAndAnUnknownVersion()
        {
            // Empty JSON means no channel at all; the downloader is expected to return an empty
            // file name and "UNKNOWN".
            _server.Answer("/version.json", "{}");

            var content = await new WebDownloader(_server.BaseUri).DownloadInstallerContent(CancellationToken.None, new Settings());

            Assert.Equal(string.Empty, content.DownloadFile);
            Assert.Equal("UNKNOWN", content.DownloadVersion);
        }

        [Fact]
        public async Task DownloadInstallerContent_CompletesWhenTheListedFileIsNoAbsoluteUri_OrTheTokenIsAlreadyCancelled()
        {
            // "File" is a relative name, not an absolute URI, so the download cannot start.
            _server.Answer("/version.json", "{\"live\":{\"File\":\"package.zip\",\"Version\":\"8.1\"}}");

            var failed = new WebDownloader(_server.BaseUri).DownloadInstallerContent(CancellationToken.None, new Settings());
            // A token created already cancelled; this call is expected to end in the Canceled
            // state.
            var cancelled = new WebDownloader(_server.BaseUri).DownloadInstallerContent(new CancellationToken(true), new Settings());

            // WhenAny against a 5-second delay turns a hang into a failed assertion instead of a
            // stuck test run.
            Assert.Same(failed, await Task.WhenAny(failed, Task.Delay(5000)));
            Assert.Equal(string.Empty, (await failed).DownloadFile);
            Assert.Same(cancelled, await Task.WhenAny(cancelled, Task.Delay(5000)));
            Assert.True(cancelled.IsCanceled);
        }
    }

    public class ContentInstallerTests
    {
        [Fact]
        public async Task InstallContent_ReportsAFailedStep()
        {
            TestSupport.Theme.GetHashCode();
            var installDirectory = Path.Combine(TestSupport.NewTempDirectory(), "ZentaVik 8");
            // A plain file sits at the install folder's path, so creating that folder fails and
            // InstallContent is expected to return false.
            File.WriteAllText(installDirectory, "a file where the folder belongs");

            Assert.False(await new ContentInstaller(installDirectory).InstallContent(new ClickDataHelper(new WebInstallerClickData()), "en", "Uninstall {0}", "8.1"));
        }
    }

    public class Gen7UninstallerTests
    {
        private const string UninstallKey = "Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\";

        [Fact]
        public async Task Uninstall_RemovesTheKeysFilesAndShortcutsOfTheOldGeneration()
        {
            var registry = RegistryHelper.GetLocalMaschineRegistry();
            // Registers the old generation under both uninstall key names before checking that
            // IsGen7Installed reports true.
            registry.CreateSubKey(UninstallKey + "ZentaVik 7_is1").Close();
            registry.CreateSubKey(UninstallKey + "ZentaVik 7").Close();
            var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "ZentaVik 7");
            // The data file lies in a subfolder, so the folder's removal must be recursive.
            Directory.CreateDirectory(Path.Combine(folder, "lib"));
            File.WriteAllText(Path.Combine(folder, "lib", "data.bin"), "old");
            var desktop = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
            // The desktop folder may not exist on the test machine, and the shortcut file needs
            // it.
            Directory.CreateDirectory(desktop);
            File.WriteAllText(Path.Combine(desktop, "ZentaVik 7.lnk"), "link");
            var startMenu = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonStartMenu), "Programs", "ZentaVik 7");
            Directory.CreateDirectory(startMenu);
            var uninstaller = new Gen7Uninstaller();
            Assert.True(uninstaller.IsGen7Installed());

            Assert.True(await uninstaller.Uninstall());

            Assert.False(uninstaller.IsGen7Installed());
            Assert.False(Directory.Exists(folder));
            Assert.False(File.Exists(Path.Combine(desktop, "ZentaVik 7.lnk")));
            Assert.False(Directory.Exists(startMenu));
        }
    }

    public class ProcessHelpersTests
    {
        [Fact]
        public void CloseProcess_ClosesOnlyWhenTheCallbackAgrees()
        {
            var program = Path.Combine(TestSupport.NewTempDirectory(), "Dashboard");
            // A copy of the system's sleep program under the client's file name gives a real
            // process to close.
            File.Copy("/bin/sleep", program);
            var process = System.Diagnostics.Process.Start(program, "60");
            try
            {
                // The path with ".exe" appended is expected to match the running process; a
                // callback that answers false must leave it running and make the call return
                // false.
                Assert.False(ProcessHelpers.CloseProcess(program + ".exe", name => false));
                Assert.False(process.HasExited);

                Assert.True(ProcessHelpers.CloseProcess(program + ".exe", name => true));
                Assert.True(process.WaitForExit(5000));
            }
            finally
            {
                // Kills the process if it is still alive, so a failed assertion does not leave a
                // 60-second process behind.
                if (!process.HasExited)
                    process.Kill();
            }
        }
    }
}

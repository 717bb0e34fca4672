/*
 * Performs the main install step once the files are in place. It prepares registry settings and a
 * world-writable log directory, stores click data, and recreates the desktop and start menu
 * shortcuts. It then registers an uninstaller, runs the installed executable with /install, and
 * starts it with /firststart. InstallContent drives these steps in a fixed order and reports
 * progress at set points from 0 to 100. ProcessClickData sets the _hasAuth flag that the final
 * launch reads to decide on a quoted /login argument, so it must run first, and any exception ends
 * the step with false.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using log4net;
using Microsoft.Win32;
using MobileConcepts.Helpers;
using MobileConcepts.Settings;
using WebInstaller.Helpers;
using WebInstaller.Helpers.ClickData;
using WebInstaller.Helpers.FileSystem;
using WebInstaller.Helpers.Registry;
using WebInstaller.Theming;

namespace WebInstaller.Installer.InstallationSteps
{
    public class ContentInstaller : IInstallerStep
    {
        private readonly string _executable;
        private readonly string _installDirectory;
        private readonly string _startMenuFolder;
        /// <summary>
        /// Set by ProcessClickData only when the click data carries an auth value and the
        /// installation counter is below Globals.MaxUniqueInstallations; read when the product is
        /// first started.
        /// </summary>
        private bool _hasAuth;
        private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public ContentInstaller(string installDirectory)
        {
            _installDirectory = installDirectory;
            _executable = Path.Combine(_installDirectory, "Dashboard.exe");
            // The start menu folder is the product name under the all-users start menu's Programs
            // folder. An existing one is deleted before new shortcuts are written into it.
            _startMenuFolder = Path.Combine(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonStartMenu), "Programs"), ApplicationThemeManager.Current.ProductName);
        }

        public event InstallationProgressChanged OnInstallationProgressChanged;

        public InstallationStep InstallationStep()
        {
            return Installer.InstallationStep.Installing;
        }

        /// <summary>
        /// uninstallerShortCutName is a format string whose {0} becomes the product name. A null
        /// clickData ends the step with false at SetLoginServer, because LoginServer is read there
        /// unconditionally.
        /// </summary>
        public Task<bool> InstallContent(ClickDataHelper clickData, string installLanguage, string uninstallerShortCutName, string installVersion)
        {
            return Task.Run(async () =>
            {
                try
                {
                    OnInstallationProgressChanged?.Invoke(InstallationStep(), 0);
                    
                    CreateGlobalSettingsKey();

                    Log.Info("Create debug directory");
                    CreateDebugLogDir();

                    OnInstallationProgressChanged?.Invoke(InstallationStep(), 20);

                    Log.Info("Process click data");
                    await ProcessClickData(clickData);

                    OnInstallationProgressChanged?.Invoke(InstallationStep(), 40);
                    
                    // Deleting the whole folder drops any shortcuts left in it by an earlier
                    // install.
                    if (Directory.Exists(_startMenuFolder))
                    {
                        Log.Info("Removing already existing start menu folder");
                        Directory.Delete(_startMenuFolder, true);
                    }
                    var shortCut = new ProcessStartInfo
                    {
                        FileName = _executable,
                        WorkingDirectory = _installDirectory
                    };
                    FileSystemHelpers.CreateShortcut(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Desktop), ApplicationThemeManager.Current.ProductName + ".lnk"), shortCut);
                    FileSystemHelpers.CreateShortcut(Path.Combine(_startMenuFolder, ApplicationThemeManager.Current.ProductName + ".lnk"), shortCut);

                    OnInstallationProgressChanged?.Invoke(InstallationStep(), 50);

                    // The uninstaller registration runs on Globals.MainTaskScheduler instead of
                    // this pool thread. It is awaited, so SetLanguage does not start until it
                    // ends, and DenyChildAttach keeps nested tasks from attaching to it.
                    await Task.Factory.StartNew(() =>
                    {
                        Log.Info("Creating uninstaller entry");
                        CreateUninstallerEntry(_startMenuFolder, uninstallerShortCutName, installVersion);
                    }, CancellationToken.None, TaskCreationOptions.DenyChildAttach, Globals.MainTaskScheduler);

                    SetLanguage(installLanguage);

                    SetLoginServer(clickData.LoginServer);

                    OnInstallationProgressChanged?.Invoke(InstallationStep(), 60);

                    Log.Info($"Installing {ApplicationThemeManager.Current.ProductNameShort}");

                    // Awaited so the /install pass finishes before the first start below.
                    await ProcessHelpers.RunProcessAsync(_executable, "/install", true, false);

                    OnInstallationProgressChanged?.Invoke(InstallationStep(), 70);

                    var startArgs = "/firststart";
                    Log.Info($"Starting {ApplicationThemeManager.Current.ProductNameShort} with {startArgs}");
                    // With /upgrade on the installer's command line, ProcessClickData returns
                    // early and _hasAuth stays false, so /login is only ever added on a fresh
                    // install.
                    if (_hasAuth && !Environment.GetCommandLineArgs().Contains("/upgrade"))
                    {
                        startArgs += " /login " + QuoteArgument(clickData.Auth);
                    }
                    ProcessExecuteHelpers.ExecuteProcessUnElevated(_executable, startArgs);

                    OnInstallationProgressChanged?.Invoke(InstallationStep(), 100);
                    return true;
                }
                catch (Exception ex)
                {
                    Log.Fatal("ContentInstaller failed", ex);
                    return false;
                }
            });
        }

        /// <summary>
        /// Wraps a value in double quotes following the Windows command-line convention, where
        /// backslashes are literal unless they come before a quote. A run of n backslashes before a
        /// quote becomes 2n+1, and a trailing run becomes 2n before the closing quote. For example,
        /// C:\x\ becomes "C:\x\\" and a\"b becomes "a\\\"b".
        /// </summary>
        private static string QuoteArgument(string value)
        {
            var builder = new StringBuilder("\"");
            var backslashes = 0;
            foreach (var c in value)
            {
                if (c == '\\')
                {
                    backslashes++;
                    // Backslashes are held back and counted until the next character shows whether
                    // they need doubling.
                    continue;
                }

                if (c == '"')
                {
                    builder.Append('\\', backslashes * 2 + 1);
                }
                else
                {
                    builder.Append('\\', backslashes);
                }

                builder.Append(c);
                backslashes = 0;
            }

            builder.Append('\\', backslashes * 2);
            builder.Append('"');
            return builder.ToString();
        }

        /// <summary>
        /// Copies the running installer into the install directory as WebInstaller.exe and
        /// registers it with /uninstall in the machine-wide uninstall list under the product name.
        /// A failed copy is swallowed, so the registry entry and shortcut are still written.
        /// </summary>
        private void CreateUninstallerEntry(string startMenuFolder, string uninstallerShortCutName, string installVersion)
        {
            var uninstaller = Path.Combine(_installDirectory, "WebInstaller.exe");
            try
            {
                File.Copy(Assembly.GetExecutingAssembly().Location, uninstaller, true);
            }
            catch (Exception)
            {
            }

            // Any existing key named after the product plus "_is1" is deleted first, and no
            // exception is raised when it does not exist. Only the key under the bare product name
            // then remains.
            RegistryHelper.GetLocalMaschineRegistry().DeleteSubKeyTree("Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\" + ApplicationThemeManager.Current.ProductName + "_is1", false);
            using (var uninstallKey = RegistryHelper.GetLocalMaschineRegistry().CreateSubKey("Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\" + ApplicationThemeManager.Current.ProductName))
            {
                // CreateSubKey opens the key if it already exists, so values from an earlier
                // install are overwritten. The null checks skip every write if no key is returned.
                uninstallKey?.SetValue("DisplayIcon", _executable);
                uninstallKey?.SetValue("DisplayName", ApplicationThemeManager.Current.ProductName);
                uninstallKey?.SetValue("DisplayVersion", installVersion);
                uninstallKey?.SetValue("InstallDir", _installDirectory);
                uninstallKey?.SetValue("NoModify", 1);
                uninstallKey?.SetValue("NoRepair", 1);
                uninstallKey?.SetValue("Publisher", ApplicationThemeManager.Current.GetPublisher());
                uninstallKey?.SetValue("UninstallString", "\"" + uninstaller + "\" /uninstall");
            }

            var shortCut = new ProcessStartInfo
            {
                FileName = uninstaller,
                Arguments = "/uninstall",
                WorkingDirectory = _installDirectory
            };
            // For example, a format of "Uninstall {0}" with product name P gives "Uninstall P.lnk"
            // in the start menu folder.
            FileSystemHelpers.CreateShortcut(Path.Combine(startMenuFolder, string.Format(uninstallerShortCutName, ApplicationThemeManager.Current.ProductName) + ".lnk"), shortCut);
        }

        /// <summary>
        /// Makes the global settings key for the short product name writable if it does not exist
        /// yet. Errors are logged and not rethrown, so the install goes on.
        /// </summary>
        private static void CreateGlobalSettingsKey()
        {
            try
            {
                if (!RegistrySettingsStorage.SettingsKeyExists(ApplicationThemeManager.Current.ProductNameShort, true))
                {
                    RegistrySettingsStorage.SetGlobalScopeReadWriteable(ApplicationThemeManager.Current.ProductNameShort);
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex.ExceptionDetails());
            }
        }

        private static void SetLanguage(string installLanguage)
        {
            // The language is stored lower-cased in the current user's settings key. A null
            // installLanguage throws here and fails the whole step.
            using (var settingsKey = RegistryHelper.GetCurrentUserRegistryKey().CreateSubKey("Software\\" + ApplicationThemeManager.Current.ProductNameShort))
            {
                settingsKey?.SetValue("Language", installLanguage.ToLower());
            }
        }

        /// <summary>
        /// Stores the login server for the current user only when it is non-empty and ends with one
        /// of the two accepted suffixes. Any other value is ignored and nothing is written.
        /// </summary>
        private static void SetLoginServer(string loginServer)
        {
            if (string.IsNullOrEmpty(loginServer))
            {
                return;
            }

            if (!loginServer.EndsWith(".loginservice.example") && !loginServer.EndsWith(".authservice.example"))
            {
                return;
            }

            using (var settingsKey = RegistryHelper.GetCurrentUserRegistryKey().CreateSubKey("Software\\" + ApplicationThemeManager.Current.ProductNameShort))
            {
                settingsKey?.SetValue("LoginServer", loginServer);
            }
        }

        /// <summary>
        /// Encrypts a string with the Windows data protection API and returns it as Base64. With
        /// globalScope the machine scope is used, so any account on this machine can decrypt it;
        /// otherwise only the current user can. On a CryptographicException it returns an empty
        /// string, which the caller stores as is.
        /// </summary>
        private static string EncryptUserString(string aString, bool globalScope = false)
        {
            try
            {
                var scope = DataProtectionScope.CurrentUser;
                if (globalScope)
                {
                    scope = DataProtectionScope.LocalMachine;
                }

                var encryptedBytes = ProtectedData.Protect(Encoding.UTF8.GetBytes(aString), null, scope);
                return Convert.ToBase64String(encryptedBytes);
            }
            catch (CryptographicException)
            {
                return string.Empty;
            }
            
        }

        /// <summary>
        /// Writes click data to the machine-wide settings key and its KVStore subkey. An /upgrade
        /// run only marks the bundle as "Core" and returns, leaving the click id, tracking ids,
        /// counter and _hasAuth untouched. When there is no click data, nothing is written.
        /// </summary>
        private async Task ProcessClickData(ClickDataHelper clickDataHelper)
        {
            if (Environment.GetCommandLineArgs().Contains("/upgrade"))
            {
                using (var settingsKey = RegistryHelper.GetLocalMaschineRegistry().CreateSubKey("Software\\" + ApplicationThemeManager.Current.ProductNameShort))
                {
                    settingsKey?.SetValue("Bundle", "Core");
                }
                return;
            }

            if (clickDataHelper?.ClickData == null)
                return;

            using (var settingsKey = RegistryHelper.GetLocalMaschineRegistry().CreateSubKey("Software\\" + ApplicationThemeManager.Current.ProductNameShort))
            {
                settingsKey?.SetValue("ClickId", clickDataHelper.ClickId);
                settingsKey?.SetValue("WebInstallerVersion", Assembly.GetEntryAssembly().GetName().Version.ToString());
                if (!string.IsNullOrEmpty(clickDataHelper.AffiliateId))
                {
                    settingsKey?.SetValue("AffiliateId", clickDataHelper.AffiliateId);
                }

                // The distinct id and the auth flag are taken only while the counter is below the
                // limit. For example, with a limit of 3, counters 0, 1 and 2 qualify and 3 does
                // not.
                if (clickDataHelper.InstallationCounter < Globals.MaxUniqueInstallations)
                {
                    if (!string.IsNullOrEmpty(Dashboard.Mixpanel.TrackingFramework.Mixpanel.BaseMixpanelObject.DistinctId))
                    {
                        var encryptedMixpanelGuid = EncryptUserString(Dashboard.Mixpanel.TrackingFramework.Mixpanel.BaseMixpanelObject.DistinctId, true);
                        settingsKey?.SetValue("DistinctId", encryptedMixpanelGuid);
                        settingsKey?.SetValue("ENC_CertID", encryptedMixpanelGuid);
                    }

                    if (!string.IsNullOrEmpty(clickDataHelper.Auth))
                    {
                        _hasAuth = true;
                    }
                }

                settingsKey?.SetValue("Bundle", clickDataHelper.Bundle);

                if (!string.IsNullOrEmpty(clickDataHelper.ReleaseChannel))
                {
                    settingsKey?.SetValue("ReleaseChannel", clickDataHelper.ReleaseChannel);
                }
            }

            // The counter is incremented after the comparison above, so it affects later reads
            // from this helper, not the checks made for this install.
            clickDataHelper.InstallationCounter++;

            using (var reg = RegistryHelper.GetLocalMaschineRegistry().CreateSubKey("Software\\" + ApplicationThemeManager.Current.ProductNameShort + "\\KVStore"))
            {
                // Each awaited key-value pair is written as a value under the KVStore subkey,
                // replacing any value with the same name.
                foreach (var kvStoreValue in await clickDataHelper.GetKvStoreValues())
                {
                    reg?.SetValue(kvStoreValue.Key, kvStoreValue.Value);
                }
            }
        }

        private void CreateDebugLogDir()
        {
            // create log directory in installation path and allow every user to write to it
            var logPath = Path.Combine(_installDirectory, "ExceptionLogs");
            Directory.CreateDirectory(logPath);
            var logDir = new DirectoryInfo(logPath);
            var logDirAccessControl = logDir.GetAccessControl();
            var worldAccessIdentity = new SecurityIdentifier(WellKnownSidType.WorldSid, null);
            // The rule is added to the existing access list, so inherited and earlier permissions
            // stay in place. Modify lets every user create, change and delete files here.
            logDirAccessControl.AddAccessRule(new FileSystemAccessRule(worldAccessIdentity, FileSystemRights.Modify, AccessControlType.Allow));
            logDir.SetAccessControl(logDirAccessControl);
        }
    }
}

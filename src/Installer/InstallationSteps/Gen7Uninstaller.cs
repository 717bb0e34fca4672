/*
 * Removes an earlier generation of the product before the new one is installed. IsGen7Installed
 * reports whether either of two uninstall registry keys exists. Uninstall deletes both keys and
 * asks the old executable to exit and then uninstall itself. It then runs the updater's uninstall
 * and deletes the program folder, desktop shortcut and start menu folder, raising progress between
 * stages. Each removal is skipped when its file or folder is absent, and the task returns true
 * unless an exception faults it.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Microsoft.Win32;
using MobileConcepts.Helpers;
using WebInstaller.Helpers;
using WebInstaller.Helpers.Registry;
using WebInstaller.Theming;

namespace WebInstaller.Installer.InstallationSteps
{
    public class Gen7Uninstaller : IInstallerStep
    {
        /// <summary>
        /// The two uninstall keys differ only by the "_is1" suffix; both are checked and both are
        /// deleted.
        /// </summary>
        private const string InnoSetupRegKey = "Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\ZentaVik 7_is1";
        private const string WebInstallerSetupKey = "Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\ZentaVik 7";
        private const string Gen7ProductName = "ZentaVik 7";
        private const string Gen7UiExe = "ZentaVik.exe";

        public event InstallationProgressChanged OnInstallationProgressChanged;

        public InstallationStep InstallationStep()
        {
            return Installer.InstallationStep.UninstallingGen7;
        }

        public bool IsGen7Installed()
        {
            using (var innosetupRegKey = RegistryHelper.GetLocalMaschineRegistry().OpenSubKey(InnoSetupRegKey, false))
            using (var webinstallerRegKey = RegistryHelper.GetLocalMaschineRegistry().OpenSubKey(WebInstallerSetupKey, false))
            {
                return innosetupRegKey != null || webinstallerRegKey != null;
            }
        }

        public Task<bool> Uninstall()
        {
            return Task.Run(async () =>
            {
                OnInstallationProgressChanged?.Invoke(InstallationStep(), 0);
                // The registry entries go first, with throwOnMissing false, so a key that is
                // already missing does not stop the step.
                RegistryHelper.GetLocalMaschineRegistry().DeleteSubKeyTree(InnoSetupRegKey, false);
                RegistryHelper.GetLocalMaschineRegistry().DeleteSubKeyTree(WebInstallerSetupKey, false);
                OnInstallationProgressChanged?.Invoke(this.InstallationStep(), 10);

                var gen7InstallationPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), Gen7ProductName);
                var gen7Exe = Path.Combine(gen7InstallationPath, Gen7UiExe);
                var wyUpdateExe = Path.Combine(gen7InstallationPath, "wyUpdate.exe");
                // /exit is awaited before /uninstall, so the running program is asked to quit
                // before it is asked to remove itself.
                if (File.Exists(gen7Exe))
                {
                    //kill Gen7
                    await ProcessHelpers.RunProcessAsync(gen7Exe, "/exit", true, true);
                    // Progress 20 and 30 are only reported when the old executable exists;
                    // otherwise progress jumps from 10 to 40.
                    OnInstallationProgressChanged?.Invoke(this.InstallationStep(), 20);

                    await ProcessHelpers.RunProcessAsync(gen7Exe, "/uninstall", true, true);
                    OnInstallationProgressChanged?.Invoke(this.InstallationStep(), 30);
                }
                
                if (File.Exists(wyUpdateExe))
                {
                    await ProcessHelpers.RunProcessAsync(wyUpdateExe, "/uninstall", true, true);
                }
                OnInstallationProgressChanged?.Invoke(this.InstallationStep(), 40);

                // Only the Program Files location built above is checked, so an installation
                // anywhere else keeps its folder.
                if (Directory.Exists(gen7InstallationPath))
                {
                    HelperFunctions.DeleteDirectoryRecursive(gen7InstallationPath);
                }
                OnInstallationProgressChanged?.Invoke(this.InstallationStep(), 80);

                var desktopShortCut = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Desktop), Gen7ProductName + ".lnk");
                if (File.Exists(desktopShortCut))
                {
                    File.Delete(desktopShortCut);
                }
                OnInstallationProgressChanged?.Invoke(this.InstallationStep(), 90);

                var commonStartMenu = Environment.GetFolderPath(Environment.SpecialFolder.CommonStartMenu);
                // Despite its name, this is the product's whole start menu folder, deleted
                // together with every shortcut inside it.
                var startMenuShortCut = Path.Combine(Path.Combine(commonStartMenu, "Programs"), Gen7ProductName);
                if (Directory.Exists(startMenuShortCut))
                {
                    Directory.Delete(startMenuShortCut, true);
                }
                OnInstallationProgressChanged?.Invoke(this.InstallationStep(), 100);
                return true;
            });
        }
    }
}

/*
 * Removes the installed client again, undoing what ContentInstaller did: stops its service and
 * process and lets it uninstall itself, deletes its files and shortcuts, then its uninstall entry.
 * A part that is already gone is passed over.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using WebInstaller.Helpers;
using WebInstaller.Helpers.Registry;
using WebInstaller.Theming;

namespace WebInstaller.Installer
{
    public class UnInstaller
    {
        private readonly string _installDirectory;

        public UnInstaller(string installDirectory)
        {
            _installDirectory = installDirectory;
        }

        public event InstallationProgressChanged OnInstallationProgressChanged;

        public Task StartUninstallation()
        {
            // All steps run on a thread-pool task, so progress events are raised off the caller's
            // thread. An exception in any step faults the returned task and skips the steps after
            // it.
            return Task.Run(async () =>
            {
                var productName = ApplicationThemeManager.Current.ProductName;
                var executable = Path.Combine(_installDirectory, "Dashboard.exe");

                OnInstallationProgressChanged?.Invoke(InstallationStep.MetaUninstallation, 0);
                var serviceName = ApplicationThemeManager.Current.ServiceName();
                if (HelperFunctions.IsServiceInstalledAndRunning(serviceName))
                    HelperFunctions.StopService(serviceName);
                // The client is stopped before its own uninstall run and before its files are
                // deleted, since a running process can keep them open.
                ProcessHelpers.CloseProcess(executable);
                OnInstallationProgressChanged?.Invoke(InstallationStep.MetaUninstallation, 50);
                // The /uninstall run is awaited, so it finishes before the directory holding the
                // executable is deleted below.
                if (File.Exists(executable))
                    await ProcessHelpers.RunProcessAsync(executable, "/uninstall", true, false);
                OnInstallationProgressChanged?.Invoke(InstallationStep.MetaUninstallation, 100);

                OnInstallationProgressChanged?.Invoke(InstallationStep.DeletingFiles, 0);
                if (Directory.Exists(_installDirectory))
                    HelperFunctions.DeleteDirectoryRecursive(_installDirectory);
                // Progress reaches 60 once the directory is gone and 100 after the shortcut and
                // start menu folder.
                OnInstallationProgressChanged?.Invoke(InstallationStep.DeletingFiles, 60);

                // The shortcut, the start menu folder and the uninstall key are all found by the
                // theme's product name. They are only removed when it matches the name they were
                // created under.
                var desktopShortCut = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Desktop), productName + ".lnk");
                if (File.Exists(desktopShortCut))
                    File.Delete(desktopShortCut);
                var startMenuFolder = Path.Combine(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonStartMenu), "Programs"), productName);
                if (Directory.Exists(startMenuFolder))
                    Directory.Delete(startMenuFolder, true);
                OnInstallationProgressChanged?.Invoke(InstallationStep.DeletingFiles, 100);

                OnInstallationProgressChanged?.Invoke(InstallationStep.DeletingUninstallationEntry, 0);
                // The entry is removed last, after the files, so it stays in place whenever an
                // earlier step throws.
                RegistryHelper.GetLocalMaschineRegistry().DeleteSubKeyTree("Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\" + productName, false);
                OnInstallationProgressChanged?.Invoke(InstallationStep.DeletingUninstallationEntry, 100);
            });
        }
    }
}

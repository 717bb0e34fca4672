namespace WebInstaller.Installer
{
    public delegate void InstallationProgressChanged(InstallationStep installationStep, int percentageProgress);

    /// <summary>
    /// One step of the installation, which reports its progress from 0 to 100.
    /// </summary>
    public interface IInstallerStep
    {
        event InstallationProgressChanged OnInstallationProgressChanged;

        InstallationStep InstallationStep();
    }
}

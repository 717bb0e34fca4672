namespace WebInstaller.Installer
{
    /// <summary>
    /// The steps an installation or uninstallation reports its progress for.
    /// </summary>
    public enum InstallationStep
    {
        RetrievingClickId,
        UninstallingGen7,
        Downloading,
        CopyingFiles,
        Installing,
        MetaUninstallation,
        DeletingFiles,
        DeletingUninstallationEntry
    }
}

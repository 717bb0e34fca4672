namespace WebInstaller.Installer
{
    /// <summary>
    /// What the installer tells the vendor's API about this installation when it asks for the
    /// service status.
    /// </summary>
    public class Settings
    {
        public string Lang { get; set; }
        public string Environment { get; set; }
        public string Rid { get; set; }
        public int InstallationCount { get; set; }
    }
}

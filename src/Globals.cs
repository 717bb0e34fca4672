/*
 * Process-wide static values shared across the installer: the supported language codes, a cap on
 * unique installations, and a task scheduler and tracking initializer that start null until
 * assigned at runtime.
 */
using Dashboard.MPAHelper.Tracking;
using System.Threading.Tasks;
using Dashboard.Mixpanel;
using WebInstaller.Tracking.Events;

namespace WebInstaller
{
    public static class Globals
    {
        public static readonly string[] SupportedLanguages =
        {
            "en",
            "de",
            "ro",
            "ru",
            "pl",
            "it",
            "es",
            "fr",
            "pt",
            "ko",
            "tr",
            "sv"
        };


        public const int MaxUniqueInstallations = 5;
        public static TaskScheduler MainTaskScheduler = null;
        /// <summary>
        /// Main assigns this before constructing the App, so it is set before any window code runs.
        /// </summary>
        public static TrackingInitializer<WebInstallerClickData> TrackingInitializer = null;
    }
}

/*
 * Runs the installation step that passes a click id, given at construction, to the global tracking
 * initializer. It first reports zero progress for the click-id step, so listeners can show that
 * step before the update starts.
 */
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using log4net;

namespace WebInstaller.Installer.InstallationSteps
{
    internal class ClickDataRequestor : IInstallerStep
    {
        private readonly string _clickId;

        public ClickDataRequestor(string clickId)
        {
            _clickId = clickId;
        }

        private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public event InstallationProgressChanged OnInstallationProgressChanged;

        public InstallationStep InstallationStep()
        {
            return Installer.InstallationStep.RetrievingClickId;
        }

        public Task<bool> GetClickData(CancellationToken token)
        {
            Log.Info("Requesting ClickData");
            OnOnInstallationProgressChanged(InstallationStep(), 0);
            // The returned task is the tracking initializer's own, so its bool result and any
            // cancellation through the token come straight from UpdateClickId.
            return Globals.TrackingInitializer.UpdateClickId(_clickId, token);
        }

        protected virtual void OnOnInstallationProgressChanged(InstallationStep installationstep, int percentageprogress)
        {
            OnInstallationProgressChanged?.Invoke(installationstep, percentageprogress);
        }
    }
}

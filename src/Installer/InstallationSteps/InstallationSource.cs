/*
 * Works out which installation package to download. InitializeServiceStatus fills a default
 * parameter list from settings and system information, fetches the service status with it, and
 * caches a version identifier read from the machine registry. GetSourceData then downloads a JSON
 * map of release channel to package data and picks the requested channel, falling back to "live".
 * If the cached identifier names a matching sub-version, that sub-version is returned instead.
 * Every failure in GetSourceData yields a null result rather than an exception.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using WebInstaller.Helpers;
using WebInstaller.Theming;
using Dashboard.Contracts.API.ApiClasses;
using Dashboard.Contracts.API.OAuth.DefaultParameters;
using log4net;
using MobileConcepts.Components.Http;
using MobileConcepts.Extensions;
using MobileConcepts.Helpers;
using Microsoft.Win32;
using Newtonsoft.Json;
using static System.String;

namespace WebInstaller.Installer.InstallationSteps
{
    public class InstallationSource
    {
        private readonly Uri _versionUri;
        private string _versionIdentifier;

        public InstallationSource(Uri versionUri)
        {
            _versionUri = versionUri;
        }


        public async Task InitializeServiceStatus(Settings settings)
        { 
            // The list is cleared first so a second call does not add the same parameters again.
            DefaultParameterList.Clear();
            DefaultParameterList.Add("os", "win");
            DefaultParameterList.Add("os_version", HelperFunctions.GetOsVersion().ToString());
            DefaultParameterList.Add("app_language", settings.Lang);
            DefaultParameterList.Add("os_region", HelperFunctions.GetSystemRegionCode());
            DefaultParameterList.Add("environment", settings.Environment);
            DefaultParameterList.Add("rid", settings.Rid);
            DefaultParameterList.Add("app_installation_count", settings.InstallationCount);
            // The identifier comes from SOFTWARE\<current theme> in the local machine hive, with
            // an empty string when it is missing. The same value is read again after the fetch to
            // fill the cached field.
            DefaultParameterList.Add("versionIdentifier", HelperFunctions.GetRegistryValue<string>(string.Format("SOFTWARE\\{0}", ApplicationThemeManager.Current.CurrentTheme), "versionIdentifier", Empty, RegistryHive.LocalMachine));
            
            

            CurrentServiceStatus = new CgApiServiceStatus();
            await CurrentServiceStatus.Fetch(false, DefaultParameterList);
            // _versionIdentifier is only set here, so sub-version selection in GetSourceData
            // depends on this method having run first.
            _versionIdentifier = HelperFunctions.GetRegistryValue<string>(string.Format("SOFTWARE\\{0}", ApplicationThemeManager.Current.CurrentTheme), "versionIdentifier", string.Empty, RegistryHive.LocalMachine);
        }

        private CgApiServiceStatus CurrentServiceStatus { get; set; }

        private DefaultParameterList DefaultParameterList { get; } = new DefaultParameterList();

        public Task<InstallationSourceData> GetSourceData(string releaseChannel)
        {
            // The TaskCompletionSource lets every path, including download and JSON errors, finish
            // the returned task with a value, so callers test for null instead of catching.
            var completionSource = new TaskCompletionSource<InstallationSourceData>();
            Task.Run(() =>
            {
                string data;
                try
                {
                    using (var webClient = new DnsCachingWebClient())
                        data = webClient.DownloadString(_versionUri);
                }
                catch (Exception)
                {
                    completionSource.SetResult(null);
                    return;
                }

                if (!IsNullOrWhiteSpace(data))
                {
                    try
                    {
                        var dict = JsonConvert.DeserializeObject<Dictionary<string, InstallationSourceData>>(data);
                        // For example, with keys "live" and "beta", asking for "beta" returns the
                        // beta entry and asking for an absent channel returns the live entry; with
                        // neither key the result is null. A null releaseChannel throws inside
                        // ContainsKey, which is caught and gives null.
                        if (dict != null && dict.ContainsKey(releaseChannel))
                        {
                            completionSource.SetResult(EvaluateSubversions(dict[releaseChannel]));
                        }
                        else if (dict != null && dict.ContainsKey("live"))
                        {
                            completionSource.SetResult(EvaluateSubversions(dict["live"]));
                        }
                        else
                        {
                            completionSource.SetResult(null);
                        }
                    }
                    catch (Exception)
                    {
                        completionSource.SetResult(null);
                    }
                }
                else
                {
                    completionSource.SetResult(null);
                }
            });

            return completionSource.Task;
        }

        /// <summary>
        /// Returns the first entry in Versions whose Identifier equals the cached identifier, and
        /// otherwise the channel entry itself. No search is made when there is no Versions list or
        /// the identifier is empty.
        /// </summary>
        private InstallationSourceData EvaluateSubversions(InstallationSourceData sourceData)
        {
            if (sourceData.Versions != null && !_versionIdentifier.IsNullOrEmpty())
            {
                foreach (InstallationSourceData subVersion in sourceData.Versions)
                {
                    if (subVersion.Identifier == _versionIdentifier)
                        return subVersion;
                }
            }

            return sourceData;
        }
    }

    /// <summary>
    /// Shape of one entry in the downloaded JSON map. Versions nests entries of the same shape,
    /// which are searched by Identifier to find a sub-version.
    /// </summary>
    public class InstallationSourceData
    {
        public string Identifier { get; set; }
        public string File { get; set; }
        public string Version { get; set; }
        
        public string Signature { get; set; }

        public List<InstallationSourceData> Versions { get; set; }
    }
}

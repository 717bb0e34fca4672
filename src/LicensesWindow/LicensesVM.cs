using System.Collections.Generic;

namespace WebInstaller.LicensesWindow
{
    /// <summary>
    /// The third-party packages the installer ships, for the licences window.
    /// </summary>
    public class LicensesVM
    {
        public List<ThirdPartyLicense> Licenses { get; } = new List<ThirdPartyLicense>
        {
            new ThirdPartyLicense("log4net", "Apache-2.0", "https://licenses.nuget.org/Apache-2.0"),
            new ThirdPartyLicense("Newtonsoft.Json", "MIT", "https://licenses.nuget.org/MIT"),
            new ThirdPartyLicense("Sentry", "MIT", "https://licenses.nuget.org/MIT"),
            new ThirdPartyLicense("SharpCompress", "MIT", "https://licenses.nuget.org/MIT")
        };
    }

    public class ThirdPartyLicense
    {
        public ThirdPartyLicense(string package, string license, string link)
        {
            Package = package;
            License = license;
            Link = link;
        }

        public string Package { get; }

        public string License { get; }

        public string Link { get; }

        /// <summary>
        /// The row details show the item itself: its link.
        /// </summary>
        public override string ToString()
        {
            return Link;
        }
    }
}

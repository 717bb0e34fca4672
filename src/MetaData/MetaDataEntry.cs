using System.Collections.Generic;

namespace WebInstaller.MetaData
{
    /// <summary>
    /// The meta servers of one country, from metaServers.json.
    /// </summary>
    public class MetaDataEntry
    {
        public MetaDataEntry(string countryCode, List<string> ipv4Addresses)
        {
            CountryCode = countryCode;
            Ipv4Addresses = ipv4Addresses;
        }

        public string CountryCode { get; }

        public List<string> Ipv4Addresses { get; }
    }
}

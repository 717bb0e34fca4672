/*
 * Stand-in for the maker's shared library (MobileConcepts), which is not published. It holds only
 * the members the installer calls: a WebClient that can bypass DNS with the installer's own address
 * tables, certificate validation, starting a process, the global settings key and a string
 * extension.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text.RegularExpressions;
using Microsoft.Win32;
using MobileConcepts.Components.Http.DnsCache;

namespace MobileConcepts.Components.Http
{
    /// <summary>
    /// A WebClient that, with DNS caching on and the Static or Meta resolver chosen, connects to
    /// the address its resolver's table holds for the host and sends the original host name in
    /// the Host header. Otherwise, or for a host the table does not know, it resolves as usual.
    /// </summary>
    public class DnsCachingWebClient : WebClient
    {
        public static bool EnableDnsCaching { get; set; }

        public static DnsResolverType UsedResolverType { get; set; } = DnsResolverType.Dynamic;

        /// <summary>
        /// The resolver of the last request that got an answer.
        /// </summary>
        public static DnsResolverType LastWorkingResolver { get; private set; } = DnsResolverType.Dynamic;

        protected override WebRequest GetWebRequest(Uri address)
        {
            Uri target = null;
            if (EnableDnsCaching && UsedResolverType == DnsResolverType.Static)
                target = DnsStaticResolver.Resolve(address);
            else if (EnableDnsCaching && UsedResolverType == DnsResolverType.Meta)
                target = DnsMetaResolver.Resolve(address);

            var request = base.GetWebRequest(target ?? address);
            if (target != null && request is HttpWebRequest httpRequest)
                httpRequest.Host = address.Authority;
            return request;
        }

        protected override WebResponse GetWebResponse(WebRequest request)
        {
            var response = base.GetWebResponse(request);
            LastWorkingResolver = EnableDnsCaching ? UsedResolverType : DnsResolverType.Dynamic;
            return response;
        }
    }

    public static class JsonOAuthRestClient
    {
        /// <summary>
        /// Whether the API clients may turn DNS caching on by themselves; the installer switches
        /// this off while it probes the resolvers.
        /// </summary>
        public static bool AutoEnableDnsCaching { get; set; } = true;
    }
}

namespace MobileConcepts.Components.Http.DnsCache
{
    public enum DnsResolverType
    {
        Dynamic,
        Meta,
        Static
    }

    /// <summary>
    /// Rewrites a request path with a regular expression, such as "/(.*)" to "/download/$1".
    /// </summary>
    public class RewriteEntry
    {
        private readonly string _pattern;
        private readonly string _replacement;

        public RewriteEntry(string pattern, string replacement)
        {
            _pattern = pattern;
            _replacement = replacement;
        }

        public string Rewrite(string path)
        {
            return Regex.Replace(path, _pattern, _replacement);
        }
    }

    /// <summary>
    /// Fixed addresses for host names; a request goes to the first address added for its host.
    /// </summary>
    public static class DnsStaticResolver
    {
        private static readonly Dictionary<string, List<IPAddress>> Entries = new Dictionary<string, List<IPAddress>>(StringComparer.OrdinalIgnoreCase);

        public static void AddStaticEntry(string host, IPAddress address)
        {
            if (!Entries.TryGetValue(host, out var addresses))
                Entries[host] = addresses = new List<IPAddress>();
            addresses.Add(address);
        }

        internal static Uri Resolve(Uri address)
        {
            return Entries.TryGetValue(address.Host, out var addresses)
                ? new UriBuilder(address) { Host = addresses[0].ToString() }.Uri
                : null;
        }
    }

    /// <summary>
    /// Meta servers by country: a request goes to the first server of the system's region, else
    /// to the first server added for its host, with its path rewritten by the entry's rule.
    /// </summary>
    public static class DnsMetaResolver
    {
        private static readonly Dictionary<string, List<Tuple<string, RewriteEntry, IPAddress>>> Entries =
            new Dictionary<string, List<Tuple<string, RewriteEntry, IPAddress>>>(StringComparer.OrdinalIgnoreCase);

        public static void AddStaticEntry(string host, string countryCode, RewriteEntry rewriteEntry, IPAddress address)
        {
            if (!Entries.TryGetValue(host, out var servers))
                Entries[host] = servers = new List<Tuple<string, RewriteEntry, IPAddress>>();
            servers.Add(Tuple.Create(countryCode, rewriteEntry, address));
        }

        internal static Uri Resolve(Uri address)
        {
            if (!Entries.TryGetValue(address.Host, out var servers))
                return null;

            var region = RegionInfo.CurrentRegion.TwoLetterISORegionName;
            var server = servers.FirstOrDefault(s => s.Item1 == region) ?? servers[0];
            var builder = new UriBuilder(address) { Host = server.Item3.ToString() };
            if (server.Item2 != null)
                builder.Path = server.Item2.Rewrite(address.AbsolutePath);
            return builder.Uri;
        }
    }
}

namespace MobileConcepts.Components.SSLCertificatePinning
{
    public static class ServerCertificateValidation
    {
        /// <summary>
        /// Accepts a server certificate only when the system's chain and name checks pass. The
        /// maker's pinned certificates are not known, so the stand-in pins none.
        /// </summary>
        public static void EnableValidation()
        {
            ServicePointManager.ServerCertificateValidationCallback = (sender, certificate, chain, errors) => errors == SslPolicyErrors.None;
        }
    }
}

namespace MobileConcepts.Helpers
{
    public static class ProcessExecuteHelpers
    {
        /// <summary>
        /// Starts the program. Dropping the installer's elevation is Windows' part and is left to
        /// the real library.
        /// </summary>
        public static void ExecuteProcessUnElevated(string fileName, string arguments)
        {
            Process.Start(fileName, arguments);
        }
    }
}

namespace MobileConcepts.Settings
{
    /// <summary>
    /// The product's settings key, Software\&lt;name&gt;, under HKLM (global scope) or HKCU.
    /// </summary>
    public static class RegistrySettingsStorage
    {
        public static bool SettingsKeyExists(string productName, bool globalScope)
        {
            using (var key = (globalScope ? Registry.LocalMachine : Registry.CurrentUser).OpenSubKey("Software\\" + productName))
                return key != null;
        }

        /// <summary>
        /// Creates the global key and lets every user read and write it.
        /// </summary>
        public static void SetGlobalScopeReadWriteable(string productName)
        {
            using (var key = Registry.LocalMachine.CreateSubKey("Software\\" + productName))
            {
                var security = key.GetAccessControl();
                security.AddAccessRule(new RegistryAccessRule(new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null),
                    RegistryRights.FullControl, InheritanceFlags.ContainerInherit, PropagationFlags.None, AccessControlType.Allow));
                key.SetAccessControl(security);
            }
        }
    }
}

namespace MobileConcepts.Extensions
{
    public static class StringExtensions
    {
        public static bool IsNullOrEmpty(this string value)
        {
            return string.IsNullOrEmpty(value);
        }
    }
}

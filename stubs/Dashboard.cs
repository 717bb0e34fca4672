/*
 * Stand-in for the maker's Dashboard libraries, which are not published: the client of the
 * vendor's REST API (ping and service status) and the analytics side (click data, Mixpanel
 * objects, the tracking initializer). The analytics service is not rebuilt: the tracking stand-in
 * has no server and keeps the click id and the click data object it was given.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Dashboard.Contracts.API.OAuth;
using Dashboard.Contracts.API.OAuth.DefaultParameters;
using Dashboard.Mixpanel.ClickDataObject;
using Dashboard.Mixpanel.TrackingFramework.Attributes;
using Dashboard.Mixpanel.TrackingFramework.ClickId;
using Dashboard.Mixpanel.TrackingFramework.PropertyGroups;
using MobileConcepts.Components.Http;

namespace Dashboard.Contracts.API.OAuth
{
    public static class CgApiGlobalOAuthData
    {
        public static OAuthRequestInfos OAuthRequestInfos { get; set; }
    }

    public class OAuthRequestInfos
    {
        public Uri BaseUri { get; set; }
    }
}

namespace Dashboard.Contracts.API.OAuth.DefaultParameters
{
    /// <summary>
    /// Query parameters sent with an API call.
    /// </summary>
    public class DefaultParameterList : Dictionary<string, object>
    {
    }
}

namespace Dashboard.Contracts.API.ApiClasses
{
    /// <summary>
    /// A GET on a path below the API's base URI, through the DNS caching client.
    /// </summary>
    public abstract class CgApiCall
    {
        public int RequestRetryCount { get; set; } = 2;

        public int Timeout { get; set; } = 10000;

        protected Task<string> Get(string path, DefaultParameterList parameters = null)
        {
            return Task.Run(() =>
            {
                var query = string.Join("&", (parameters ?? new DefaultParameterList())
                    .Select(p => Uri.EscapeDataString(p.Key) + "=" + Uri.EscapeDataString(Convert.ToString(p.Value) ?? string.Empty)));
                var uri = new UriBuilder(new Uri(CgApiGlobalOAuthData.OAuthRequestInfos.BaseUri, path)) { Query = query }.Uri;
                for (var attempt = 0; ; attempt++)
                {
                    try
                    {
                        using (var client = new TimeoutWebClient(Timeout))
                            return client.DownloadString(uri);
                    }
                    catch (Exception) when (attempt < RequestRetryCount)
                    {
                    }
                }
            });
        }

        private class TimeoutWebClient : DnsCachingWebClient
        {
            private readonly int _timeout;

            public TimeoutWebClient(int timeout)
            {
                _timeout = timeout;
            }

            protected override System.Net.WebRequest GetWebRequest(Uri address)
            {
                var request = base.GetWebRequest(address);
                request.Timeout = _timeout;
                return request;
            }
        }
    }

    public class CgApiPing : CgApiCall
    {
        /// <summary>
        /// Whether the API at the OAuth base URI answered.
        /// </summary>
        public async Task<bool> Fetch()
        {
            try
            {
                await Get("ping");
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }

    public class CgApiServiceStatus : CgApiCall
    {
        /// <summary>
        /// Asks the API for the service status with the given parameters. Errors are thrown when
        /// throwOnError is set, else the result is false.
        /// </summary>
        public async Task<bool> Fetch(bool throwOnError, DefaultParameterList parameters)
        {
            try
            {
                await Get("servicestatus", parameters);
                return true;
            }
            catch (Exception) when (!throwOnError)
            {
                return false;
            }
        }
    }
}

namespace Dashboard.Mixpanel.TrackingFramework.Attributes
{
    /// <summary>
    /// Names a property as the tracking server knows it.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class TrackingServerNameAttribute : Attribute
    {
        public TrackingServerNameAttribute(string name, bool isClickData, bool isSuperProperty)
        {
            Name = name;
        }

        public string Name { get; }
    }
}

namespace Dashboard.Mixpanel.TrackingFramework.PropertyGroups
{
    public enum PropertyNamingType
    {
        KvStore
    }

    public abstract class BasePropertyGroup
    {
        /// <summary>
        /// One dictionary of all entries; a key in a later dictionary wins.
        /// </summary>
        public static IDictionary<string, object> MergeDictionaries(IEnumerable<IDictionary<string, object>> dictionaries)
        {
            var merged = new Dictionary<string, object>();
            foreach (var entry in dictionaries.Where(d => d != null).SelectMany(d => d))
                merged[entry.Key] = entry.Value;
            return merged;
        }
    }
}

namespace Dashboard.Mixpanel.PropertyGroups
{
    public class TrafficSourceProperties : BasePropertyGroup
    {
        public const string PropertyGroupName = "TrafficSource";

        public string AffiliateId { get; set; }
    }
}

namespace Dashboard.Mixpanel.TrackingFramework.Events
{
    public static class BaseEvent
    {
        /// <summary>
        /// The property groups come from the tracking server, which the stand-in has not: none.
        /// </summary>
        public static BasePropertyGroup GetPropertyGroup(string propertyGroupName)
        {
            return null;
        }
    }
}

namespace Dashboard.Mixpanel.TrackingFramework.Mixpanel
{
    public static class BaseMixpanelObject
    {
        /// <summary>
        /// The anonymous id of this installation in the analytics.
        /// </summary>
        public static string DistinctId { get; set; } = Guid.NewGuid().ToString();
    }
}

namespace Dashboard.Mixpanel.TrackingFramework.ClickId
{
    public static class BaseClickData
    {
        public static string ClickId { get; set; }
    }
}

namespace Dashboard.Mixpanel.ClickDataObject
{
    public abstract class BaseClickDataObject : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Set when a value changed since the data was fetched.
        /// </summary>
        public bool IsDirty { get; set; }

        protected void OnPropertyChanged(string propertyName)
        {
            IsDirty = true;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// The tracked properties under their server names, as the key-value store holds them:
        /// plain values (text, numbers, flags) only, so collections and empty values are left out.
        /// </summary>
        public Task<IDictionary<string, object>> GetPropertyDictionary(PropertyNamingType namingType)
        {
            IDictionary<string, object> properties = new Dictionary<string, object>();
            foreach (var property in GetType().GetProperties())
            {
                var name = property.GetCustomAttribute<TrackingServerNameAttribute>()?.Name;
                var value = name == null ? null : property.GetValue(this);
                if (value is IConvertible)
                    properties[name] = value;
            }

            return Task.FromResult(properties);
        }
    }
}

namespace Dashboard.MPAHelper.Tracking
{
    /// <summary>
    /// Stand-in for the analytics tracker: no server, no events sent. It keeps the click id and
    /// the click data object.
    /// </summary>
    public class TrackingInitializer<T> where T : BaseClickDataObject, new()
    {
        public T ClickData { get; set; } = new T();

        public Task<bool> UpdateClickId(string clickId, CancellationToken token)
        {
            BaseClickData.ClickId = clickId;
            return Task.FromResult(true);
        }

        public void SetBaseApplicationInformation(string language)
        {
        }

        public Task FinalizeTracking()
        {
            return Task.CompletedTask;
        }
    }
}

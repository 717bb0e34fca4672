/*
 * Gives typed access to installer tracking data held as a string dictionary of custom values. Each
 * getter falls back to a default when the data, its dictionary or the key is missing.
 * SetCustomClickData writes values back as strings and marks the data dirty. GetKvStoreValues
 * combines the "KV_" entries with the data's own key-value properties.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Dashboard.Mixpanel.PropertyGroups;
using Dashboard.Mixpanel.TrackingFramework.ClickId;
using Dashboard.Mixpanel.TrackingFramework.Events;
using Dashboard.Mixpanel.TrackingFramework.PropertyGroups;
using WebInstaller.Tracking.Events;

namespace WebInstaller.Helpers.ClickData
{
	public class ClickDataHelper
	{
		private readonly WebInstallerClickData _clickData;

		public ClickDataHelper(WebInstallerClickData clickData)
		{
			_clickData = clickData;
		}

		public WebInstallerClickData ClickData => _clickData;

		public string ClickId => BaseClickData.ClickId;

		public bool SkipTermsAndConditions => GetCustomClickData("skipTermsAndConditions", false);
		public bool DoNotUninstallOldVersions => GetCustomClickData("doNotUninstallOldVersions", false);

		public int InstallationCounter
		{
			get { return GetCustomClickData("installationCounter", 0); }
			set { SetCustomClickData("installationCounter", value); }
		}

		public string Language => GetCustomClickData("language", string.Empty);

		/// <summary>
		/// Falls back to "Live", the same default channel the downloader uses.
		/// </summary>
		public string ReleaseChannel => GetCustomClickData("releaseChannel", "Live");

		public string LoginServer => GetCustomClickData("loginServer", "");

		public string Auth => GetCustomClickData("auth", string.Empty);

		public string Bundle => GetCustomClickData("bundle", "Core");

		public string AffiliateId
		{
			get
			{
				// Returns an empty string when the traffic-source property group is missing.
				TrafficSourceProperties properties = (TrafficSourceProperties)BaseEvent.GetPropertyGroup(TrafficSourceProperties.PropertyGroupName);
				if (properties == null) return string.Empty;
				return properties.AffiliateId;
			}
		}

		/// <summary>
		/// Stored strings are converted with Convert.ChangeType, so "true" becomes a bool and "3"
		/// an int. A value that does not parse, such as "abc" read as an int, throws instead of
		/// returning the default.
		/// </summary>
		public T GetCustomClickData<T>(string valueName, T defaultValue) where T : IConvertible
		{
			if (_clickData?.Custom != null && _clickData.Custom.ContainsKey(valueName))
				return (T)Convert.ChangeType(_clickData.Custom[valueName], typeof(T));

			return defaultValue;
		}

		/// <summary>
		/// Needs a non-null click data object. IsDirty is set even when the new value equals the
		/// old one.
		/// </summary>
		public void SetCustomClickData<T>(string valueName, T newValue) where T : IConvertible
		{
			string newValueString = (string)Convert.ChangeType(newValue, typeof(string));
			if (_clickData.Custom == null) _clickData.Custom = new Dictionary<string, string>();

			if (_clickData.Custom.ContainsKey(valueName)) _clickData.Custom[valueName] = newValueString;
			else _clickData.Custom.Add(valueName, newValueString);

			_clickData.IsDirty = true;
		}

		public async Task<IDictionary<string, object>> GetKvStoreValues()
		{
			var res = new Dictionary<string, object>();
			foreach (var rawKvValue in (ClickData.Custom ?? new Dictionary<string, string>()))
			{
				// The prefix matches case-insensitively and is removed, so "KV_plan" becomes
				// "plan". Two keys that differ only in prefix case, such as "KV_a" and "kv_a",
				// make Add throw.
				if (rawKvValue.Key.StartsWith("KV_", StringComparison.InvariantCultureIgnoreCase))
				{
					string shortKey = rawKvValue.Key.Substring(3);
					res.Add(shortKey, rawKvValue.Value);
				}
			}

			IDictionary<string, object> propertyDictionary = await ClickData.GetPropertyDictionary(PropertyNamingType.KvStore);
			return BasePropertyGroup.MergeDictionaries(new[] { res, propertyDictionary });
		}
	}
}

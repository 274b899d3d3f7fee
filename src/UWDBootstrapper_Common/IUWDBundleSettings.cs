/*
 * Settings read by ParseBundleSettings from an XML file: selected features, installation mode,
 * battery and OS minimums, and unsupported adapter id prefixes.
 */
using System;
using System.Collections.Generic;

namespace UWDBootstrapper_Common
{
	public interface IUWDBundleSettings
	{
		HashSet<string> Features { get; set; }
		string InstallationMode { get; set; }
		int? MinBatteryLevel { get; set; }
		Version MinSupportedOsVersion { get; set; }
		List<string> UnsupportedAdapters { get; set; }

		bool ParseBundleSettings(string xmlFile);
	}
}

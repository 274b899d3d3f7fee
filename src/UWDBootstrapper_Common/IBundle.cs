/*
 * A bundle's display name, its packages keyed by id, its per-machine scope, and a pending-reboot
 * check for a bundle id.
 */
using System.Collections.Generic;
using CommonUtils.OsRegistry;

namespace UWDBootstrapper_Common
{
	public interface IBundle
	{
		string DisplayName { get; set; }
		Dictionary<string, IPackage> Packages { get; set; }
		bool PerMachine { get; set; }

		bool IsRebootPendingForBundle(string bundleId, IRegistryKeyWrapperProvider registryKeyWrapperProvider);
	}
}

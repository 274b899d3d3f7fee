/*
 * One bundle package with its payloads: display name, whether it can be installed, installed
 * state, planned action and install result.
 */
using System.Collections.Generic;

namespace UWDBootstrapper_Common
{
	public interface IPackage
	{
		string DisplayName { get; set; }
		string Id { get; set; }
		bool Installable { get; set; }
		bool IsInstalled { get; set; }
		List<IPayload> Payloads { get; set; }
		PackagePlanAction PlanAction { get; set; }
		PackageInstallResult Result { get; set; }
	}

	public interface IPayload
	{
		string Name { get; set; }
	}
}

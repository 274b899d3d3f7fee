/*
 * Supplies the launch action, display mode, relation type and raw command-line arguments.
 */
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;

namespace UWDBootstrapper_Common
{
	public interface ICommandWrapper
	{
		LaunchAction GetAction();
		string[] GetCommandLineArgs();
		Display GetDisplay();
		RelationType GetRelation();
	}
}

/*
 * Gives access to the installer's WPF window and its install model.
 */
using System.Windows;

namespace UWDBootstrapper_Common
{
	public interface IUWDBootstrapper
	{
		Window InstallerUIWindow { get; }
		IUWDInstallBundle Model { get; }
	}
}

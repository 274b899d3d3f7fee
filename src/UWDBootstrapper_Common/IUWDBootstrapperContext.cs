/*
 * Groups the services a bootstrapper uses, each behind an interface: command line and launch
 * command, engine, file system, logging, mutexes, notification popups, OS and PnP device queries,
 * registry, Win32 calls, WPF helpers and XML documents. All members are getters, so the
 * implementation alone decides which services a context holds.
 */
using CommonUtils.OsCommandLine;
using CommonUtils.OsDebugLog;
using CommonUtils.OsFiles;
using CommonUtils.OsFiles.XmlDocumentWrapper;
using CommonUtils.OsRegistry;
using CommonUtils.OsSystem;
using CommonUtils.OsSystem.MutexWrapper;
using CommonUtils.OsSystem.Wpf;
using CommonUtils.Win32Api;

namespace UWDBootstrapper_Common
{
	public interface IUWDBootstrapperContext
	{
		ICommandLineParser CommandLineParser { get; }
		ICommandWrapper CommandWrapper { get; }
		IEngineWrapper EngineWrapper { get; }
		IFileSystem FileSystem { get; }
		ILogger Logger { get; }
		IMutexWrapperProvider MutexWrapperProvider { get; }
		INotificationPopupProvider NotificationPopupProvider { get; }
		IOsSystem OsSystem { get; }
		IPnPDevice PnPDevice { get; }
		IRegistryKeyWrapperProvider RegistryKeyWrapperProvider { get; }
		IWin32ApiWrapper Win32ApiWrapper { get; }
		IWpfWrapper WpfWrapper { get; }
		IXmlDocumentWrapperProvider XmlDocumentWrapperProvider { get; }
	}
}

/*
 * Carries one reference to each of twelve service interfaces as public settable properties, so
 * code that needs them can receive all of them as a single object. It contains no logic and sets
 * nothing itself, so every property stays null until a caller assigns it.
 */
using CommonUtils.OsCommandLine;
using CommonUtils.OsDebugLog;
using CommonUtils.OsFiles;
using CommonUtils.OsFiles.XmlDocumentWrapper;
using CommonUtils.OsRegistry;
using CommonUtils.OsSystem;
using CommonUtils.Win32Api;

namespace UWDBootstrapper_Common
{
	public class UWDInstallBundleContext
	{
		public ICommandLineParser CommandLineParser { get; set; }
		public ICommandWrapper CommandWrapper { get; set; }
		public IEngineWrapper EngineWrapper { get; set; }
		public IFileSystem FileSystem { get; set; }
		public IInteractionService InteractionService { get; set; }
		public ILogger Logger { get; set; }
		public INotificationPopupProvider NotificationPopupProvider { get; set; }
		public IOsSystem OsSystem { get; set; }
		public IPnPDevice PnPDevice { get; set; }
		public IRegistryKeyWrapperProvider RegistryKeyWrapperProvider { get; set; }
		public IWin32ApiWrapper Win32ApiWrapper { get; set; }
		public IXmlDocumentWrapperProvider XmlDocumentWrapperProvider { get; set; }
	}
}

/*
 * Builds a UWDInstallBundle for one test inside a temporary folder of its own. The constructor
 * starts a BurnEngine that logs to bundle.log there, creates BootstrapperCore's Engine over it by
 * reflection, and points the bundle's source-process and common-app-data folders at that folder.
 * It then writes setup.xml, parses the test's arguments with the bootstrapper's switches and calls
 * Init. The object itself answers the model's questions about battery, OS version, hardware ids
 * and the window, from properties the test sets before it calls into the model. Dispose quits the
 * engine and deletes the folder, so each instance must be disposed, usually through using.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BootstrapperUX.Models;
using BurnHost;
using CommonUtils.OsCommandLine;
using CommonUtils.OsFiles;
using CommonUtils.OsFiles.XmlDocumentWrapper;
using CommonUtils.OsRegistry;
using CommonUtils.OsSystem;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;
using UWDBootstrapper_Common;

namespace BootstrapperUX.Tests
{
    // The model joined as UWDBootstrapper joins it: over the real EngineWrapper and BootstrapperCore Engine,
    // with the BurnHost engine stand-in as Burn, the CommonUtils replacement for files, XML, registry and
    // command line, and this machine's battery and devices given by the test.
    public sealed class TestBundle : IDisposable, IOsSystem, IPnPDevice, IInteractionService
    {
        /// <summary>
        /// By default the bundle is a full-UI install with the sample setup.xml. The args are
        /// parsed by Parser and also joined with single spaces for Program.BuildCommand, so a test
        /// passes each token as its own string, e.g. "/lang", "en-us".
        /// </summary>
        public TestBundle(string setupXml = null, LaunchAction action = LaunchAction.Install, Display display = Display.Full, params string[] args)
        {
            // The 32-digit "N" form of a new Guid gives every instance its own folder, so tests
            // never share setup.xml, logs or a package cache.
            Folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "uwd-" + Guid.NewGuid().ToString("N"))).FullName;
            BurnEngine = new BurnEngine(AppDomain.CurrentDomain.BaseDirectory, Path.Combine(Folder, "bundle.log"));
            // Single throws unless Engine has exactly one non-public instance constructor; that
            // constructor is invoked with the BurnEngine, so the model reaches it through the real
            // Engine and EngineWrapper.
            Engine engine = (Engine)typeof(Engine).GetConstructors(BindingFlags.NonPublic | BindingFlags.Instance).Single().Invoke(new object[] { BurnEngine });
            EngineWrapper = new EngineWrapper(engine);
            // Both variables name the same folder: setup.xml is expected in the source-process
            // folder, and the cache in Folder\Package Cache\{bundle id}, as the BundlePaths test
            // checks.
            EngineWrapper.SetStringVariable("WixBundleSourceProcessFolder", Folder, false);
            EngineWrapper.SetStringVariable("CommonAppDataFolder", Folder, false);
            // The file is written before Init, so any later LoadConfiguration finds it; a null
            // setupXml gives the unmodified sample.
            File.WriteAllText(Path.Combine(Folder, "setup.xml"), setupXml ?? SampleSetupXml);

            // The switches UWDBootstrapper.ParseCMD registers.
            Parser = new CommandLineParser();
            Parser.AddSwitch("debug", @"dbg|debug", @"Debug mode");
            Parser.AddSwitch("fcode", "fcode", "Override install blocking mechanism");
            Parser.AddSwitch("ignorereboot", "ignorereboot", "Ignore reboot");
            Parser.AddSwitch("drymode", @"dry|drymode", @"Don't install/uninstall INFs");
            Parser.AddSwitch("uninstallall", @"ua|uninstallall", @"Uninstall all, including INFs");
            Parser.AddValue("lang", "lang", "Change installer language");
            // The result is kept rather than checked, so a test can assert on it.
            ParseResult = Parser.Parse(args);

            Model = new UWDInstallBundle();
            // The test object serves as the interaction service, the OS and the device source, so
            // the properties below steer the launch conditions and the window; tests read logged
            // text back through Log.
            Model.Init(new UWDInstallBundleContext()
            {
                InteractionService = this,
                EngineWrapper = EngineWrapper,
                CommandWrapper = new CommandWrapper(Program.BuildCommand(action, display, string.Join(" ", args))),
                Logger = new BurnLogger() { EngineWrapper = EngineWrapper },
                CommandLineParser = Parser,
                FileSystem = new FileSystem(new DirectoryInfoWrapper()),
                XmlDocumentWrapperProvider = new XmlDocumentWrapperProvider(),
                RegistryKeyWrapperProvider = new RegistryKeyWrapperProvider(),
                OsSystem = this,
                PnPDevice = this
            });
        }

        /// <summary>
        /// The file is read afresh on every use from samples\setup.xml beside the test binaries, so
        /// a test can Replace text in it without affecting the others.
        /// </summary>
        public static string SampleSetupXml => File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "samples", "setup.xml"));

        public BurnEngine BurnEngine { get; }
        public EngineWrapper EngineWrapper { get; }
        public string Folder { get; }
        public UWDInstallBundle Model { get; }
        public CommandLineParser Parser { get; }
        public CommandLineParserReturnCode ParseResult { get; }

        // This machine, as the test sets it.
        public int BatteryLevel { get; set; } = 100;
        /// <summary>
        /// The list is empty until a test adds ids, and GetPresentHardwareIds returns this same
        /// list.
        /// </summary>
        public List<string> HardwareIds { get; } = new List<string>();
        public bool OnBattery { get; set; }
        public Version OsVersion { get; set; } = new Version(10, 0, 19045);

        // The window: open until the test closes it; what runs on its thread runs at once.
        public bool WindowOpen { get; set; } = true;

        /// <summary>
        /// Each access reads the whole log file, so it works only until Dispose removes the folder.
        /// </summary>
        public string Log => File.ReadAllText(Path.Combine(Folder, "bundle.log"));

        public void Dispose()
        {
            // The engine is quit before its folder, which holds bundle.log, is deleted
            // recursively.
            BurnEngine.Quit(0);
            Directory.Delete(Folder, true);
        }

        public void CloseUI()
        {
            WindowOpen = false;
        }

        public void OpenUI()
        {
            WindowOpen = true;
        }

        /// <summary>
        /// The body runs at once on the caller's thread while WindowOpen is true and is dropped
        /// otherwise; CloseUI is how the reboot test ends a wait that has no answer.
        /// </summary>
        public void RunOnUIThread(Action body)
        {
            if (WindowOpen)
            {
                body();
            }
        }

        /// <summary>
        /// Each query returns the matching property as the test last set it; only Sleep really
        /// waits.
        /// </summary>
        public int GetBatteryLevel() => BatteryLevel;
        public Version GetOsVersion() => OsVersion;
        public List<string> GetPresentHardwareIds() => HardwareIds;
        public bool IsRunningOnBattery() => OnBattery;
        public void Sleep(int milliseconds) => System.Threading.Thread.Sleep(milliseconds);
    }
}

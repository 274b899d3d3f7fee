// Stand-in for the Burn engine: its command-line parsing and its managed host (mbahost), which loads the BA through BootstrapperApplicationFactory.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;

namespace BurnHost
{
    /// <summary>
    /// Loads BurnEngine and the bootstrapper application into a separate AppDomain rooted at the
    /// given folder. It builds the Command from Burn-style switches and calls the application's
    /// startup. It then blocks until Quit and exits with the engine's exit code.
    /// </summary>
    public static class Program
    {
        [STAThread]
        public static int Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.Error.WriteLine("Usage: BurnHost.exe <BA folder> [/quiet|/passive] [/uninstall|/repair|/modify|/help] [/log FILE] [args for the BA...]");
                return 2;
            }

            string folder = Path.GetFullPath(args[0]);
            if (!Directory.Exists(folder))
            {
                Console.Error.WriteLine("BurnHost: the bootstrapper application folder " + folder + " does not exist.");
                return 1;
            }

            string logFile;
            Command command = ParseCommandLine(args.Skip(1).ToList(), out logFile);

            BurnEngine engine;
            try
            {
                AppDomainSetup setup = new AppDomainSetup();
                setup.ApplicationBase = folder;
                setup.ConfigurationFile = Path.Combine(folder, "BootstrapperCore.config");
                AppDomain domain = AppDomain.CreateDomain("BootstrapperApplication", null, setup);

                // The engine lives in the BA's domain so the BA calls it directly, as it calls Burn's native engine.
                engine = (BurnEngine)domain.CreateInstanceFromAndUnwrap(typeof(BurnEngine).Assembly.Location, typeof(BurnEngine).FullName, false, BindingFlags.Public | BindingFlags.Instance, null, new object[] { folder, logFile }, null, null);

                string corePath = Path.Combine(folder, "BootstrapperCore.dll");
                if (!File.Exists(corePath))
                {
                    corePath = typeof(BootstrapperApplicationFactory).Assembly.Location;
                }

                IBootstrapperApplicationFactory factory = (IBootstrapperApplicationFactory)domain.CreateInstanceFromAndUnwrap(corePath, typeof(BootstrapperApplicationFactory).FullName);
                IBootstrapperApplication application = factory.Create(engine, ref command);
                engine.Application = application;
                engine.StartApplication();
            }
            catch (Exception e)
            {
                Console.Error.WriteLine("BurnHost: failed to load the bootstrapper application from " + folder + ":");
                Console.Error.WriteLine(e);
                return 1;
            }

            engine.WaitForQuit(Timeout.Infinite);
            Environment.Exit(engine.ExitCode);
            return engine.ExitCode;
        }

        // Burn's own switches set the action, display and log; every other argument reaches the BA unchanged.
        public static Command ParseCommandLine(IList<string> args, out string logFile)
        {
            LaunchAction action = LaunchAction.Install;
            Display display = Display.Full;
            List<string> passThrough = new List<string>();
            logFile = null;

            for (int i = 0; i < args.Count; ++i)
            {
                string arg = args[i];
                string name = (arg.StartsWith("/") || arg.StartsWith("-")) ? arg.Substring(1).ToLowerInvariant() : null;
                switch (name)
                {
                    case "quiet":
                        display = Display.None;
                        break;
                    case "passive":
                        display = Display.Passive;
                        break;
                    case "uninstall":
                        action = LaunchAction.Uninstall;
                        break;
                    case "repair":
                        action = LaunchAction.Repair;
                        break;
                    case "modify":
                        action = LaunchAction.Modify;
                        break;
                    case "help":
                    case "?":
                        action = LaunchAction.Help;
                        break;
                    // Burn also takes /l for the log, along with switches such as /norestart and
                    // /layout; here those fall to the default case and reach the BA as ordinary
                    // arguments.
                    case "log":
                        if (i + 1 < args.Count)
                        {
                            logFile = args[++i];
                        }
                        break;
                    default:
                        passThrough.Add(arg);
                        break;
                }
            }

            string commandLine = string.Join(" ", passThrough.Select(a => (a.Length == 0 || a.Contains(" ")) ? "\"" + a + "\"" : a));
            return BuildCommand(action, display, commandLine);
        }

        // Command's fields are private and read-only: Burn fills them natively, a managed host can only do it by reflection.
        public static Command BuildCommand(LaunchAction action, Display display, string commandLine)
        {
            object command = default(Command);
            SetField(command, "action", action);
            SetField(command, "display", display);
            SetField(command, "restart", display == Display.Full ? Restart.Prompt : Restart.Automatic);
            SetField(command, "wzCommandLine", commandLine ?? string.Empty);
            SetField(command, "nCmdShow", 1);
            SetField(command, "resume", ResumeType.None);
            SetField(command, "hwndSplashScreen", IntPtr.Zero);
            SetField(command, "relation", RelationType.None);
            SetField(command, "passthrough", false);
            SetField(command, "wzLayoutDirectory", null);
            return (Command)command;
        }

        private static void SetField(object boxed, string name, object value)
        {
            typeof(Command).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).SetValue(boxed, value);
        }
    }
}

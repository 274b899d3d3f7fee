// Stand-in for the Burn engine: the IBootstrapperEngine the BA calls (variables, log, conditions) and the engine thread that runs Detect, Plan and Apply.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml.Linq;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;

namespace BurnHost
{
    /// <summary>
    /// Plays Burn's engine inside the application's AppDomain. Variables live in three dictionaries
    /// under one lock, and a name holds one type at a time. Detect, Plan and Apply are queued to
    /// one background thread, which runs them in call order and raises the application's callbacks.
    /// Quit closes the queue and releases WaitForQuit. Packages, features and package types come
    /// from BootstrapperApplicationData.xml. Installed state is kept in a file under the common
    /// application data folder rather than found on the system.
    /// </summary>
    public class BurnEngine : MarshalByRefObject, IBootstrapperEngine
    {
        private const int S_OK = 0;
        private const int E_MOREDATA = unchecked((int)0x800700EA);
        private const int E_NOTIMPL = unchecked((int)0x80004001);
        private const int E_NOTFOUND = unchecked((int)0x80070490);
        private const int E_CANCELLED = unchecked((int)0x800704C7);
        private const int E_INSTALLUSEREXIT = unchecked((int)0x80070642);
        private static readonly XNamespace BADataNamespace = "http://schemas.microsoft.com/wix/2010/BootstrapperApplicationData";
        private static readonly Regex FormatPattern = new Regex(@"\[(?:\\(?<char>.)|(?<name>[^\[\]\\]+))\]");
        private static readonly string[] CommandSuffixes = { "_InstallCommand", "_RepairCommand", "_UninstallCommand" };

        private readonly object m_lock = new object();
        private readonly object m_logLock = new object();
        private readonly Dictionary<string, string> m_strings = new Dictionary<string, string>();
        private readonly Dictionary<string, long> m_numerics = new Dictionary<string, long>();
        private readonly Dictionary<string, long> m_versions = new Dictionary<string, long>();
        private readonly List<string> m_packageIds;
        private readonly ILookup<string, string> m_msiFeatures;
        private readonly HashSet<string> m_recordedPackages;
        private readonly HashSet<string> m_msiPackages;
        private readonly string m_cacheFolder;
        private readonly string m_logFile;
        private readonly bool m_elevated;
        private readonly BlockingCollection<Action> m_queue = new BlockingCollection<Action>();
        private readonly ManualResetEvent m_quit = new ManualResetEvent(false);
        private readonly Dictionary<string, PackageState> m_detected = new Dictionary<string, PackageState>();
        private List<PlannedPackage> m_plan = new List<PlannedPackage>();
        private LaunchAction m_planAction;

        public BurnEngine(string bundleFolder, string logFile)
        {
            string folder = Path.GetFullPath(bundleFolder);
            m_logFile = Path.GetFullPath(logFile ?? Path.Combine(Path.GetTempPath(), "BurnHost.log"));
            Directory.CreateDirectory(Path.GetDirectoryName(m_logFile));

            string baDataPath = Path.Combine(folder, "BootstrapperApplicationData.xml");
            XElement baData = File.Exists(baDataPath) ? XDocument.Load(baDataPath).Root : new XElement(BADataNamespace + "BootstrapperApplicationData");
            XElement bundle = baData.Element(BADataNamespace + "WixBundleProperties");
            m_packageIds = baData.Elements(BADataNamespace + "WixPackageProperties").Select(p => (string)p.Attribute("Package")).Where(id => id != null).ToList();
            m_msiFeatures = baData.Elements(BADataNamespace + "WixPackageFeatureInfo").ToLookup(f => (string)f.Attribute("Package"), f => (string)f.Attribute("Feature"));

            // What the bundle's utility package records in InstalledPackages.xml: the MSI packages, and the INF packages (those with an .inf payload).
            m_msiPackages = new HashSet<string>(baData.Elements(BADataNamespace + "WixPackageProperties").Where(p => (string)p.Attribute("PackageType") == "Msi").Select(p => (string)p.Attribute("Package")));
            m_recordedPackages = new HashSet<string>(baData.Elements(BADataNamespace + "WixPayloadProperties").Where(p => ((string)p.Attribute("Name") ?? string.Empty).EndsWith(".inf", StringComparison.OrdinalIgnoreCase)).Select(p => (string)p.Attribute("Package")));
            m_recordedPackages.UnionWith(m_msiPackages);

            string bundleId = (string)bundle?.Attribute("Id") ?? Guid.NewGuid().ToString("B");
            string commonAppData = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            m_cacheFolder = Path.Combine(commonAppData, "Package Cache", bundleId);

            string displayName = (string)bundle?.Attribute("DisplayName");
            if (displayName != null)
            {
                m_strings["WixBundleName"] = displayName;
            }
            m_versions["WixBundleVersion"] = Engine.VersionToLong(ReadBundleVersion(folder));
            m_strings["WixBundleProviderKey"] = bundleId;
            // WixBundleInstalled depends only on whether this cache folder exists, whereas Burn
            // sets it from the bundle's registration in the Windows registry.
            m_numerics["WixBundleInstalled"] = Directory.Exists(m_cacheFolder) ? 1 : 0;
            m_strings["WixBundleSourceProcessPath"] = Path.Combine(folder, "bundle.exe");
            m_strings["WixBundleSourceProcessFolder"] = folder;
            m_strings["WixBundleOriginalSource"] = Path.Combine(folder, "bundle.exe");
            m_strings["WixBundleLog"] = m_logFile;
            m_strings["CommonAppDataFolder"] = commonAppData;
            m_elevated = IsElevated();
            m_numerics["WixBundleElevated"] = m_elevated ? 1 : 0;

            Thread engineThread = new Thread(RunEngineThread);
            engineThread.Name = "BurnEngine";
            engineThread.IsBackground = true;
            engineThread.Start();
            WriteLog("Engine", "Bundle " + bundleId + " from " + folder + ", " + m_packageIds.Count + " package(s).");
        }

        public IBootstrapperApplication Application { get; set; }

        public int ExitCode { get; private set; }

        // Burn calls the BA's OnStartup on its main thread: the host calls this from its main thread. Calling
        // IBootstrapperApplication (a ComImport interface) on a cross-domain proxy crashes mono, so the call is made here, in the BA's domain.
        public void StartApplication()
        {
            Application.OnStartup();
        }

        public bool WaitForQuit(int millisecondsTimeout)
        {
            return m_quit.WaitOne(millisecondsTimeout);
        }

        // The host keeps this object across AppDomains for the whole run: no lease may expire it.
        public override object InitializeLifetimeService()
        {
            return null;
        }

        public void GetPackageCount(out int pcPackages)
        {
            pcPackages = m_packageIds.Count;
        }

        public int GetVariableNumeric(string wzVariable, out long pllValue)
        {
            lock (m_lock)
            {
                return m_numerics.TryGetValue(wzVariable, out pllValue) ? S_OK : E_NOTFOUND;
            }
        }

        // Burn's contract: on E_MOREDATA *pcchValue is the size needed including the terminator (WiX reallocates exactly that).
        public int GetVariableString(string wzVariable, IntPtr wzValue, ref int pcchValue)
        {
            string value = GetText(wzVariable);
            if (value == null)
            {
                return E_NOTFOUND;
            }

            if (wzValue == IntPtr.Zero || pcchValue < value.Length + 1)
            {
                pcchValue = value.Length + 1;
                return E_MOREDATA;
            }

            Marshal.Copy((value + "\0").ToCharArray(), 0, wzValue, value.Length + 1);
            return S_OK;
        }

        public int GetVariableVersion(string wzVariable, out long pqwValue)
        {
            lock (m_lock)
            {
                return m_versions.TryGetValue(wzVariable, out pqwValue) ? S_OK : E_NOTFOUND;
            }
        }

        public int FormatString(string wzIn, StringBuilder wzOut, ref int pcchOut)
        {
            string value = FormatPattern.Replace(wzIn ?? string.Empty, m => m.Groups["char"].Success ? m.Groups["char"].Value : (GetText(m.Groups["name"].Value) ?? string.Empty));
            return CopyToBuilder(value, wzOut, ref pcchOut);
        }

        public int EscapeString(string wzIn, StringBuilder wzOut, ref int pcchOut)
        {
            // Burn escapes square and curly brackets so they survive formatting; this stub escapes
            // nothing and returns E_NOTIMPL.
            WriteLog("Engine", "EscapeString(" + wzIn + ") not supported.");
            return E_NOTIMPL;
        }

        public void EvaluateCondition(string wzCondition, out bool pf)
        {
            // Burn evaluates the condition against its variables; this stub only logs it and
            // answers false for every condition.
            WriteLog("Engine", "EvaluateCondition(" + wzCondition + ") not supported.");
            pf = false;
        }

        public void Log(LogLevel level, string wzMessage)
        {
            WriteLog(level.ToString(), wzMessage);
        }

        public void SendEmbeddedError(int dwErrorCode, string wzMessage, int dwUIHint, out int pnResult)
        {
            WriteLog("Engine", "SendEmbeddedError(" + dwErrorCode + ", " + wzMessage + ") ignored: not embedded.");
            pnResult = 0;
        }

        public void SendEmbeddedProgress(int dwProgressPercentage, int dwOverallProgressPercentage, out int pnResult)
        {
            WriteLog("Engine", "SendEmbeddedProgress(" + dwProgressPercentage + ", " + dwOverallProgressPercentage + ") ignored: not embedded.");
            pnResult = 0;
        }

        /// <summary>
        /// Burn keeps the update, local source and download source given to this method and the
        /// next two for later acquisition; here all three are only logged.
        /// </summary>
        public void SetUpdate(string wzLocalSource, string wzDownloadSource, long qwValue, UpdateHashType hashType, byte[] rgbHash, int cbHash)
        {
            WriteLog("Engine", "SetUpdate(" + wzLocalSource + ", " + wzDownloadSource + ") ignored.");
        }

        public void SetLocalSource(string wzPackageOrContainerId, string wzPayloadId, string wzPath)
        {
            WriteLog("Engine", "SetLocalSource(" + wzPackageOrContainerId + ", " + wzPayloadId + ", " + wzPath + ") ignored.");
        }

        public void SetDownloadSource(string wzPackageOrContainerId, string wzPayloadId, string wzUrl, string wzUser, string wzPassword)
        {
            WriteLog("Engine", "SetDownloadSource(" + wzPackageOrContainerId + ", " + wzPayloadId + ", " + wzUrl + ") ignored.");
        }

        public void SetVariableNumeric(string wzVariable, long llValue)
        {
            lock (m_lock)
            {
                RemoveVariable(wzVariable);
                m_numerics[wzVariable] = llValue;
            }
        }

        // IntPtr.Zero unsets the variable.
        public void SetVariableString(string wzVariable, IntPtr wzValue)
        {
            lock (m_lock)
            {
                RemoveVariable(wzVariable);
                if (wzValue != IntPtr.Zero)
                {
                    m_strings[wzVariable] = Marshal.PtrToStringUni(wzValue);
                }
            }
        }

        public void SetVariableVersion(string wzVariable, long qwValue)
        {
            lock (m_lock)
            {
                RemoveVariable(wzVariable);
                m_versions[wzVariable] = qwValue;
            }
        }

        public void CloseSplashScreen()
        {
            WriteLog("Engine", "CloseSplashScreen: no splash screen.");
        }

        public void Detect(IntPtr hwndParent)
        {
            Enqueue(RunDetect);
        }

        public void Plan(LaunchAction action)
        {
            Enqueue(() => RunPlan(action));
        }

        // A stand-in cannot raise its own rights; WiX's Engine.Elevate maps ERROR_CANCELLED to false (as when UAC is declined).
        public int Elevate(IntPtr hwndParent)
        {
            if (m_elevated)
            {
                return S_OK;
            }

            WriteLog("Engine", "Elevate: this host cannot elevate; run it as root/administrator.");
            return E_CANCELLED;
        }

        public void Apply(IntPtr hwndParent)
        {
            Enqueue(RunApply);
        }

        public void Quit(int dwExitCode)
        {
            WriteLog("Engine", "Quit(" + dwExitCode + ")");
            lock (m_lock)
            {
                ExitCode = dwExitCode;
                m_queue.CompleteAdding();
            }
            m_quit.Set();
        }

        /// <summary>
        /// Burn starts the approved executable; this stub starts nothing.
        /// </summary>
        public void LaunchApprovedExe(IntPtr hwndParent, string wzApprovedExeForElevationId, string wzArguments, int dwWaitForInputIdleTimeout)
        {
            WriteLog("Engine", "LaunchApprovedExe(" + wzApprovedExeForElevationId + ", " + wzArguments + ") ignored.");
        }

        private void RunDetect()
        {
            IBootstrapperApplication application = Application;
            WriteLog("Engine", "Detect begin");
            int hr = application.OnDetectBegin(GetText("WixBundleInstalled") == "1", m_packageIds.Count) == Result.Cancel ? E_INSTALLUSEREXIT : S_OK;
            if (hr == S_OK)
            {
                HashSet<string> installed = ReadInstalledPackageIds();
                foreach (string id in m_packageIds)
                {
                    application.OnDetectPackageBegin(id);

                    // The bundle's detect condition: <id>_Installed, which the BA sets in OnDetectPackageBegin.
                    long detected;
                    bool present = GetVariableNumeric(id + "_Installed", out detected) == S_OK ? detected != 0 : installed.Contains(id);
                    PackageState state = present ? PackageState.Present : PackageState.Absent;
                    m_detected[id] = state;
                    WriteLog("Engine", "Detected package " + id + ": " + state);
                    // Burn reports each MSI feature's state as found on the machine; here the
                    // state follows the package's detected presence alone, Local if present and
                    // Absent if not.
                    foreach (string feature in m_msiFeatures[id])
                    {
                        application.OnDetectMsiFeature(id, feature, present ? FeatureState.Local : FeatureState.Absent);
                    }
                    application.OnDetectPackageComplete(id, S_OK, state);
                }
            }
            application.OnDetectComplete(hr);
        }

        private void RunPlan(LaunchAction action)
        {
            IBootstrapperApplication application = Application;
            List<PlannedPackage> plan = new List<PlannedPackage>();
            WriteLog("Engine", "Plan begin: " + action);
            int hr = application.OnPlanBegin(m_packageIds.Count) == Result.Cancel ? E_INSTALLUSEREXIT : S_OK;
            if (hr == S_OK)
            {
                // As Burn does, an uninstall plans and executes the packages in reverse order.
                foreach (string id in action == LaunchAction.Uninstall ? Enumerable.Reverse(m_packageIds) : m_packageIds)
                {
                    PackageState state;
                    m_detected.TryGetValue(id, out state);
                    RequestState requested = DefaultRequest(action, state);

                    // The bundle's install condition: <id>_Install, which the BA sets for its selectable features.
                    long install;
                    if (action != LaunchAction.Uninstall && GetVariableNumeric(id + "_Install", out install) == S_OK && install == 0)
                    {
                        requested = RequestState.Absent;
                    }

                    application.OnPlanPackageBegin(id, ref requested);
                    ActionState execute = ExecuteAction(state, requested);
                    PlannedPackage planned = new PlannedPackage { Id = id, State = state, Execute = execute };
                    foreach (string feature in m_msiFeatures[id])
                    {
                        FeatureState featureState = (requested == RequestState.Present || requested == RequestState.Repair) ? FeatureState.Local : FeatureState.Absent;
                        application.OnPlanMsiFeature(id, feature, ref featureState);
                        planned.Features.Add(new KeyValuePair<string, FeatureState>(feature, featureState));
                    }
                    ActionState rollback = execute == ActionState.Install ? ActionState.Uninstall : (execute == ActionState.Uninstall ? ActionState.Install : ActionState.None);
                    WriteLog("Engine", "Planned package " + id + ": state " + state + ", requested " + requested + ", execute " + execute);
                    application.OnPlanPackageComplete(id, S_OK, state, requested, execute, rollback);
                    plan.Add(planned);
                }
            }
            m_plan = hr == S_OK ? plan : new List<PlannedPackage>();
            m_planAction = action;
            application.OnPlanComplete(hr);
        }

        // Executes nothing: prints what Burn would run for each planned package and drives the BA's callbacks.
        private void RunApply()
        {
            IBootstrapperApplication application = Application;
            WriteLog("Engine", "Apply begin");
            // Burn also raises cache and registration callbacks during Apply; this stub raises
            // only the apply and execute ones, and each package reports 100 percent in a single
            // progress call.
            int hr = application.OnApplyBegin() == Result.Cancel ? E_INSTALLUSEREXIT : S_OK;
            if (hr == S_OK)
            {
                int count = m_plan.Count(p => p.Execute != ActionState.None);
                int done = 0;
                application.OnExecuteBegin(count);
                foreach (PlannedPackage package in m_plan)
                {
                    PrintPlannedPackage(package);
                    if (package.Execute == ActionState.None)
                    {
                        continue;
                    }

                    application.OnExecutePackageBegin(package.Id, true);
                    ++done;
                    int packageHr = application.OnExecuteProgress(package.Id, 100, done * 100 / count) == Result.Cancel ? E_INSTALLUSEREXIT : S_OK;
                    application.OnExecutePackageComplete(package.Id, packageHr, ApplyRestart.None, 0);
                    if (packageHr != S_OK)
                    {
                        hr = packageHr;
                        break;
                    }
                }
                application.OnExecuteComplete(hr);
            }
            if (hr == S_OK)
            {
                Register();
            }
            WriteLog("Engine", "Apply complete: 0x" + hr.ToString("X8"));
            application.OnApplyComplete(hr, ApplyRestart.None);
        }

        private void PrintPlannedPackage(PlannedPackage package)
        {
            string id = package.Id;
            PrintLine("BurnHost: package " + id + ": " + package.Execute);
            foreach (KeyValuePair<string, FeatureState> feature in package.Features)
            {
                PrintLine("BurnHost:     feature " + feature.Key + ": " + feature.Value);
            }
            foreach (string suffix in CommandSuffixes)
            {
                string command;
                lock (m_lock)
                {
                    m_strings.TryGetValue(id + suffix, out command);
                }
                if (command != null)
                {
                    PrintLine("BurnHost:     " + id + suffix + " = " + command);
                }
            }
        }

        private void PrintLine(string line)
        {
            Console.WriteLine(line);
            WriteLog("Engine", line);
        }

        private static RequestState DefaultRequest(LaunchAction action, PackageState state)
        {
            switch (action)
            {
                case LaunchAction.Install:
                    return RequestState.Present;
                case LaunchAction.Uninstall:
                    return RequestState.Absent;
                case LaunchAction.Repair:
                    return RequestState.Repair;
                case LaunchAction.Modify:
                    return state == PackageState.Present ? RequestState.Present : RequestState.Absent;
                default:
                    return RequestState.None;
            }
        }

        private static ActionState ExecuteAction(PackageState state, RequestState requested)
        {
            bool present = state == PackageState.Present;
            switch (requested)
            {
                case RequestState.Present:
                    return present ? ActionState.None : ActionState.Install;
                case RequestState.Repair:
                    return ActionState.Repair;
                case RequestState.Absent:
                case RequestState.ForceAbsent:
                    return present ? ActionState.Uninstall : ActionState.None;
                default:
                    return ActionState.None;
            }
        }

        // Installed packages are recorded in <CommonAppDataFolder>/Package Cache/<bundle id>/InstalledPackages.xml.
        private HashSet<string> ReadInstalledPackageIds()
        {
            string installedPath = Path.Combine(m_cacheFolder, "InstalledPackages.xml");
            return File.Exists(installedPath) ? new HashSet<string>(XDocument.Load(installedPath).Descendants().Select(e => (string)e.Attribute("Id")).Where(id => id != null)) : new HashSet<string>();
        }

        // Burn's registration after a successful Apply: the bundle's cache folder is kept, with the INF and MSI packages
        // the plan leaves present in InstalledPackages.xml, and is removed by an uninstall.
        private void Register()
        {
            if (m_planAction == LaunchAction.Uninstall)
            {
                if (Directory.Exists(m_cacheFolder))
                {
                    Directory.Delete(m_cacheFolder, true);
                }
                WriteLog("Engine", "Unregistered the bundle: removed " + m_cacheFolder);
                return;
            }

            string version = GetText("WixBundleVersion");
            // Burn records a registered bundle in the Windows registry; this stub writes no
            // registry entry, only this XML file.
            XElement installedPackages = new XElement("InstalledPackages");
            foreach (PlannedPackage package in m_plan.Where(p => m_recordedPackages.Contains(p.Id)))
            {
                bool present = package.Execute == ActionState.None ? package.State == PackageState.Present : package.Execute != ActionState.Uninstall;
                if (present)
                {
                    installedPackages.Add(new XElement(m_msiPackages.Contains(package.Id) ? "MSIPackage" : "INFPackage", new XAttribute("Id", package.Id), new XAttribute("Version", version)));
                }
            }
            Directory.CreateDirectory(m_cacheFolder);
            new XDocument(installedPackages).Save(Path.Combine(m_cacheFolder, "InstalledPackages.xml"));
            WriteLog("Engine", "Registered the bundle in " + m_cacheFolder);
        }

        private void RunEngineThread()
        {
            foreach (Action work in m_queue.GetConsumingEnumerable())
            {
                work();
            }
        }

        private void Enqueue(Action work)
        {
            lock (m_lock)
            {
                if (m_queue.IsAddingCompleted)
                {
                    WriteLog("Engine", "Ignored: the engine has quit.");
                    return;
                }
                m_queue.Add(work);
            }
        }

        private string GetText(string name)
        {
            lock (m_lock)
            {
                string text;
                long number;
                if (m_strings.TryGetValue(name, out text))
                {
                    return text;
                }
                if (m_numerics.TryGetValue(name, out number))
                {
                    return number.ToString(CultureInfo.InvariantCulture);
                }
                return m_versions.TryGetValue(name, out number) ? Engine.LongToVersion(number).ToString() : null;
            }
        }

        private void RemoveVariable(string name)
        {
            m_strings.Remove(name);
            m_numerics.Remove(name);
            m_versions.Remove(name);
        }

        // Same sizing as Burn: E_MOREDATA with the length (without terminator) when the caller's capacity is too small.
        private static int CopyToBuilder(string value, StringBuilder builder, ref int cch)
        {
            if (builder == null || cch < value.Length + 1)
            {
                cch = value.Length;
                return E_MOREDATA;
            }

            builder.Clear().Append(value);
            return S_OK;
        }

        private void WriteLog(string level, string message)
        {
            string line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture) + " [" + level + "] " + message + Environment.NewLine;
            lock (m_logLock)
            {
                File.AppendAllText(m_logFile, line);
            }
        }

        private static Version ReadBundleVersion(string folder)
        {
            string configPath = Path.Combine(folder, "BootstrapperCore.config");
            XElement host = File.Exists(configPath) ? XDocument.Load(configPath).Root.Element("wix.bootstrapper")?.Element("host") : null;
            string assemblyPath = Path.Combine(folder, ((string)host?.Attribute("assemblyName") ?? "BootstrapperUX") + ".dll");
            return File.Exists(assemblyPath) ? AssemblyName.GetAssemblyName(assemblyPath).Version : new Version(1, 0, 0, 0);
        }

        private static bool IsElevated()
        {
            if (Environment.OSVersion.Platform == PlatformID.Unix)
            {
                return Environment.UserName == "root";
            }

            using (WindowsIdentity identity = WindowsIdentity.GetCurrent())
            {
                return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
            }
        }
    }

    internal class PlannedPackage
    {
        public string Id;
        public PackageState State;
        public ActionState Execute;
        public List<KeyValuePair<string, FeatureState>> Features = new List<KeyValuePair<string, FeatureState>>();
    }
}

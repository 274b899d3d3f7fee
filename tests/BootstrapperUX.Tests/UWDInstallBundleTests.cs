/*
 * xUnit tests that drive UWDInstallBundle through TestBundle, each inside a using block so the
 * engine is quit and the temporary folder removed. Most start from LoadedBundle, which has already
 * asserted that the unmodified sample setup.xml loads. Each then changes one input (a setup.xml
 * fragment, the command line, battery, OS version or hardware ids, Burn variables, the registry or
 * the bundle cache) and checks the model's result, message, return code, paths or engine
 * variables. Expected messages are built with the model's own GetLocalizedString, so the tests
 * follow the string tables rather than fixed text.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using BootstrapperUX.Models;
using CommonUtils.OsCommandLine;
using CommonUtils.OsRegistry;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;
using Microsoft.Win32;
using UWDBootstrapper_Common;
using Xunit;

namespace BootstrapperUX.Tests
{
    public class UWDInstallBundleTests
    {
        /// <summary>
        /// Expected as Model.BundleId for the sample bundle, and as the folder name of its package
        /// cache.
        /// </summary>
        private const string SampleBundleId = "{6F3B2A1C-8D4E-4B7A-9C25-1E0F7A3D5B92}";

        [Fact]
        public void Init_TakesBundleCommandAndSwitchesFromBurn()
        {
            // The arguments mix '-' and '/' prefixes with short spellings: /dry is drymode, -ua is
            // uninstallall, and /lang takes the next argument, en-us, as its value. Repair and
            // Passive come from the Burn command, not from these arguments.
            using (var bundle = new TestBundle(null, LaunchAction.Repair, Display.Passive, "-ignorereboot", "/dry", "-ua", "/lang", "en-us"))
            {
                // Checked first, so a later failure cannot be blamed on a rejected command line.
                Assert.Equal(CommandLineParserReturnCode.SUCCESS, bundle.ParseResult);
                Assert.Equal("Sample Driver Bundle", bundle.Model.ProductName);
                Assert.Equal(SampleBundleId, bundle.Model.BundleId);
                Assert.False(bundle.Model.IsInstalled);
                Assert.Equal(LaunchAction.Repair, bundle.Model.InstallAction);
                Assert.Equal(Display.Passive, bundle.Model.Display);
                Assert.True(bundle.Model.IgnoreReboot);
                Assert.True(bundle.Model.DryMode);
                Assert.True(bundle.Model.UninstallAll);
            }
        }

        [Fact]
        public void LoadConfiguration_ReadsDefinitionPackagesPayloadsAndSettings()
        {
            using (var bundle = new TestBundle())
            {
                Assert.True(bundle.Model.LoadConfiguration());
                UWDInstallBundle model = bundle.Model;

                // Assert.Equal on sequences compares element by element, so the order of the four
                // selectable features is part of the check.
                Assert.Equal(new[] { "Inf_Graphics", "Inf_AudioExtension", "Msi_ControlPanel", "Exe_Tools" }, model.BundleDefinition.SelectableFeatures.Keys);
                // IsType fails on any other type, subclasses included, and returns the cast value;
                // in Minimal mode the control panel MSI is limited to its Core feature.
                InstallationModeFeatureMsi minimalMsi = Assert.IsType<InstallationModeFeatureMsi>(model.BundleDefinition.InstallationModes["Minimal"].Features["Msi_ControlPanel"]);
                Assert.Equal(new[] { "Core" }, minimalMsi.MsiFeatures);

                Dictionary<string, IPackage> packages = model.Bundle.Packages;
                // Pre_Install must be exactly Package, while each of the four selectable features
                // gets the package type of its kind.
                Assert.Equal(typeof(Package), packages["Pre_Install"].GetType());
                Assert.IsType<InfComponentPackage>(packages["Inf_Graphics"]);
                Assert.IsType<InfExtensionPackage>(packages["Inf_AudioExtension"]);
                Assert.IsType<MsiPackage>(packages["Msi_ControlPanel"]);
                Assert.IsType<ExePackage>(packages["Exe_Tools"]);

                // Single throws when a package has no payload of that name or more than one, so
                // each lookup also checks there is exactly one. The .inf becomes an
                // InfComponentPayload, while the .cat stays a plain Payload.
                Assert.IsType<InfComponentPayload>(packages["Inf_Graphics"].Payloads.Single(p => p.Name == "graphics.inf"));
                Assert.Equal(typeof(Payload), packages["Inf_Graphics"].Payloads.Single(p => p.Name == "graphics.cat").GetType());
                // The audio extension package must hold exactly one payload ending in .inf, and
                // its InfPath keeps the Extension subfolder.
                InfExtensionPayload extension = Assert.IsType<InfExtensionPayload>(packages["Inf_AudioExtension"].Payloads.Single(p => p.Name.EndsWith(".inf")));
                Assert.Equal(@"Extension\audio_ext.inf", extension.InfPath);

                // Without component selection the features are the installation mode's.
                Assert.Equal("Full", model.BundleSettings.InstallationMode);
                // Full, the sample's mode, selects all four features in the same order.
                Assert.Equal(new[] { "Inf_Graphics", "Inf_AudioExtension", "Msi_ControlPanel", "Exe_Tools" }, model.BundleSettings.Features);
            }
        }

        /// <summary>
        /// Each row replaces one fragment of the sample and names the expected message and its one
        /// parameter. In row three, 5.1 is rejected and the message carries 6.1, not 5.1. Row five
        /// deletes the battery element and expects MissingInformation with a readable name. Row six
        /// turns both &lt;SetupFlags&gt; and &lt;/SetupFlags&gt; into Flags tags, so the XML stays
        /// well formed but lacks that section. Row seven drops the root tag's '&gt;', so parsing
        /// fails. These last two messages take no parameters.
        /// </summary>
        [Theory]
        [InlineData("<MinBatteryLevel>20</MinBatteryLevel>", "<MinBatteryLevel>101</MinBatteryLevel>", "IDS_SETUP_XML_ILLEGAL_MIN_BATTERY_LEVEL", "MinBatteryLevel", "101")]
        [InlineData("<MinSupportedOsVersion>6.1</MinSupportedOsVersion>", "<MinSupportedOsVersion>six</MinSupportedOsVersion>", "IDS_SETUP_XML_ILLEGAL_MIN_SUPPORTED_OS", "MinSupportedOsVersion", "six")]
        [InlineData("<MinSupportedOsVersion>6.1</MinSupportedOsVersion>", "<MinSupportedOsVersion>5.1</MinSupportedOsVersion>", "SETUP_XML_ILLEGAL_MIN_SUPPORTED_OS_VERSION", "MinSupportedOsVersion", "6.1")]
        [InlineData("<InstallationMode>Full</InstallationMode>", "<InstallationMode>Everything</InstallationMode>", "IDS_SETUP_XML_INVALID_INSTALLATION_MODE", "InstallationMode", "Everything")]
        [InlineData("<MinBatteryLevel>20</MinBatteryLevel>", "", "IDS_SETUP_XML_MISSING_INFO", "MissingInformation", "minimum battery level (MinBatteryLevel)")]
        [InlineData("SetupFlags>", "Flags>", "IDS_SETUP_XML_MISSING_SETUP_FLAGS", null, null)]
        [InlineData("<UWDInstallerSettings>", "<UWDInstallerSettings", "IDS_SETUP_XML_PARSE_FAIL", null, null)]
        public void LoadConfiguration_BlocksOnEachSetupXmlError(string sampleText, string replacement, string messageId, string parameter, string value)
        {
            // string.Replace changes every occurrence, which row six needs for the opening and
            // closing tags.
            using (var bundle = new TestBundle(TestBundle.SampleSetupXml.Replace(sampleText, replacement)))
            {
                Assert.False(bundle.Model.LoadConfiguration());

                // A null parameter name means the message takes none, so an empty dictionary is
                // passed.
                Dictionary<string, string> parameters = parameter == null ? new Dictionary<string, string>() : new Dictionary<string, string> { { parameter, value } };
                string expected = bundle.Model.GetLocalizedString(messageId, parameters);
                Assert.Equal(expected, bundle.Model.ResultMessage);
                // A leftover '[' would mean a placeholder such as [MinBatteryLevel] went unfilled.
                Assert.DoesNotContain("[", expected);
                Assert.Equal(InstallBundleResult.Blocked, bundle.Model.Result);
                // Every setup.xml error is expected to block with exit code 1603,
                // ERROR_INSTALL_FAILURE.
                Assert.Equal(ReturnCode.ERROR_INSTALL_FAILURE, bundle.Model.ReturnCode);
            }
        }

        /// <summary>
        /// Row one is on battery at 10%, under the sample's minimum of 20. Row two is on mains
        /// power with OS 6.0, under the sample's 6.1. Row three is on mains with OS 10.0 but uses
        /// an adapter id other than the first two rows' id, and is expected to be refused.
        /// </summary>
        [Theory]
        [InlineData(true, 10, "6.3", "PCI\\VEN_10DE&DEV_1C82", "IDS_LaunchCondition_Battery")]
        [InlineData(false, 100, "6.0", "PCI\\VEN_10DE&DEV_1C82", "IDS_LaunchCondition_OsVersion")]
        [InlineData(false, 100, "10.0", "PCI\\VEN_8086&DEV_0102&SUBSYS_00000000&REV_09", "IDS_LaunchCondition_UnsupportedAdapter")]
        public void EvaluateLaunchConditions_BlocksEachUnmetCondition(bool onBattery, int batteryLevel, string osVersion, string hardwareId, string messageId)
        {
            using (var bundle = LoadedBundle())
            {
                bundle.OnBattery = onBattery;
                bundle.BatteryLevel = batteryLevel;
                bundle.OsVersion = Version.Parse(osVersion);
                // The added id is the only device the model sees, since HardwareIds is the list
                // TestBundle reports as present.
                bundle.HardwareIds.Add(hardwareId);

                bundle.Model.EvaluateLaunchConditions();

                Assert.Equal(InstallBundleResult.Blocked, bundle.Model.Result);
                Assert.Equal(ReturnCode.ERROR_INSTALL_FAILURE, bundle.Model.ReturnCode);
                // One dictionary holding the sample's limits, 20 and 6.1, serves all three rows,
                // whichever of them each message uses.
                Assert.Equal(bundle.Model.GetLocalizedString(messageId, new Dictionary<string, string> { { "MinBatteryLevel", "20" }, { "MinSupportedOsVersion", "6.1" } }), bundle.Model.ResultMessage);
            }
        }

        [Fact]
        public void EvaluateLaunchConditions_LetsALowBatteryOnMainsPowerRun()
        {
            using (var bundle = LoadedBundle())
            {
                // A level of 5 is expected to block only on battery power; OnBattery keeps its
                // default of false here.
                bundle.BatteryLevel = 5;
                // An adapter id the test expects to pass, since the result stays None.
                bundle.HardwareIds.Add(@"PCI\VEN_8086&DEV_0166");

                bundle.Model.EvaluateLaunchConditions();

                Assert.Equal(InstallBundleResult.None, bundle.Model.Result);
                Assert.Null(bundle.Model.ResultMessage);
            }
        }

        [Fact]
        public void EvaluateLaunchConditions_WithFcodeLogsAndDoesNotBlock()
        {
            // Battery and OS version both fail their conditions here, yet with -fcode the test
            // expects no block, only the OS message written to bundle.log.
            using (var bundle = LoadedBundle("-fcode"))
            {
                bundle.OnBattery = true;
                bundle.BatteryLevel = 5;
                bundle.OsVersion = new Version(6, 0);

                bundle.Model.EvaluateLaunchConditions();

                Assert.Equal(InstallBundleResult.None, bundle.Model.Result);
                Assert.Contains(bundle.Model.GetLocalizedString("IDS_LaunchCondition_OsVersion", new Dictionary<string, string> { { "MinSupportedOsVersion", "6.1" } }), bundle.Log);
            }
        }

        [Fact]
        public void UpdatePackages_TurnsTheFeatureSelectionIntoInstallVariables()
        {
            using (var bundle = LoadedBundle())
            {
                // Features holds all four from Full mode; dropping one covers the unselected case.
                bundle.Model.BundleSettings.Features.Remove("Exe_Tools");

                bundle.Model.UpdatePackages();

                // Selected features become <id>_Install = 1 and an unselected one 0, while
                // Pre_Install, which is not a selectable feature, gets no variable at all.
                Assert.Equal(1, bundle.EngineWrapper.GetNumericVariable("Inf_Graphics_Install"));
                Assert.Equal(1, bundle.EngineWrapper.GetNumericVariable("Msi_ControlPanel_Install"));
                Assert.Equal(0, bundle.EngineWrapper.GetNumericVariable("Exe_Tools_Install"));
                Assert.False(bundle.EngineWrapper.NumericVariablesContains("Pre_Install_Install"));

                // A silent uninstall keeps the selection: nothing is to be installed.
                bundle.Model.InstallAction = LaunchAction.Uninstall;
                // With Uninstall set directly, the same call is expected to drop
                // Inf_Graphics_Install to 0 although it is still in Features.
                bundle.Model.UpdatePackages();

                Assert.Equal(0, bundle.EngineWrapper.GetNumericVariable("Inf_Graphics_Install"));
            }
        }

        [Fact]
        public void Strings_TakeParametersAndBurnVariables()
        {
            using (var bundle = LoadedBundle())
            {
                // The Arguments parameter must appear in the text, and no literal [Arguments] may
                // remain.
                string message = bundle.Model.GetLocalizedString("Error_1605", new Dictionary<string, string> { { "Arguments", "-bogus" } });

                Assert.Contains("-bogus", message);
                Assert.DoesNotContain("[Arguments]", message);

                // A value full of brackets and a newline is expected back unchanged from
                // FormatString, so text that looks like variable references is not expanded.
                bundle.EngineWrapper.SetStringVariable("Arguments", "[a] [b]\n[c]", true);
                Assert.Equal("[a] [b]\n[c]", bundle.EngineWrapper.FormatString(bundle.EngineWrapper.GetStringVariable("Arguments")));
            }
        }

        [Theory]
        [InlineData("ar-SA", "ar-sa", System.Windows.Forms.FlowDirection.RightToLeft)]
        [InlineData("de-de", "en-us", System.Windows.Forms.FlowDirection.LeftToRight)]
        public void Localization_TakesTheRequestedLanguageWhenItHasStrings(string language, string localeId, System.Windows.Forms.FlowDirection flowDirection)
        {
            // ar-SA is expected to give the lowercase locale id ar-sa and right-to-left layout;
            // de-de is expected to end in en-us, left to right.
            using (var bundle = new TestBundle(null, LaunchAction.Install, Display.Full, "-lang", language))
            {
                // The result is not asserted here; only the chosen language is.
                bundle.Model.LoadConfiguration();

                Assert.Equal(localeId, bundle.Model.Localization.LocaleId);
                Assert.Equal(flowDirection, bundle.Model.GetLocalizationFlowDirection());
                Assert.NotNull(bundle.Model.GetLocalizedString("IDS_BootStrapper_Next"));
            }
        }

        [Fact]
        public void BundlePaths_FindSetupXmlTheEulaAndTheBundleCache()
        {
            using (var bundle = LoadedBundle())
            {
                IUWDInstallBundlePaths paths = bundle.Model.BundlePaths;
                // With setup.xml in the source-process folder, SettingsPath is that file. The
                // cache path is built from CommonAppDataFolder and the bundle id, and the EULA
                // path from the module path.
                Assert.Equal(Path.Combine(bundle.Folder, "setup.xml"), paths.SettingsPath);
                Assert.Equal(Path.Combine(bundle.Folder, "Package Cache", SampleBundleId, "InstalledPackages.xml"), paths.PackagesCacheFilePath);
                Assert.Equal(Path.Combine(paths.ModulePath, "EULA", "en-us", "License.rtf"), paths.EulaPath);
            }

            using (var bundle = new TestBundle())
            {
                // setup.xml is removed from the source-process folder and a copy is put in the
                // folder of WixBundleLastUsedSource. bundle.exe is never created; only its folder
                // enters the expected path.
                File.Delete(Path.Combine(bundle.Folder, "setup.xml"));
                string source = Directory.CreateDirectory(Path.Combine(bundle.Folder, "source")).FullName;
                File.WriteAllText(Path.Combine(source, "setup.xml"), TestBundle.SampleSetupXml);
                bundle.EngineWrapper.SetStringVariable("WixBundleLastUsedSource", Path.Combine(source, "bundle.exe"), false);

                Assert.Equal(Path.Combine(source, "setup.xml"), bundle.Model.BundlePaths.SettingsPath);
            }
        }

        [Fact]
        public void LoadConfiguration_ReadsInstalledPackagesFromTheBundleCache()
        {
            using (var bundle = new TestBundle())
            {
                // The cache path is known before LoadConfiguration, so the fixture can be put in
                // place first.
                string cacheFile = bundle.Model.BundlePaths.PackagesCacheFilePath;
                // A fresh temporary folder has no Package Cache\{id} folder, and File.Copy does
                // not create one.
                Directory.CreateDirectory(Path.GetDirectoryName(cacheFile));
                File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "InstalledPackages.xml"), cacheFile);

                Assert.True(bundle.Model.LoadConfiguration());

                // The fixture is expected to list Inf_Graphics as an INF package and
                // Msi_ControlPanel as an MSI package, but not Inf_AudioExtension.
                Assert.True(bundle.Model.InstalledPackagesSettings.InstalledINFPackages.ContainsKey("Inf_Graphics"));
                Assert.True(bundle.Model.InstalledPackagesSettings.InstalledMSIPackages.ContainsKey("Msi_ControlPanel"));
                Assert.False(bundle.Model.InstalledPackagesSettings.InstalledINFPackages.ContainsKey("Inf_AudioExtension"));
            }
        }

        [Fact]
        public void Bundle_ReadsARelatedBundlesPendingRebootFromTheRegistry()
        {
            // The braced "B" Guid form is the form the key name uses, and a fresh id keeps runs
            // apart. Creating a key under HKEY_LOCAL_MACHINE needs write access there, usually an
            // elevated process.
            string relatedBundleId = Guid.NewGuid().ToString("B");
            string uninstallKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";
            // The empty using only creates the {id}.RebootRequired key and closes its handle at
            // once.
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(uninstallKey + @"\" + relatedBundleId + ".RebootRequired"))
            {
            }

            try
            {
                using (var bundle = LoadedBundle())
                {
                    Assert.True(bundle.Model.Bundle.IsRebootPendingForBundle(relatedBundleId, bundle.Model.RegistryKeyWrapperProvider));
                    // A second new id, with no key, must read as no reboot pending.
                    Assert.False(bundle.Model.Bundle.IsRebootPendingForBundle(Guid.NewGuid().ToString("B"), bundle.Model.RegistryKeyWrapperProvider));
                }
            }
            finally
            {
                // The finally block removes the key even when an assertion fails, so it does not
                // linger in the machine's registry.
                Registry.LocalMachine.DeleteSubKey(uninstallKey + @"\" + relatedBundleId + ".RebootRequired");
            }
        }

        [Fact]
        public void SummaryAccepted_NullAsksTheWindowForTheAnswer()
        {
            using (var bundle = LoadedBundle())
            {
                // As InstallerUIWindowViewModel does: on Planned it shows the summary and sets the user's answer.
                bundle.Model.PropertyChanged += (sender, args) =>
                {
                    // Only the change to Planned answers, and RunOnUIThread runs the answer at
                    // once because the window is open.
                    if (args.PropertyName == "State" && bundle.Model.State == InstallBundleState.Planned)
                    {
                        bundle.RunOnUIThread(() => bundle.Model.SummaryAccepted = false);
                    }
                };
                bundle.Model.State = InstallBundleState.Ready;

                // Setting null from Ready is expected to move the model to Planned. The handler
                // answers during this assignment, so the setter returns with false already stored.
                bundle.Model.SummaryAccepted = null;

                Assert.Equal(false, bundle.Model.SummaryAccepted);
                Assert.Equal(InstallBundleState.Planned, bundle.Model.State);
            }
        }

        [Fact]
        public void RebootAccepted_NullWaitsForTheAnswerOrTheWindowClosing()
        {
            using (var bundle = LoadedBundle())
            {
                // The question runs on its own thread, since the setter waits for an answer.
                Thread question = AskForReboot(bundle.Model);
                // The thread still running after 0.6 s shows that the null assignment waits; this
                // is a timing check, not proof that it would wait forever.
                Assert.False(question.Join(600));

                bundle.Model.RebootAccepted = true;

                // Setting true from the test thread must release the waiting thread within 5 s and
                // leave true in place.
                Assert.True(question.Join(5000));
                Assert.Equal(true, bundle.Model.RebootAccepted);

                question = AskForReboot(bundle.Model);
                Assert.False(question.Join(600));

                // CloseUI only clears WindowOpen; the waiting setter is expected to notice, return
                // and leave no answer, so RebootAccepted stays null.
                bundle.CloseUI();

                Assert.True(question.Join(5000));
                Assert.Null(bundle.Model.RebootAccepted);
            }
        }

        // As OnApplyComplete does on the engine thread.
        private static Thread AskForReboot(UWDInstallBundle model)
        {
            // A new Thread is a foreground thread by default, so a question that never returned
            // would keep the test process alive.
            Thread thread = new Thread(() => { model.RebootAccepted = null; });
            thread.Start();
            return thread;
        }

        /// <summary>
        /// Builds a TestBundle with the sample setup.xml and the given arguments and asserts that
        /// LoadConfiguration succeeds; the caller owns the result and must dispose it.
        /// </summary>
        private static TestBundle LoadedBundle(params string[] args)
        {
            var bundle = new TestBundle(null, LaunchAction.Install, Display.Full, args);
            Assert.True(bundle.Model.LoadConfiguration());
            return bundle;
        }
    }
}

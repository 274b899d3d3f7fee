using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;

// Burn's managed host finds the bootstrapper application class through this attribute.
[assembly: BootstrapperApplication(typeof(BootstrapperUX.UWDBootstrapper))]

/*
 * Base package model and the related-bundle variant built on it. The constructor marks a package
 * as installable and not installed and gives it an empty payload list, so the parser can append
 * payloads right away. All other properties keep their type defaults until the parser or other
 * code sets them.
 */
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;
using System.Collections.Generic;
using UWDBootstrapper_Common;

namespace BootstrapperUX.Models
{
    public class Package : IPackage
    {
        public Package()
        {
            Installable = true;
            IsInstalled = false;
            Payloads = new List<IPayload>();
        }

        public string Description { get; set; }
        public bool DisplayInternalUI { get; set; }
        public string DisplayName { get; set; }
        public string Id { get; set; }
        public bool Installable { get; set; }
        public bool IsInstalled { get; set; }
        public string LogPathVariable { get; set; }
        public List<IPayload> Payloads { get; set; }
        public PackagePlanAction PlanAction { get; set; }
        public PackageInstallResult Result { get; set; }
        public string Version { get; set; }
    }

    /// <summary>
    /// Related bundle modelled as a package, adding installed-package settings that start null.
    /// </summary>
    public class RelatedBundle : Package
    {
        public RelatedBundle()
        {
        }

        public UWDBootstrapper_Common.InstalledPackages.InstalledPackagesSettings PackagesSettings { get; set; }
    }
}

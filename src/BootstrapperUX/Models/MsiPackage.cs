/*
 * MSI package type that starts with state Unknown and an empty string-keyed feature dictionary, so
 * callers can add features without first creating the collection.
 */
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;
using System.Collections.Generic;
using UWDBootstrapper_Common;

namespace BootstrapperUX.Models
{
    public class MsiPackage : Package
    {
        public MsiPackage()
        {
            State = PackageState.Unknown;
            Features = new Dictionary<string, MsiFeature>();
        }
    public Dictionary<string, MsiFeature> Features { get; set; }
    public PackageState State { get; set; }
    }
}

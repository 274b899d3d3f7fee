/*
 * Pairs an MSI feature id with its Burn feature state; holds no logic.
 */
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;

namespace BootstrapperUX.Models
{
    public class MsiFeature
    {
        public string Id { get; set; }
        public FeatureState State { get; set; }
    }
}

/*
 * INF package type created when a package id matches an INF extension feature.
 */
using UWDBootstrapper_Common;

namespace BootstrapperUX.Models
{
    public class InfExtensionPackage : InfPackage
    {
        public InfExtensionPackage()
        {
        }
    }
}

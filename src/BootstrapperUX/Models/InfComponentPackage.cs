/*
 * INF package type created for INF features that are not extensions.
 */
using UWDBootstrapper_Common;

namespace BootstrapperUX.Models
{
    public class InfComponentPackage : InfPackage
    {
        public InfComponentPackage()
        {
        }
    }
}

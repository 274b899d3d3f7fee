/*
 * Shared INF package base type; parsing gives INF packages the feature's localized name.
 */
using UWDBootstrapper_Common;

namespace BootstrapperUX.Models
{
    public class InfPackage : Package
    {
        public InfPackage()
        {
        }
    }
}

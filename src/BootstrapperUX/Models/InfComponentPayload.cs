/*
 * Payload type for .inf files belonging to an InfComponentPackage.
 */
using UWDBootstrapper_Common;

namespace BootstrapperUX.Models
{
    public class InfComponentPayload : InfPayload
    {
        public InfComponentPayload()
        {
        }
    }
}

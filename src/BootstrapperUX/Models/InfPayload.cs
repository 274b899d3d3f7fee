/*
 * Base INF payload, used when an .inf belongs to another package type.
 */
using UWDBootstrapper_Common;

namespace BootstrapperUX.Models
{
    public class InfPayload : Payload
    {
        public InfPayload()
        {
        }
    }
}

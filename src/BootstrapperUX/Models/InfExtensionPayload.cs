/*
 * INF payload for extension packages; carries its .inf path, copied from Name.
 */
using UWDBootstrapper_Common;

namespace BootstrapperUX.Models
{
    public class InfExtensionPayload : InfPayload
    {
        public InfExtensionPayload()
        {
        }

        public string InfPath { get; set; }
    }
}

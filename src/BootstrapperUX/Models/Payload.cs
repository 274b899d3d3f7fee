/*
 * Payload record holding a file name and owning package id; the id stays null when unattached.
 */
using UWDBootstrapper_Common;

namespace BootstrapperUX.Models
{
    public class Payload : IPayload
    {
        public Payload()
        {
        }

        public string Name { get; set; }
        public string Package { get; set; }
    }
}

/*
 * Package type created when a package id matches an EXE selectable feature.
 */
using UWDBootstrapper_Common;

namespace BootstrapperUX.Models
{
    public class ExePackage : Package
    {
        public ExePackage()
        {
        }
    }
}

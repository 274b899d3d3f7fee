// Stand-in for ModernWpfUI's ModernWpf.Controls.ProgressBar (ModernWpfUI is not served here).
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://schemas.modernwpf.com/2019", "ModernWpf.Controls")]

namespace ModernWpf.Controls
{
    public class ProgressBar : System.Windows.Controls.ProgressBar
    {
    }
}

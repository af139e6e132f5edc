/*
 * On click, hands NavigateUri to the shell so the system's default handler opens it, instead of
 * WPF navigating.
 */
using System.Diagnostics;
using System.Windows.Documents;

namespace TordeLin
{
    public sealed class ExternalHyperlink : Hyperlink
    {
        protected override void OnClick()
        {
            Process.Start(new ProcessStartInfo
            {
                FileName = this.NavigateUri.ToString(),
                UseShellExecute = true
            });
        }
    }
}

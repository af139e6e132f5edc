using System.Drawing;
using System.Windows.Forms;

namespace Privobex.ProGet.Setup.Panels
{
    /// <summary>
    /// Removal step: confirms that ProGet is removed; the database is kept.
    /// </summary>
    internal sealed class Uninstalling : SetupPanel
    {
        public Uninstalling()
        {
            this.Title = "Remove ProGet";
            this.Controls.Add(new Label { Name = "lblUninstall", Text = "ProGet will be removed from this computer. Its database is kept.", AutoSize = true, Location = new Point(18, 20) });
        }
    }
}

// Stands in for Privobex.Installer.UpdateRemove from the maker's installer framework: the first
// panel when the product is already installed. It offers to upgrade (continuing with the panel the
// first factory makes) or to remove the product (the second factory's panel).
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Privobex.Installer
{
    public sealed class UpdateRemove : SetupPanel
    {
        private readonly Func<SetupPanel> upgradePanel;
        private readonly Func<SetupPanel> removePanel;
        private readonly RadioButton rbUpgrade = new RadioButton { Name = "rbUpgrade", Text = "Upgrade", Checked = true, AutoSize = true, Location = new Point(21, 45) };
        private readonly RadioButton rbRemove = new RadioButton { Name = "rbRemove", Text = "Remove", AutoSize = true, Location = new Point(21, 70) };

        public UpdateRemove(Version installedVersion, Func<SetupPanel> upgradePanel, Func<SetupPanel> removePanel)
        {
            this.upgradePanel = upgradePanel;
            this.removePanel = removePanel;
            this.Title = "Upgrade or Remove";
            this.Controls.Add(new Label { Name = "lblInstalled", Text = "Version " + installedVersion + " is installed.", AutoSize = true, Location = new Point(18, 20) });
            this.Controls.Add(this.rbUpgrade);
            this.Controls.Add(this.rbRemove);
        }

        public override SetupPanel NextPanel => this.rbUpgrade.Checked ? this.upgradePanel() : this.removePanel();
    }
}

// Stands in for Privobex.Installer.InstallerForm from the maker's installer framework: the Windows
// Forms wizard window. It shows one SetupPanel at a time under its title, with Back, Next and
// Cancel; Next commits the panel's choices to the settings and shows the next panel. After the
// last panel the form closes with DialogResult.OK, and the host reads Settings (see
// Installation.GetMsiProperties) to run the product's MSI package.
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Privobex.Installer
{
    public class InstallerForm : Form
    {
        private readonly Label titleLabel = new Label { Dock = DockStyle.Top, Height = 32, Font = new Font(FontFamily.GenericSansSerif, 12F), Name = "titleLabel" };
        private readonly Label versionLabel = new Label { AutoSize = true, Name = "versionLabel" };
        private readonly Panel panelHost = new Panel { Dock = DockStyle.Fill, Padding = new Padding(12), Name = "panelHost" };
        private readonly FlowLayoutPanel buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 40, FlowDirection = FlowDirection.RightToLeft, Name = "buttons" };

        public InstallerForm(InstallSettings settings)
        {
            this.Settings = settings;
            this.Text = "Setup";
            this.StartPosition = FormStartPosition.CenterScreen;
            this.BackButton = new Button { Text = "< Back", Name = "btnBack" };
            this.NextButton = new Button { Text = "Next >", Name = "btnNext" };
            var cancel = new Button { Text = "Cancel", Name = "btnCancel", DialogResult = DialogResult.Cancel };
            this.CancelButton = cancel;
            this.BackButton.Click += (s, e) => this.ShowPanel(this.CurrentPanel.PreviousPanel);
            this.NextButton.Click += (s, e) => this.MoveNext();
            this.buttons.Controls.AddRange(new Control[] { cancel, this.NextButton, this.BackButton, this.versionLabel });
            this.Controls.Add(this.panelHost);
            this.Controls.Add(this.titleLabel);
            this.Controls.Add(this.buttons);
        }

        public InstallSettings Settings { get; }
        public SetupPanel CurrentPanel { get; private set; }
        public Button BackButton { get; }
        public Button NextButton { get; }
        public string VersionText
        {
            get => this.versionLabel.Text;
            set => this.versionLabel.Text = value;
        }

        public void ShowPanel(SetupPanel panel)
        {
            if (this.CurrentPanel != null)
            {
                this.CurrentPanel.IsValidChanged -= this.Panel_IsValidChanged;
                this.panelHost.Controls.Remove(this.CurrentPanel);
                this.CurrentPanel.Dispose();
            }

            this.CurrentPanel = panel;
            panel.Dock = DockStyle.Fill;
            this.panelHost.Controls.Add(panel);
            this.titleLabel.Text = panel.Title;
            panel.IsValidChanged += this.Panel_IsValidChanged;
            panel.Initialize(this.Settings);
            this.BackButton.Enabled = panel.PreviousPanel != null;
            this.Panel_IsValidChanged(panel, EventArgs.Empty);
        }

        private void MoveNext()
        {
            if (!this.CurrentPanel.IsValid)
                return;

            this.CurrentPanel.Commit(this.Settings);
            var next = this.CurrentPanel.NextPanel;
            if (next != null)
            {
                this.ShowPanel(next);
            }
            else
            {
                this.DialogResult = DialogResult.OK;
                this.Close();
            }
        }

        private void Panel_IsValidChanged(object sender, EventArgs e) => this.NextButton.Enabled = this.CurrentPanel.IsValid;
    }
}

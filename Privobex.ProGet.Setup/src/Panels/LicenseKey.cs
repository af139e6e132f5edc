using System.Drawing;
using System.Windows.Forms;

namespace Privobex.ProGet.Setup.Panels
{
    /// <summary>
    /// Collects the license key; it may be left empty and entered in ProGet later.
    /// </summary>
    internal sealed class LicenseKey : SetupPanel
    {
        private readonly TextBox txtLicenseKey = new TextBox { Name = "txtLicenseKey", Location = new Point(21, 45), Width = 363 };

        public LicenseKey()
        {
            this.Title = "License Key";
            this.Controls.Add(new Label { Name = "lblLicenseKey", Text = "License key (optional):", AutoSize = true, Location = new Point(18, 20) });
            this.Controls.Add(this.txtLicenseKey);
        }

        /// <summary>
        /// The step order is Eula, this panel, then TargetDirectory.
        /// </summary>
        public override SetupPanel NextPanel
        {
            get { return new TargetDirectory(); }
        }
        public override SetupPanel PreviousPanel
        {
            get { return new Eula(); }
        }

        public override void Initialize(InstallSettings settings)
        {
            this.txtLicenseKey.Text = ((ProGetInstallSettings)settings).LicenseKey;
        }
        /// <summary>
        /// The key is stored trimmed, so whitespace-only input becomes an empty key. This panel
        /// never sets IsValid.
        /// </summary>
        public override void Commit(InstallSettings settings)
        {
            ((ProGetInstallSettings)settings).LicenseKey = this.txtLicenseKey.Text.Trim();
        }
    }
}

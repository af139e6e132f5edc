using System.Drawing;
using System.Windows.Forms;

namespace Privobex.ProGet.Setup.Panels
{
    /// <summary>
    /// Last step: the SQL Server connection string (without catalog), which a discovered local
    /// instance can fill in, and whether the integrated web server hosts ProGet.
    /// </summary>
    internal sealed class AdvancedDatabase : SetupPanel
    {
        /// <summary>
        /// DropDownList only allows a discovered instance to be picked. Any other server has to be
        /// typed into the connection string box.
        /// </summary>
        private readonly ComboBox cbInstances = new ComboBox { Name = "cbInstances", DropDownStyle = ComboBoxStyle.DropDownList, Location = new Point(21, 45), Width = 363 };
        private readonly TextBox txtConnectionString = new TextBox { Name = "txtConnectionString", Location = new Point(21, 95), Width = 363 };
        private readonly CheckBox chkIntegratedWebServer = new CheckBox { Name = "chkIntegratedWebServer", Text = "Use the integrated web server", AutoSize = true, Location = new Point(21, 130) };

        public AdvancedDatabase()
        {
            this.Title = "Database";
            this.Controls.Add(new Label { Name = "lblInstances", Text = "SQL Server instances on this computer:", AutoSize = true, Location = new Point(18, 20) });
            this.Controls.Add(this.cbInstances);
            this.Controls.Add(new Label { Name = "lblConnectionString", Text = "Connection string:", AutoSize = true, Location = new Point(18, 75) });
            this.Controls.Add(this.txtConnectionString);
            this.Controls.Add(this.chkIntegratedWebServer);

            // Null while discovery still runs.
            if (DbDetection.SqlInstances != null)
            {
                foreach (var instance in DbDetection.SqlInstances)
                    this.cbInstances.Items.Add(instance);
            }

            // Picking an instance overwrites whatever connection string was typed before.
            this.cbInstances.SelectedIndexChanged += (s, e) => this.txtConnectionString.Text = ((SqlInstance)this.cbInstances.SelectedItem).DefaultConnectionString;
            // The panel is valid only while the connection string has non-blank text. Commit
            // stores it trimmed.
            this.txtConnectionString.TextChanged += (s, e) => this.IsValid = this.txtConnectionString.Text.Trim().Length > 0;
        }

        public override SetupPanel PreviousPanel
        {
            // A new panel is created on each navigation, so its fields come from Initialize, not
            // from this instance.
            get { return new TargetDirectory(); }
        }

        public override void Initialize(InstallSettings settings)
        {
            var proGetSettings = (ProGetInstallSettings)settings;
            // Assigning a different value raises TextChanged, so IsValid follows the stored
            // string.
            this.txtConnectionString.Text = proGetSettings.DbConnectionStringNoCatalog;
            this.chkIntegratedWebServer.Checked = proGetSettings.IntegratedWebServer;
        }
        public override void Commit(InstallSettings settings)
        {
            var proGetSettings = (ProGetInstallSettings)settings;
            proGetSettings.DbConnectionStringNoCatalog = this.txtConnectionString.Text.Trim();
            proGetSettings.IntegratedWebServer = this.chkIntegratedWebServer.Checked;
        }
    }
}

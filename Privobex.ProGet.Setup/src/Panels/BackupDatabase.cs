using System.Drawing;
using System.Windows.Forms;

namespace Privobex.ProGet.Setup.Panels
{
    /// <summary>
    /// Upgrade step: whether, and to which file, the database is backed up before the upgrade.
    /// </summary>
    internal sealed class BackupDatabase : SetupPanel
    {
        private readonly CheckBox chkBackup = new CheckBox { Name = "chkBackup", Text = "Back up the ProGet database to:", AutoSize = true, Location = new Point(21, 20) };
        private readonly TextBox txtBackupPath = new TextBox { Name = "txtBackupPath", Location = new Point(21, 45), Width = 363 };

        public BackupDatabase()
        {
            this.Title = "Back Up Database";
            this.Controls.Add(this.chkBackup);
            this.Controls.Add(this.txtBackupPath);
        }

        /// <summary>
        /// The stored path is shown even when backup is off.
        /// </summary>
        public override void Initialize(InstallSettings settings)
        {
            var proGetSettings = (ProGetInstallSettings)settings;
            this.chkBackup.Checked = proGetSettings.BackupDatabase;
            this.txtBackupPath.Text = proGetSettings.DatabaseBackupPath;
        }
        public override void Commit(InstallSettings settings)
        {
            var proGetSettings = (ProGetInstallSettings)settings;
            proGetSettings.BackupDatabase = this.chkBackup.Checked;
            // The path is trimmed and kept even when the box is unchecked. An empty path is not
            // rejected here.
            proGetSettings.DatabaseBackupPath = this.txtBackupPath.Text.Trim();
        }
    }
}

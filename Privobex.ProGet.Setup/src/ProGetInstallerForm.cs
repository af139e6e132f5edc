/*
 * Main setup window, which chooses its first panel from what is already installed. Its starting
 * settings come from the current installation when one can be read, and from defaults otherwise.
 * On load it shows the license panel for a new install, or the update and remove panel for an
 * existing version, giving that panel factories for the backup and uninstall panels.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Privobex.ProGet.Setup.Panels;

namespace Privobex.ProGet.Setup
{
    public class ProGetInstallerForm : InstallerForm
    {
        private System.ComponentModel.IContainer components;

        public ProGetInstallerForm()
            : base(GetStartingSettings())
        {
            this.InitializeComponent();
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);

            this.VersionText = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString(3);

            Version currentInstallation = Installation.GetInstalledVersion(DbDetection.UpgradeCode);
            if (currentInstallation == null)
            {
                this.ShowPanel(new Eula());
            }
            else
            {
                this.ShowPanel(new UpdateRemove(currentInstallation, BackupDB, Uninstall));
            }
        }

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }


        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(ProGetInstallerForm));
            this.SuspendLayout();
            // 
            // ProGetInstallerForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(511, 439);
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Name = "ProGetInstallerForm";
            this.ResumeLayout(false);

        }

        internal static readonly string DefaultText = "Install to: C:\\ProGet" + Environment.NewLine + "Use SQLExpress database instance";
        private static SetupPanel BackupDB() { return new BackupDatabase(); }
        private static SetupPanel Uninstall() { return new Uninstalling(); }

        /// <summary>
        /// Any error while reading the existing installation falls back to fresh default settings,
        /// so the window still opens.
        /// </summary>
        private static ProGetInstallSettings GetStartingSettings()
        {
            try
            {
                return ProGetInstallSettings.GetCurrentInstallation() ?? new ProGetInstallSettings();
            }
            catch (Exception)
            {
                return new ProGetInstallSettings();
            }
        }
    }
}

/*
 * A setup wizard panel that lets the user choose the folder ProGet's install root goes to.
 * Initialize copies InstallRootPath from the settings into the folder picker, and Commit writes
 * the picker's text back. Each edit of the picker runs Path_TextChanged, which sets IsValid.
 * Navigation leads back to LicenseKey and forward to AdvancedDatabase.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace Privobex.ProGet.Setup.Panels
{
    internal sealed class TargetDirectory : SetupPanel
    {
        #region Constructors

        public TargetDirectory()
        {
            this.InitializeComponent();
        }

        #endregion

        #region Properties

        /// <summary>
        /// Gets the next panel to display.
        /// </summary>
        public override SetupPanel NextPanel
        {
            // Each read builds a new panel instance rather than reusing one.
            get { return new AdvancedDatabase(); }
        }

        /// <summary>
        /// Gets the previous panel to display.
        /// </summary>
        public override SetupPanel PreviousPanel
        {
            get { return new LicenseKey(); }
        }

        #endregion

        #region Methods

        public override void Initialize(InstallSettings settings)
        {
            // The cast throws InvalidCastException if the settings object is not a
            // ProGetInstallSettings.
            var proGetSettings = (ProGetInstallSettings)settings;
            this.fpTarget.Text = proGetSettings.InstallRootPath;
        }

        public override void Commit(InstallSettings settings)
        {
            var proGetSettings = (ProGetInstallSettings)settings;
            // The text is stored as typed, so surrounding spaces that validation ignores are kept.
            proGetSettings.InstallRootPath = this.fpTarget.Text;
        }

        #endregion

        #region Event handlers

        /// <summary>
        /// Text that trims to empty, such as "   ", marks the panel invalid. Otherwise validity
        /// depends only on whether DirectoryInfo accepts the trimmed path. The folder does not have
        /// to exist.
        /// </summary>
        private void Path_TextChanged(object sender, EventArgs e)
        {
            var path = ((FolderPicker)sender).Text ?? string.Empty;
            path = path.Trim();

            if (!string.IsNullOrEmpty(path))
            {
                try
                {
                    // this will throw an exception if the path is not valid
                    new DirectoryInfo(path);
                    this.IsValid = true;
                }
                catch
                {
                    // Any exception from the DirectoryInfo constructor counts as an unusable path.
                    this.IsValid = false;
                }
            }
            else
            {
                this.IsValid = false;
            }
        }

        #endregion

        #region Designer Code

        /// <summary>
        /// Required designer variable.
        /// </summary>
        private IContainer components = null;

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            // Components are disposed only on an explicit Dispose, not from a finalizer.
            if (disposing && (this.components != null))
            {
                this.components.Dispose();
            }
            base.Dispose(disposing);
        }

        private FolderPicker fpTarget;

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.fpTarget = new Privobex.ProGet.Setup.FolderPicker();
            Label label2;
            Label label3;
            label2 = new System.Windows.Forms.Label();
            label3 = new System.Windows.Forms.Label();
            base.SuspendLayout();
            // 
            // label2
            // 
            label2.AutoSize = true;
            label2.Font = new System.Drawing.Font("Tahoma", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            label2.ForeColor = System.Drawing.Color.Navy;
            label2.Location = new System.Drawing.Point(1, 5);
            label2.Name = "label2";
            label2.Size = new System.Drawing.Size(124, 19);
            label2.TabIndex = 0;
            label2.Text = "Target Directory";
            // 
            // label3
            // 
            label3.AutoSize = true;
            label3.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            label3.Location = new System.Drawing.Point(18, 29);
            label3.Name = "label3";
            label3.Size = new System.Drawing.Size(191, 13);
            label3.TabIndex = 1;
            label3.Text = "ProGet will be installed to this location:";
            // 
            // fpTarget
            // 
            this.fpTarget.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
            | System.Windows.Forms.AnchorStyles.Right)));
            this.fpTarget.Location = new System.Drawing.Point(21, 45);
            this.fpTarget.Name = "fpTarget";
            this.fpTarget.Size = new System.Drawing.Size(363, 20);
            this.fpTarget.TabIndex = 2;
            this.fpTarget.TextChanged += new EventHandler(this.Path_TextChanged);
            base.AutoScaleDimensions = new SizeF(6F, 13F);
            base.AutoScaleMode = AutoScaleMode.Font;
            base.Controls.Add(this.fpTarget);
            base.Controls.Add(label3);
            base.Controls.Add(label2);
            base.Name = "TargetDirectory";
            base.Size = new Size(387, 322);
            base.Title = "Installation Directories";
            base.ResumeLayout(false);
            base.PerformLayout();
        }

        #endregion
    }
}

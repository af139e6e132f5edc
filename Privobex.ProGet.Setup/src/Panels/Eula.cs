using System;
using System.Drawing;
using System.Windows.Forms;

namespace Privobex.ProGet.Setup.Panels
{
    /// <summary>
    /// First step of a fresh install: the license agreement must be accepted to go on. SQL Server
    /// discovery starts here, so the database step finds it done.
    /// </summary>
    internal sealed class Eula : SetupPanel
    {
        private readonly CheckBox chkAccept = new CheckBox { Name = "chkAccept", Text = "I accept the terms of the license agreement", AutoSize = true, Location = new Point(21, 45) };

        public Eula()
        {
            this.Title = "License Agreement";
            this.Controls.Add(new Label { Name = "lblEula", Text = "ProGet is licensed under its license agreement.", AutoSize = true, Location = new Point(18, 20) });
            this.Controls.Add(this.chkAccept);
            this.chkAccept.CheckedChanged += (s, e) => this.IsValid = this.chkAccept.Checked;
            this.IsValid = false;
            DbDetection.Initialize();
        }

        public override SetupPanel NextPanel
        {
            get { return new LicenseKey(); }
        }
    }
}

using System;
using System.ComponentModel;
using System.Windows.Forms;

namespace Privobex.ProGet.Setup
{
    /// <summary>
    /// A folder path box with a browse button; Text and TextChanged are the box's.
    /// </summary>
    internal sealed class FolderPicker : UserControl
    {
        private readonly TextBox txtPath = new TextBox { Name = "txtPath", Dock = DockStyle.Fill };
        private readonly Button btnBrowse = new Button { Name = "btnBrowse", Text = "...", Width = 30, Dock = DockStyle.Right };

        public FolderPicker()
        {
            this.txtPath.TextChanged += (s, e) => this.OnTextChanged(e);
            this.btnBrowse.Click += this.Browse_Click;
            // The box must be added first. Docking runs from the highest index down, so the
            // right-docked button is placed first and the box fills the remaining width.
            this.Controls.Add(this.txtPath);
            this.Controls.Add(this.btnBrowse);
        }

        [Browsable(true)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        public override string Text
        {
            get { return this.txtPath.Text; }
            set { this.txtPath.Text = value; }
        }

        private void Browse_Click(object sender, EventArgs e)
        {
            using (var dialog = new FolderBrowserDialog { SelectedPath = this.Text })
            {
                // The dialog opens at the current path. Cancelling leaves Text unchanged.
                if (dialog.ShowDialog(this) == DialogResult.OK)
                    this.Text = dialog.SelectedPath;
            }
        }
    }
}

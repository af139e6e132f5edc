// Stands in for Privobex.Installer.SetupPanel from the maker's installer framework: one step of a
// Windows Forms setup wizard. The form calls Initialize when it shows the panel and Commit when the
// user moves on; a null NextPanel ends the wizard.
using System;
using System.Windows.Forms;

namespace Privobex.Installer
{
    public class SetupPanel : UserControl
    {
        private bool isValid = true;

        public virtual SetupPanel NextPanel => null;
        public virtual SetupPanel PreviousPanel => null;
        public string Title { get; set; }
        /// <summary>
        /// The form's Next button is enabled only while the panel is valid.
        /// </summary>
        public bool IsValid
        {
            get => this.isValid;
            set
            {
                this.isValid = value;
                this.IsValidChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public event EventHandler IsValidChanged;

        public virtual void Initialize(InstallSettings settings)
        {
        }
        public virtual void Commit(InstallSettings settings)
        {
        }
    }
}

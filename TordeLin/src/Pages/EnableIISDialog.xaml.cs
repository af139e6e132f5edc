/*
 * Offers to turn on the IIS Windows features with DISM and blocks closing the window while that
 * runs. The Model's IsEnabling flag, raised at the start of the click handler, is what OnClosing
 * checks. forceClose lets the handler itself close the dialog once DISM finishes.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Shapes;
using TordeLin.Configuration;
using TordeLin.Data;
using TordeLin.Properties;

namespace TordeLin.Pages
{
    /// <summary>
    /// Interaction logic for EnableIISDialog.xaml
    /// </summary>
    public partial class EnableIISDialog : Window
    {
        /// <summary>
        /// Set only after the DISM run ends, so that the handler's own Close call is not cancelled
        /// by OnClosing.
        /// </summary>
        private bool forceClose;

        public Model State { get; } = new();

        public EnableIISDialog()
        {
            this.InitializeComponent();
        }

        protected override void OnClosing(CancelEventArgs e)
        {
            if (this.State.IsEnabling && !forceClose)
            {
                e.Cancel = true;
            }

            base.OnClosing(e);
        }

        private async void EnableIIS_Click(object sender, RoutedEventArgs e)
        {
            this.State.IsEnabling = true;

            var dism = System.IO.Path.Combine(
				Environment.GetFolderPath(Environment.SpecialFolder.System),
				"dism.exe"
			);
            // Enables the web server, its management tools and the ASP.NET 4.5 feature; /All also
            // enables their parent features.
            await SlimProcess.RunAsync(dism, "/Online /Enable-Feature /FeatureName:IIS-WebServer /FeatureName:IIS-WebServerManagementTools /FeatureName:IIS-ASPNET45 /All");

            this.forceClose = true;
            this.DialogResult = true;
            this.Close();
        }

        private void No_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = false;
            this.Close();
        }

        public sealed class Model : ViewModel
        {
            private bool isEnabling;
            public bool IsEnabling
            {
                get => this.isEnabling;
                // Names IsNotEnabling as a dependent, since that property is derived from this
                // value and bindings to it must refresh too.
                set => this.SetValueWithDependent(ref this.isEnabling, value, nameof(this.IsNotEnabling), nameof(this.IsEnabling));
            }
            public bool IsNotEnabling => !this.IsEnabling;
        }
    }
}

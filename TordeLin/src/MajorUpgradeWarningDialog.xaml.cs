/*
 * Warning dialog whose upgrade button sets DialogResult to true, so ShowDialog returns true;
 * closing it any other way makes ShowDialog return false.
 */
using System.Windows;
using Privobex.Data;

#nullable enable

namespace TordeLin
{
    /// <summary>
    /// Interaction logic for MajorUpgradeWarningDialog.xaml
    /// </summary>
    public partial class MajorUpgradeWarningDialog : Window
    {
        public MajorUpgradeWarningDialog()
        {
            InitializeComponent();
        }

        private void UpgradeButton_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = true;
            this.Close();
        }
    }
}

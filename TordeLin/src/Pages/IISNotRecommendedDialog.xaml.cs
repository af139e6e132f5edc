/*
 * Modal window whose use-IIS button sets a true dialog result and closes it, so the caller's
 * ShowDialog returns true for that choice.
 */
using System.Windows;
using System.Windows.Controls;
using TordeLin.Data;
using TordeLin.Properties;

namespace TordeLin.Pages;

/// <summary>
/// Interaction logic for IISNotRecommendedDialog.xaml
/// </summary>
public partial class IISNotRecommendedDialog : Window
{
    public IISNotRecommendedDialog() => this.InitializeComponent();

    private void UseIIS_Click(object sender, RoutedEventArgs e)
    {
        this.DialogResult = true;
        this.Close();
    }
}

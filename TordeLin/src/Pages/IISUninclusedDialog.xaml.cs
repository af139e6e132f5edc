using System.Windows;
using System.Windows.Controls;
using TordeLin.Data;
using TordeLin.Properties;

namespace TordeLin.Pages;

/// <summary>
/// Interaction logic for IISUninclusedDialog.xaml
/// </summary>
public partial class IISUninclusedDialog : Window
{
    public IISUninclusedDialog() => this.InitializeComponent();

    /// <summary>
    /// Setting DialogResult to true lets the ShowDialog caller tell this choice apart from simply
    /// closing the window.
    /// </summary>
    private void UseIIS_Click(object sender, RoutedEventArgs e)
    {
        this.DialogResult = true;
        this.Close();
    }
}

using System.Windows;
using System.Windows.Controls;
using TordeLin.Data;
using TordeLin.Properties;

namespace TordeLin.Pages;

/// <summary>
/// Interaction logic for IISNotSupportedDialog.xaml
/// </summary>
public partial class IISNotSupportedDialog : Window
{
    /// <summary>
    /// Shown as a dialog window, with no logic beyond its markup.
    /// </summary>
    public IISNotSupportedDialog() => this.InitializeComponent();
}

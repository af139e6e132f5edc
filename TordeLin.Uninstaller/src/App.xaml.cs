using System.Windows;

namespace TordeLin.Uninstaller;

/// <summary>
/// Interaction logic for App.xaml
/// </summary>
public partial class App : Application
{
}

using System.Windows;
using System.Windows.Controls;
using TordeLin.Data;
using TordeLin.Pages;

namespace TordeLin.Pages;

/// <summary>
/// Interaction logic for SharedConfigEditor.xaml
/// </summary>
public partial class SharedConfigEditor : UserControl
{
    /// <summary>
    /// No metadata is given, so IsReadOnly defaults to false.
    /// </summary>
    public static readonly DependencyProperty IsReadOnlyProperty = DependencyProperty.Register(nameof(IsReadOnly), typeof(bool), typeof(SharedConfigEditor));
    public static readonly DependencyProperty ConfigFileProperty = DependencyProperty.Register(nameof(ConfigFile), typeof(SharedConfigFileViewModel), typeof(SharedConfigEditor));

    /// <summary>
    /// Displays a shared config file, optionally read-only, and opens a modal settings dialog for
    /// that file's product when the user asks for it.
    /// </summary>
    public SharedConfigEditor() => this.InitializeComponent();

    public bool IsReadOnly
    {
        get { return (bool)GetValue(IsReadOnlyProperty); }
        set { SetValue(IsReadOnlyProperty, value); }
    }
    public SharedConfigFileViewModel ConfigFile
    {
        get { return (SharedConfigFileViewModel)GetValue(ConfigFileProperty); }
        set { SetValue(ConfigFileProperty, value); }
    }

    /// <summary>
    /// Reads ConfigFile.Product.Product, so ConfigFile must be set before the button is clicked;
    /// the dialog is owned by the main window and blocks until it is closed.
    /// </summary>
    private void ChangeSettings_Button(object sender, RoutedEventArgs e)
    {
        var diag = new SharedConfigEditorDialog()
        {
            Owner = Application.Current.MainWindow,
            Product = this.ConfigFile.Product.Product
        };
        diag.ShowDialog();
    }
}

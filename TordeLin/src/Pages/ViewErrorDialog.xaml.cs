/*
 * Shows a heading and an error message, both dependency properties so the dialog's XAML can bind
 * to them. Its buttons copy the message to the clipboard or close the dialog.
 */
using System.Windows;

namespace TordeLin.Pages;

/// <summary>
/// Interaction logic for ViewErrorDialog.xaml
/// </summary>
public partial class ViewErrorDialog : Window
{
    public static readonly DependencyProperty HeadingProperty = DependencyProperty.Register(
        nameof(Heading),
        typeof(string),
        typeof(ViewErrorDialog)
    );
    public static readonly DependencyProperty ErrorMessageProperty = DependencyProperty.Register(
        nameof(ErrorMessage),
        typeof(string),
        typeof(ViewErrorDialog)
    );

    public ViewErrorDialog()
    {
        InitializeComponent();
    }
    public string Heading
    {
        get => (string)GetValue(HeadingProperty);
        set => SetValue(HeadingProperty, value);
    }
    public string ErrorMessage
    {
        get => (string)GetValue(ErrorMessageProperty);
        set => SetValue(ErrorMessageProperty, value);
    }

    private void CopyMessage_Click(object sender, RoutedEventArgs e)
    {
        // Copies the whole message text but not the heading.
        Clipboard.SetText(this.ErrorMessage);
    }
    private void Close_Click(object sender, RoutedEventArgs e)
    {
        this.Close();
    }
}

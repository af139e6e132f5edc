/*
 * Edits one product's shared configuration text and saves it only after it parses. Setting Product
 * updates the title and loads any existing file. Save validates the text, writes the bytes to the
 * shared folder and closes with DialogResult true.
 */
using System;
using System.IO;
using System.Text;
using System.Windows;
using Privobex.Configuration;
using TordeLin.Data;
using TordeLin.Properties;

namespace TordeLin.Pages;

/// <summary>
/// Interaction logic for SharedConfigEditorDialog.xaml
/// </summary>
public partial class SharedConfigEditorDialog : Window
{
    private KnownProduct product;
    public SharedConfigEditorDialog()
    {
        InitializeComponent();
    }
    public KnownProduct Product
    {
        get => product;
        set
        {
            this.product = value;
            Title = string.Format(Properties.Resources.EditConfigFileTitle, value.Name);
            // Product must be non-null, since its Name is read here. The file lives under
            // CommonApplicationData\Privobex\SharedConfig\<Name>.config. If that file does not exist,
            // the editor keeps whatever text it already had.
            var configPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Privobex", "SharedConfig", value.Name + ".config");


            if (File.Exists(configPath))
                txtEditor.Text = File.ReadAllText(configPath);
        }
    }
    private void SaveButton_Click(object sender, RoutedEventArgs e)
    {
        // UTF-8 without a byte order mark. The same bytes are both validated and written, so the
        // saved file matches what was checked.
        byte[] contents = new UTF8Encoding(false).GetBytes(txtEditor.Text);

        using var stream = new MemoryStream(contents, false);
        try
        {
            // Parsing serves only as a check, and its result is discarded. Any exception keeps the
            // dialog open and shows the message.
            PrivobexProductConfigurationFile.Load(stream);
        }
        catch (Exception ex)
        {
            MessageBox.Show("Invalid configuration: " + ex.Message, Title, MessageBoxButton.OK, MessageBoxImage.Error);
            return;
        }

        var dirPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Privobex", "SharedConfig");
        // Creates the folder if it is missing and does nothing when it already exists.
        Directory.CreateDirectory(dirPath);

        stream.Position = 0;
        File.WriteAllBytes(Path.Combine(dirPath, this.Product.Name + ".config"), contents);


        // Setting DialogResult reports success to a caller that opened the dialog with ShowDialog.
        this.DialogResult = true;
        this.Close();
    }
}

/*
 * Lets the user pick an output directory and package versions for an offline installer, then hands
 * the same view model to the creation page. The constructor builds the view model in a loading
 * state only outside the designer, and OnInitialized then starts its package load. The chosen
 * directory is checked only when the create button is clicked.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using TordeLin.Properties;
using Microsoft.Win32;

namespace TordeLin.Pages.Offline;

/// <summary>
/// Interaction logic for ConfigureOfflineInstallerPage.xaml
/// </summary>
public partial class ConfigureOfflineInstallerPage : UserControl
{
    public ConfigureOfflineInstallerPage()
    {
        // Outside the designer the view model starts with Loading true, which keeps CanCreate
        // false until InitializeAync finishes.
        this.ViewModel = new ConfigureOfflineInstallerViewModel(!DesignerProperties.GetIsInDesignMode(this));
        this.InitializeComponent();
    }
    public ConfigureOfflineInstallerViewModel ViewModel { get; }

    protected override async void OnInitialized(EventArgs e)
    {
        base.OnInitialized(e);
        if (!DesignerProperties.GetIsInDesignMode(this))
        {
            await this.ViewModel.InitializeAync();
        }
    }

    private void Back_Click(object sender, RoutedEventArgs e)
    {
        MainWindow.SetPage(new MainPage());
    }
    private void Browse_Click(object sender, RoutedEventArgs e)
    {
        // A save dialog serves as a folder picker: the user browses to a folder and confirms a
        // placeholder file name, and only the directory part of that name is kept.
        var dialog = new SaveFileDialog
        {
            FileName = Path.Combine(this.ViewModel.OutputDirectory, "Directory selection"),
            Filter = "Directory|directory",
            Title = "Select directory to save offline installer",
            CheckFileExists = false
        };

        if (dialog.ShowDialog(Application.Current.MainWindow) == true)
            this.ViewModel.OutputDirectory = Path.GetDirectoryName(dialog.FileName);
    }
    private void CreateInstaller_Click(object sender, RoutedEventArgs e)
    {
        string error = null;
        // A relative or empty path is rejected first. A rooted path to a folder that does not
        // exist yet passes, while an existing folder must hold no files or subfolders.
        if (!Path.IsPathRooted(this.ViewModel.OutputDirectory))
        {
            error = Properties.Resources.ErrorAbsoluteOutputPathRequired;
        }
        else if (Directory.Exists(this.ViewModel.OutputDirectory) && !IsDirectoryEmpty(this.ViewModel.OutputDirectory))
        {
            error = Properties.Resources.ErrorOutputDirectoryNotEmpty;
        }

        if (error != null)
        {
            MessageBox.Show(
                Application.Current.MainWindow,
                error,
                Properties.Resources.Error,
                MessageBoxButton.OK,
                MessageBoxImage.Error
            );
        }
        else
        {
            // The same view model instance is passed on, so the chosen packages and directory
            // carry over to the creation page.
            MainWindow.SetPage(new CreateOfflineInstallerPage(this.ViewModel));
        }

        static bool IsDirectoryEmpty(string path) => !Directory
            .EnumerateFileSystemEntries(path)
            .Where(p => p is not "." and not "..")
            .Any();
    }
}

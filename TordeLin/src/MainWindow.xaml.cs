/*
 * Hosts the app's content area and swaps pages through the static SetPage. The static frame
 * reference is set in OnInitialized, so SetPage works only after the main window initializes. The
 * static CanClose flag can block closing, and Config_Click opens the settings dialog modally.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using TordeLin.Data;
using TordeLin.Pages;

#nullable enable

namespace TordeLin
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Static so pages can navigate without a window reference; null until OnInitialized runs.
        /// </summary>
        private static ContentControl? mainFrame;

        public static bool CanClose { get; set; } = true;

        public MainWindow()
        {
            InitializeComponent();
        }

        public static void SetPage(object page)
        {
            // Detaches the outgoing page from its data sources before it is replaced.
            if (mainFrame!.Content is FrameworkElement currentContent)
                BindingOperations.ClearAllBindings(currentContent);

            // Every page except MainPage gets a 50/20/50/0 margin.
            if (page is FrameworkElement fe && !(page is MainPage))
                fe.Margin = new Thickness(50, 20, 50, 0);

            mainFrame.Content = page;
        }

        protected override void OnInitialized(EventArgs e)
        {
            base.OnInitialized(e);
            MainWindow.mainFrame = this.frame;
            this.frame.Content = new MainPage();
        }

        protected override void OnClosing(CancelEventArgs e)
        {
            // While CanClose is false, every close request is cancelled.
            e.Cancel = !CanClose;

            base.OnClosing(e);
        }

        private void Config_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new HubConfigDialog
            {
                Owner = this
            };

            dialog.ShowDialog();
        }
    }
}

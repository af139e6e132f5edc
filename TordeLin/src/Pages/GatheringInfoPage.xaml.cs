/*
 * Refreshes the shared system state as soon as the page initializes, then replaces itself with the
 * install configuration page, so the page acts only as a loading step.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using TordeLin.Data;

namespace TordeLin.Pages;

/// <summary>
/// Interaction logic for GatheringInfoPage.xaml
/// </summary>
public partial class GatheringInfoPage : UserControl
{
    public GatheringInfoPage() => this.InitializeComponent();

    protected override async void OnInitialized(EventArgs e)
    {
        base.OnInitialized(e);

        await SystemState.Instance.RefreshAsync(true);
        MainWindow.SetPage(new ConfigureInstallPage());
    }
}

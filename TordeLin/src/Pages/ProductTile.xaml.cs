/*
 * Tile control that exposes a Product and a ContentPanel for its XAML to bind to; it has no logic
 * of its own.
 */
using System.Windows;
using System.Windows.Controls;
using TordeLin.Data;

namespace TordeLin.Pages;

/// <summary>
/// Interaction logic for ProductTile.xaml
/// </summary>
public partial class ProductTile : UserControl
{
    /// <summary>
    /// Registered as an attached property but also wrapped as a normal CLR property, so it can be
    /// set on the tile itself or on other elements.
    /// </summary>
    public static readonly DependencyProperty ProductProperty = DependencyProperty.RegisterAttached(
        "Product",
        typeof(InstallableProduct),
        typeof(ProductTile)
    );

    public static readonly DependencyProperty ContentPanelProperty = DependencyProperty.Register(nameof(ContentPanel), typeof(object),  typeof(ProductTile));

    public ProductTile() => this.InitializeComponent();

    public InstallableProduct Product
    {
        get { return (InstallableProduct)GetValue(ProductProperty); }
        set { SetValue(ProductProperty, value); }
    }
    public object? ContentPanel
    {
        get { return GetValue(ContentPanelProperty); }
        set { SetValue(ContentPanelProperty, value); }
    }
}

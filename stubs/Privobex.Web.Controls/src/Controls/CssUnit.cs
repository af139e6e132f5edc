// Stand-in for the maker's web framework: a CSS length, in pixels or as a percentage.
using System.Globalization;

namespace Privobex.Web.Controls;

public readonly struct CssUnit
{
    private readonly double value;
    private readonly string unit;

    private CssUnit(double value, string unit)
    {
        this.value = value;
        this.unit = unit;
    }

    public static CssUnit Pixels(double value) => new(value, "px");
    public static CssUnit Percentage(double value) => new(value, "%");

    /// <summary>
    /// A plain number is a length in pixels.
    /// </summary>
    public static implicit operator CssUnit(double pixels) => Pixels(pixels);

    public override string ToString() => this.value.ToString(CultureInfo.InvariantCulture) + (this.unit ?? "px");
}

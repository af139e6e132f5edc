/*
 * An immutable 24-bit RGB color value that parses and formats hex strings, compares by its packed
 * integer and converts to and from hue, saturation and luminance. Each HSL-based member goes
 * through the private ToHSL, which unpacks the channels and works in the 0 to 1 range. FromHSL is
 * the reverse path and uses HueToRGB for each channel. GetComplement and GetOptimalForegroundColor
 * both start from ToHSL and either rebuild a color or pick one of the preset constants.
 */
namespace Privobex.ProGet;
[Serializable]
public readonly struct Color : IEquatable<Color>
{
    public static readonly Color
        Black = new(0),
        MidDark = new(0x00333333),
        White = new(0x00FFFFFF),
        OtterPurple = new(0x009163AA),
        LightOrange = new(0x00EE9D66),
        LightRed = new(0x00DE5948),
        LightGrey = new(0x00A6ADB6),
        LightBlue = new(0x0048729D);

    /// <summary>
    /// The mask drops the top byte, so any alpha or sign bits are lost and two ints that differ
    /// only there produce equal colors.
    /// </summary>
    public Color(int c) => this.RawValue = c & 0xFFFFFF;
    /// <summary>
    /// Red goes in bits 16 to 23, green in bits 8 to 15 and blue in bits 0 to 7, e.g. (0x91, 0x63,
    /// 0xAA) packs to 0x9163AA.
    /// </summary>
    public Color(byte r, byte g, byte b) : this((r << 16) | (g << 8) | b) { }

    public static bool operator ==(Color c1, Color c2) => Equals(c1, c2);
    public static bool operator !=(Color c1, Color c2) => !Equals(c1, c2);

    public int RawValue { get; }
    public byte Red => (byte)((this.RawValue >> 16) & 0xFF);
    public byte Green => (byte)((this.RawValue >> 8) & 0xFF);
    public byte Blue => (byte)(this.RawValue & 0xFF);
    public double Hue
    {
        get
        {
            this.ToHSL(out var h, out _, out _);
            return h;
        }
    }
    public double Saturation
    {
        get
        {
            this.ToHSL(out _, out var s, out _);
            return s;
        }
    }
    public double Luminance
    {
        get
        {
            this.ToHSL(out _, out _, out var l);
            return l;
        }
    }

    /// <summary>
    /// Six-digit and three-digit hex are accepted, with or without leading '#' characters. Any
    /// other length is parsed as a decimal integer, and only zero is accepted, giving black. A
    /// non-numeric string makes int.Parse throw.
    /// </summary>
    public static Color Parse(string s)
    {
        if (string.IsNullOrEmpty(s))
            throw new ArgumentNullException(nameof(s));

        {
            var hex = s.TrimStart('#');

            if (hex.Length == 6)
                return new Color(int.Parse(hex, System.Globalization.NumberStyles.HexNumber));
            if (hex.Length == 3)
            {
                // Each shorthand digit is doubled, so "abc" becomes "aabbcc".
                hex = new string(hex[0], 2) + new string(hex[1], 2) + new string(hex[2], 2);
                return new Color(int.Parse(hex, System.Globalization.NumberStyles.HexNumber));
            }

            if (int.Parse(hex) == 0)
                return new Color();
        }

        throw new FormatException();
    }
    /// <summary>
    /// Returns null for empty input or unparsable text. After shorthand expansion, hex of any
    /// length that fits an int is accepted, and the constructor keeps only its low 24 bits.
    /// </summary>
    public static Color? TryParse(string s)
    {
        if (string.IsNullOrEmpty(s))
            return null;

        var hex = s.TrimStart('#');

        if (hex.Length == 3)
            hex = new string(hex[0], 2) + new string(hex[1], 2) + new string(hex[2], 2);

        if (int.TryParse(hex, System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.CurrentCulture, out var i))
            return new Color(i);

        return null;
    }
    public static bool Equals(Color c1, Color c2) => c1.RawValue == c2.RawValue;
    /// <summary>
    /// Takes h, s and l in the 0 to 1 range. The (byte) casts truncate rather than round, so a
    /// channel of 127.9 becomes 127.
    /// </summary>
    public static Color FromHSL(double h, double s, double l)
    {
        double r, g, b;

        if (s == 0)
        {
            r = l * 255;
            g = l * 255;
            b = l * 255;
        }
        else
        {
            double t1, t2;

            // t1 is the upper bound of the channel range and t2, computed next, is the lower
            // bound, centred on l.
            if (l < 0.5)
                t1 = l * (1 + s);
            else
                t1 = l + s - s * l;

            t2 = 2 * l - t1;

            r = 255 * HueToRGB(t2, t1, h + (1.0 / 3.0));
            g = 255 * HueToRGB(t2, t1, h);
            b = 255 * HueToRGB(t2, t1, h - (1.0 / 3.0));
        }

        return new Color((byte)r, (byte)g, (byte)b);
    }

    public override string ToString() => "#" + this.RawValue.ToString("x6");
    public bool Equals(Color other) => Equals(this, other);
    public override bool Equals(object obj) => obj is Color color && Equals(this, color);
    public override int GetHashCode() => this.RawValue.GetHashCode();

    /// <summary>
    /// Gets a color that is 180 degrees from this one on the color wheel
    /// </summary>
    /// <returns>A new color with the specified hue</returns>
    public Color GetComplement()
    {
        this.ToHSL(out double hue, out double saturation, out double luminance);
        // Half a turn of the 0 to 1 hue wheel is 0.5, and wrapping keeps it in range, e.g. 0.75
        // becomes 1.25 and then 0.25.
        hue += 0.5;
        if (hue > 1)
            hue -= 1;

        return FromHSL(hue, saturation, luminance);
    }


    /// <summary>
    /// Gets the a more "optimal" dark or light forecolor for the specified background color
    /// </summary>
    /// <returns>NewOptimal forecolor</returns>
    public Color GetOptimalForegroundColor()
    {
        this.ToHSL(out double hue, out double saturation, out double luminance);

        // Backgrounds with luminance from 0.5 up to but not including 0.7 get MidDark, 0.7 and
        // above get Black, and anything darker gets White. For example, White has luminance 1 and
        // gets Black.
        if (luminance >= 0.5 && luminance < 0.7)
            return MidDark;
        else if (luminance >= 0.7)
            return Black;
        else
            return Color.White;
    }

    /// <summary>
    /// Pure red (255, 0, 0) gives max 1, min 0 and l 0.5, so s = 1/(2-1) = 1. Then dr = 0.5 and dg
    /// = db = 0.667, and because red is the max channel, h = db - dg = 0.
    /// </summary>
    private void ToHSL(out double h, out double s, out double l)
    {
        double
            r = this.Red / 255.0,
            g = this.Green / 255.0,
            b = this.Blue / 255.0;
        double
            min = Min(r, g, b),
            max = Max(r, g, b);
        double delta = max - min;

        l = (max + min) / 2;

        // Gray has equal channels, and its hue and saturation are set to zero, which also avoids
        // dividing by a zero delta.
        if (delta == 0)
        {
            h = 0;
            s = 0.0;
        }
        else
        {
            if (l < 0.5)
                s = delta / (max + min);
            else
                s = delta / (2 - max - min);

            var dr = (((max - r) / 6) + (delta / 2)) / delta;
            var dg = (((max - g) / 6) + (delta / 2)) / delta;
            var db = (((max - b) / 6) + (delta / 2)) / delta;

            if (r == max)
                h = db - dg;
            else if (g == max)
                h = (1.0 / 3.0) + dr - db;
            else if (b == max)
                h = (2.0 / 3.0) + dg - dr;
            else
                h = 0;

            if (h < 0)
                h += 1;
            if (h > 1)
                h -= 1;
        }
    }
    /// <summary>
    /// Wraps vH into 0 to 1 and then interpolates linearly between v1 and v2 over four sixths of
    /// the hue wheel: it rises, holds at v2, falls, and then holds at v1.
    /// </summary>
    private static double HueToRGB(double v1, double v2, double vH)
    {
        if (vH < 0)
            vH += 1;

        if (vH > 1)
            vH -= 1;

        if ((6 * vH) < 1)
            return v1 + (v2 - v1) * 6 * vH;

        if ((2 * vH) < 1)
            return v2;

        if ((3 * vH) < 2)
            return v1 + (v2 - v1) * ((2.0F / 3.0F) - vH) * 6;

        return v1;
    }

    private static double Min(double a, double b, double c) => Math.Min(a, Math.Min(b, c));
    private static double Max(double a, double b, double c) => Math.Max(a, Math.Max(b, c));
}

// Stands in for Privobex.AH, the general helper class of the maker's core library.
using System.Globalization;
using System.Runtime.InteropServices;
using System.Security;

namespace Privobex;

public static class AH
{
    /// <summary>
    /// The first value that is neither null nor empty, or null when there is none.
    /// </summary>
    public static string? CoalesceString(this string? value, params string?[] values) => !string.IsNullOrEmpty(value) ? value : values.FirstOrDefault(v => !string.IsNullOrEmpty(v));

    /// <summary>
    /// The returned string is read-only; a null value gives an empty one.
    /// </summary>
    public static SecureString CreateSecureString(string? value)
    {
        var s = new SecureString();
        foreach (var c in value ?? string.Empty)
            s.AppendChar(c);

        s.MakeReadOnly();
        return s;
    }

    public static string? CoalesceStr(string? value, params string?[] values) => value.CoalesceString(values);

    /// <summary>
    /// The parts joined, or an empty string when any part is null or empty.
    /// </summary>
    public static string ConcatNE(params string?[] parts) => parts.Any(string.IsNullOrEmpty) ? string.Empty : string.Concat(parts);

    /// <summary>
    /// At most the first maxLength characters.
    /// </summary>
    public static string Truncate(this string value, int maxLength) => value.Length <= maxLength ? value : value[..maxLength];

    /// <summary>
    /// string.Format with this string as the format.
    /// </summary>
    public static string FormatString(this string format, params object?[] args) => string.Format(format, args);

    public static string? NullIf(this string? value, string? nullValue) => value == nullValue ? null : value;
    public static T? NullIf<T>(this T value, T? nullValue) where T : struct => Nullable.Equals(value, nullValue) ? null : value;
    public static T? NullIf<T>(this T? value, T? nullValue) where T : struct => Nullable.Equals(value, nullValue) ? null : value;

    /// <summary>
    /// Null when the text is not an integer.
    /// </summary>
    public static int? ParseInt(this string? s) => ParseInt(s.AsSpan());
    public static int? ParseInt(ReadOnlySpan<char> s) => int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out var i) ? i : null;
    /// <summary>
    /// Null when the text is not a date.
    /// </summary>
    public static DateTime? ParseDate(string? s) => DateTime.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var d) ? d : null;

    public static string? FormatHex(this byte[]? bytes, bool upperCase = false)
    {
        if (bytes is null)
            return null;

        var hex = Convert.ToHexString(bytes);
        return upperCase ? hex : hex.ToLowerInvariant();
    }
    public static byte[]? ParseHex(string? hex) => hex is null ? null : Convert.FromHexString(hex);

    /// <summary>
    /// A byte count in the largest unit that keeps it at or above 1, for example "1.5 MB".
    /// </summary>
    public static string FormatSize(this long bytes)
    {
        string[] units = ["bytes", "KB", "MB", "GB", "TB"];
        double size = bytes;
        int unit = 0;
        while (Math.Abs(size) >= 1024 && unit < units.Length - 1)
        {
            size /= 1024;
            unit++;
        }

        return unit == 0 ? $"{bytes} bytes" : size.ToString("0.#", CultureInfo.InvariantCulture) + " " + units[unit];
    }

    /// <summary>
    /// The time between the two dates in words ("3 minutes"), or null when either is missing.
    /// </summary>
    public static string? RelativeDate(DateTime? date, DateTime? relativeTo)
    {
        if (date is null || relativeTo is null)
            return null;

        var span = (relativeTo.Value - date.Value).Duration();
        static string Plural(int n, string unit) => n == 1 ? $"1 {unit}" : $"{n} {unit}s";
        if (span.TotalMinutes < 1)
            return Plural((int)span.TotalSeconds, "second");
        if (span.TotalHours < 1)
            return Plural((int)span.TotalMinutes, "minute");
        if (span.TotalDays < 1)
            return Plural((int)span.TotalHours, "hour");
        if (span.TotalDays < 365)
            return Plural((int)span.TotalDays, "day");
        return Plural((int)(span.TotalDays / 365), "year");
    }

    public static string? Unprotect(this SecureString? value)
    {
        if (value is null)
            return null;

        var ptr = Marshal.SecureStringToGlobalAllocUnicode(value);
        try
        {
            return Marshal.PtrToStringUni(ptr, value.Length);
        }
        finally
        {
            Marshal.ZeroFreeGlobalAllocUnicode(ptr);
        }
    }

    /// <summary>
    /// Same bytes in the same order; two nulls are equal.
    /// </summary>
    public static bool Equals(byte[]? a, byte[]? b) => a is null ? b is null : b is not null && a.AsSpan().SequenceEqual(b);
    public static int GetHashCode(byte[] bytes)
    {
        var hash = new HashCode();
        hash.AddBytes(bytes);
        return hash.ToHashCode();
    }

    /// <summary>
    /// Picks a result by value: AH.Switch&lt;string, int&gt;(x).Case("a", 1).Default(0).
    /// </summary>
    public static SwitchBuilder<TIn, TOut> Switch<TIn, TOut>(TIn value) => new(value);

    public sealed class SwitchBuilder<TIn, TOut>(TIn value)
    {
        private bool matched;
        private TOut? result;

        public SwitchBuilder<TIn, TOut> Case(TIn test, TOut result)
        {
            if (!this.matched && EqualityComparer<TIn>.Default.Equals(value, test))
            {
                this.matched = true;
                this.result = result;
            }

            return this;
        }

        public TOut Default(TOut result) => this.matched ? this.result! : result;
    }

    /// <summary>
    /// Separator arrays shared by string.Split calls.
    /// </summary>
    public static class Separators
    {
        public static readonly char[] Slash = ['/'];
    }
}

// Stands in for Privobex.Serialization.HexString from the maker's core library: bytes (usually a
// hash) that are written and read as lowercase hexadecimal text.
using System.ComponentModel;
using System.Globalization;

namespace Privobex.Serialization;

[TypeConverter(typeof(HexStringConverter))]
public sealed class HexString(byte[] bytes) : IEquatable<HexString>
{
    private readonly byte[] bytes = bytes;

    public static HexString Parse(string s) => new(Convert.FromHexString(s));

    public byte[] ToByteArray() => (byte[])this.bytes.Clone();
    public override string ToString() => Convert.ToHexString(this.bytes).ToLowerInvariant();

    public bool Equals(HexString? other) => other is not null && AH.Equals(this.bytes, other.bytes);
    public override bool Equals(object? obj) => this.Equals(obj as HexString);
    public override int GetHashCode() => AH.GetHashCode(this.bytes);

    /// <summary>
    /// Lets serializers read and write the value as its text.
    /// </summary>
    private sealed class HexStringConverter : TypeConverter
    {
        public override bool CanConvertFrom(ITypeDescriptorContext? context, Type sourceType) => sourceType == typeof(string) || base.CanConvertFrom(context, sourceType);
        public override object? ConvertFrom(ITypeDescriptorContext? context, CultureInfo? culture, object value) => value is string s ? Parse(s) : base.ConvertFrom(context, culture, value);
    }
}

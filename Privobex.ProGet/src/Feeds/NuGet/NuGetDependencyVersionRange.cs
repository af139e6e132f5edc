/*
 * Parses a NuGet dependency version range into optional minimum and maximum bounds with
 * exclusivity flags, tests candidate versions against it, and formats it back. Bounds stay as
 * strings until ContainsVersion, which parses them with the candidate's own ParseSame. A null or
 * blank input leaves both bounds null, meaning "latest version", which matches everything. The "N"
 * format gives bracket notation and "G" gives a readable inequality.
 */
using System.Runtime.CompilerServices;

namespace Privobex.ProGet.Feeds.NuGet;

[Serializable]
public sealed class NuGetDependencyVersionRange : IFormattable
{
    public NuGetDependencyVersionRange(string? versionRange)
    {
        if (string.IsNullOrWhiteSpace(versionRange))
            return;

        // One part is either a bare version or an exact "[v]"; two parts form an interval; three
        // or more throw.
        var parts = versionRange.Split([','], StringSplitOptions.None);
        if (parts.Length == 1)
        {
            parts[0] = parts[0].Trim();

            // "[1.2]" pins Min and Max to "1.2"; a bare "1.2" sets only an inclusive Min and is
            // not explicit.
            if (parts[0].StartsWith("[") && parts[0].EndsWith("]"))
            {
                this.MinVersion = parts[0].Substring(1, parts[0].Length - 2);
                this.MaxVersion = this.MinVersion;
                this.IsMinVersionExplicit = true;
            }
            else
            {
                this.MinVersion = parts[0];
                this.IsMinVersionExplicit = false;
            }
        }
        else if (parts.Length == 2)
        {
            parts[0] = parts[0].Trim();
            parts[1] = parts[1].Trim();

            // Example "(1.0, 2.0]": Min "1.0" exclusive, Max "2.0" inclusive; an empty side such
            // as "(,2.0]" leaves that bound null, i.e. unbounded.
            this.IsMinVersionExplicit = true;
            this.IsMinVersionExclusive = parts[0].StartsWith("(");
            var min = parts[0].TrimStart('(', '[');
            if (!string.IsNullOrWhiteSpace(min))
                this.MinVersion = min.Trim();

            this.IsMaxVersionExclusive = parts[1].EndsWith(")");
            var max = parts[1].TrimEnd(')', ']');
            if (!string.IsNullOrWhiteSpace(max))
                this.MaxVersion = max.Trim();
        }
        else
        {
            throw new ArgumentException("Invalid version range.");
        }
    }

    /// <summary>
    /// Used only by RequireExplicitMinVersion's object initializer.
    /// </summary>
    private NuGetDependencyVersionRange() { }

    public string? MinVersion { get; private set; }
    public string? MaxVersion { get; private set; }
    public bool IsMinVersionExclusive { get; private set; }
    public bool IsMaxVersionExclusive { get; private set; }
    public bool IsLatestVersion => this.MinVersion == null && this.MaxVersion == null;

    /// <summary>
    /// False only for the bare single-version form; exact and interval forms set it true.
    /// </summary>
    public bool IsMinVersionExplicit { get; private set; }

    public override string ToString() => ToFriendlyString();

    public string ToString(string? format)
    {
        if (string.IsNullOrEmpty(format))
            format = "G";

        return format switch
        {
            "G" => ToFriendlyString(),
            "N" => ToNuGetString(),
            _ => throw new FormatException($"The format string {format} is not supported."),
        };
    }

    string IFormattable.ToString(string? format, IFormatProvider? formatProvider) => ToString(format);

    /// <summary>
    /// For "[1.0,2.0)", version 2.0 fails because the maximum is exclusive and 2.0 &gt;= 2.0, while
    /// 1.0 passes because the minimum is inclusive.
    /// </summary>
    public bool ContainsVersion(NuGetVersion version)
    {
        if (version == null)
            throw new ArgumentNullException(nameof(version));

        if (this.IsLatestVersion)
            return true;

        NuGetVersion? minVersion = null;
        NuGetVersion? maxVersion = null;

        if (!string.IsNullOrEmpty(this.MinVersion))
            minVersion = version.ParseSame(this.MinVersion);
        if (!string.IsNullOrEmpty(this.MaxVersion))
            maxVersion = version.ParseSame(this.MaxVersion);

        if (minVersion != null)
        {
            if (this.IsMinVersionExclusive && version <= minVersion || !this.IsMinVersionExclusive && version < minVersion)
                return false;
        }
        if (maxVersion != null)
        {
            if (this.IsMaxVersionExclusive && version >= maxVersion || !this.IsMaxVersionExclusive && version > maxVersion)
                return false;
        }

        return true;
    }

    /// <summary>
    /// Turns a bare minimum such as "1.2" into the exact range [1.2]; any other range is returned
    /// unchanged.
    /// </summary>
    public NuGetDependencyVersionRange RequireExplicitMinVersion()
    {
        if (!this.IsMinVersionExplicit && !string.IsNullOrEmpty(this.MinVersion))
        {
            return new NuGetDependencyVersionRange
            {
                MinVersion = this.MinVersion,
                MaxVersion = this.MinVersion,
                IsMaxVersionExclusive = false,
                IsMinVersionExclusive = false,
                IsMinVersionExplicit = true
            };
        }

        return this;
    }

    private string ToNuGetString()
    {
        if (this.IsLatestVersion)
            return string.Empty;

        // Both-null was handled above, so equality here means an exact pin.
        if (this.MinVersion == this.MaxVersion)
            return $"[{this.MinVersion}]";

        // A bare inclusive minimum prints as just the version, matching the form the constructor
        // reads back.
        if (this.MaxVersion == null)
            return this.IsMinVersionExclusive ? $"({this.MinVersion},)" : this.MinVersion!;

        if (this.MinVersion == null)
            return $"(,{this.MaxVersion}{(this.IsMaxVersionExclusive ? ')' : ']')}";

        return $"{(this.IsMinVersionExclusive ? '(' : '[')}{this.MinVersion},{this.MaxVersion}{(this.IsMaxVersionExclusive ? ')' : ']')}";
    }

    /// <summary>
    /// Example: "(1.0,2.0]" renders as "1.0 &lt; x ≤ 2.0".
    /// </summary>
    private string ToFriendlyString()
    {
        if (this.IsLatestVersion)
            return "Latest Version";

        if (this.MinVersion == this.MaxVersion)
            return $"x = {this.MinVersion}";

        if (this.MaxVersion == null)
            return $"{this.MinVersion} {(this.IsMinVersionExclusive ? '<' : '≤')} x";

        if (this.MinVersion == null)
            return $"x {(this.IsMaxVersionExclusive ? '<' : '≤')} {this.MaxVersion}";
        else
            return $"{this.MinVersion} {(this.IsMinVersionExclusive ? '<' : '≤')} x {(this.IsMaxVersionExclusive ? '<' : '≤')} {this.MaxVersion}";
    }
}

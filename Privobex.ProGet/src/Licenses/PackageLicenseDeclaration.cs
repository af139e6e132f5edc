using Privobex.Documentation;

#nullable enable

namespace Privobex.ProGet.Licenses;

/// <summary>
/// How a package states its license: by SPDX codes, by a URL, by a file inside the package, or not
/// at all. License detection (<see cref="LicenseMan"/>) matches each kind against the known
/// licenses' SPDX ids, URLs and file hashes.
/// </summary>
public abstract record PackageLicenseDeclaration
{
    private PackageLicenseDeclaration()
    {
    }

    public abstract RichDescription GetDescription();

    /// <summary>
    /// The package gives no license information.
    /// </summary>
    public sealed record None() : PackageLicenseDeclaration
    {
        public override RichDescription GetDescription() => new("No license specified");
    }

    /// <summary>
    /// One or more SPDX license codes (or expressions).
    /// </summary>
    public sealed record Spdx(params string[] SpdxCodes) : PackageLicenseDeclaration
    {
        public override RichDescription GetDescription() => new("SPDX: " + string.Join(", ", this.SpdxCodes));

        public bool Equals(Spdx? other) => other is not null && this.SpdxCodes.SequenceEqual(other.SpdxCodes);
        public override int GetHashCode() => string.Join(',', this.SpdxCodes).GetHashCode();
    }

    /// <summary>
    /// A URL where the license text is published.
    /// </summary>
    public sealed record Url(string LicenseUrl) : PackageLicenseDeclaration
    {
        public override RichDescription GetDescription() => new("URL: " + this.LicenseUrl);
    }

    /// <summary>
    /// The path of a license file inside the package.
    /// </summary>
    public sealed record File(string FileName) : PackageLicenseDeclaration
    {
        public override RichDescription GetDescription() => new("File: " + this.FileName);
    }
}

/*
 * Carries the package id, version and a symbol-mismatch flag for a rejected add of a package that
 * already exists.
 */
namespace Privobex.ProGet.Feeds;

/// <summary>
/// Exception that is thrown when an attempt was made to add a package
/// to a feed, but the package already exists and overwriting is not allowed.
/// </summary>
public class PackageAlreadyExistsException : Exception
{
    public PackageAlreadyExistsException(string packageId, string packageVersion, bool symbolMismatch)
    {
        this.PackageId = packageId;
        this.PackageVersion = packageVersion;
        this.PackageSymbolMismatch = symbolMismatch;
    }

    public PackageAlreadyExistsException(string packageId, string packageVersion)
        : this(packageId, packageVersion, false)
    {
    }

    public PackageAlreadyExistsException(string packageId, string packageVersion, bool symbolMismatch, string message)
        : base(message)
    {
        this.PackageId = packageId;
        this.PackageVersion = packageVersion;
        this.PackageSymbolMismatch = symbolMismatch;
    }

    public PackageAlreadyExistsException(string packageId, string packageVersion, bool symbolMismatch, string message, Exception inner)
        : base(message, inner)
    {
        this.PackageId = packageId;
        this.PackageVersion = packageVersion;
        this.PackageSymbolMismatch = symbolMismatch;
    }

    public string PackageId { get; }
    public string PackageVersion { get; }
    public bool PackageSymbolMismatch { get; }

    /// <summary>
    /// The text is built from the stored id and version joined by a dot, so id "Foo" and version
    /// "1.2.0" read "Foo.1.2.0"; PackageSymbolMismatch is not included.
    /// </summary>
    public override string Message => $"The package {this.PackageId}.{this.PackageVersion} already exists and the current user or service does not have the Feeds_OverwritePackage privilege.";
}

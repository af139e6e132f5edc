namespace Privobex.ProGet.Feeds.OpenVsx;

/// <summary>
/// A file served for an extension (the package itself, its icon, manifest or signature).
/// </summary>
public interface IOpenVsxPackageAsset : IDisposable
{
    string? ContentType { get; }
    long? ContentLength { get; }
    string? FileName { get; }

    Stream GetContent();
}

namespace Privobex.ProGet.Feeds;

/// <summary>
/// How a feed's package files are packed, which decides how their contents are listed and opened.
/// </summary>
public enum PackageFileArchiveType
{
    None,
    Zip,
    Tgz,
    Tar
}

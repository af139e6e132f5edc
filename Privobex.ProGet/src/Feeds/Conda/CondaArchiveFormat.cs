namespace Privobex.ProGet.Feeds.Conda;

/// <summary>
/// The two conda package archive forms: the original .tar.bz2 (v1) and the zip-based .conda (v2).
/// </summary>
public enum CondaArchiveFormat
{
    TarBz2,
    Conda,

    v1 = TarBz2
}

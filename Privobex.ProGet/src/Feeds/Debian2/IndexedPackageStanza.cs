namespace Privobex.ProGet.Feeds.Debian2;

/// <summary>
/// One stanza of a connector's Packages index, as written into the feed's own Packages index.
/// </summary>
internal sealed record IndexedPackageStanza(string Name, string Version, byte[] Control);

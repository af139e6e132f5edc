/*
 * Record holding a connector package's name, version, control bytes and filename.
 */
namespace Privobex.ProGet.Feeds.Debian2;

internal sealed record IndexedDebianConnectorPackage(string Name, string Version, byte[] Control, string Component, string Arch, string Filename);

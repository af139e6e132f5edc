/*
 * Positional record pairing a modularity label string with one byte array.
 */
namespace Privobex.ProGet.Feeds.Rpm;

internal sealed record IndexedRpmModule(
    string ModularityLabel,
    byte[] Data
);

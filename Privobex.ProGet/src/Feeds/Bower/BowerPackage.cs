/*
 * Immutable Bower package entry; IsLocal is true for entries built from the feed's database rows.
 */
using Newtonsoft.Json;

namespace Privobex.ProGet.Feeds.Bower
{
    public sealed record BowerPackage(string Name, string RepositoryUrl, long Hits, bool IsLocal) { }
}

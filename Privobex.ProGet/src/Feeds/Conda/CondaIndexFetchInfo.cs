/*
 * Holds an index's optional last-modified time and the time it was fetched, set once.
 */
using System;

#nullable enable

namespace Privobex.ProGet.Feeds.Conda;

internal sealed class CondaIndexFetchInfo
{
    public CondaIndexFetchInfo(DateTime? modified, DateTime fetched)
    {
        this.Modified = modified;
        this.Fetched = fetched;
    }

    public DateTime? Modified { get; }
    public DateTime Fetched { get; }
}

/*
 * Holds one change log entry of an RPM package, with its author, timestamp and text; only this
 * assembly can construct it.
 */
using System;

namespace Privobex.ProGet.Feeds.Rpm;

public sealed class RpmChangeLogEntry
{
    internal RpmChangeLogEntry(string author, DateTime timestamp, string text)
    {
        this.Author = author;
        this.Timestamp = timestamp;
        this.Text = text;
    }

    public string Author { get; }
    public DateTime Timestamp { get; }
    public string Text { get; }
}

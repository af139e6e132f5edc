using System.Collections.Specialized;

namespace Privobex.ProGet.Feeds;

/// <summary>
/// A snapshot of received HTTP headers from a feed sync.
/// </summary>
/// <param name="headers">Remote headers.</param>
public sealed class FeedSyncContext(IReadOnlyDictionary<string, string> headers)
{
    /// <summary>
    /// Convenience constructor that accepts a NameValueCollection (e.g. WebHeaderCollection).
    /// </summary>
    public FeedSyncContext(NameValueCollection headers) : this(FromNameValueCollection(headers))
    {
    }

    private static Dictionary<string, string> FromNameValueCollection(NameValueCollection headers)
    {
        // HTTP header names are case-insensitive, so lookups such as "X-ProGet-Version" match
        // whatever casing the remote sent.
        var dict = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var key in headers.AllKeys)
        {
            // Null keys and null values are skipped, so the dictionary never holds a null value
            // for the non-nullable string type.
            if (key is not null && headers[key] is { } value)
                dict[key] = value;
        }

        return dict;
    }
    
    /// <summary>
    /// Gets the raw HTTP headers received in this sync context.
    /// </summary>
    public IReadOnlyDictionary<string, string> Headers { get; } = headers;

    /// <summary>
    /// Gets the ProGet version of the remote server, or <see langword="null"/> if this value is unavailable.
    /// </summary>
    public Version? RemoteVersion
    {
        get
        {
            // Only 23.x with build at least 35, 24.x with build at least 4, or 25 and later are
            // reported. For example, "24.0.4" is returned while "24.0.3" and "24.0" (Build is -1)
            // give null.
            if (this.Headers.TryGetValue("X-ProGet-Version", out var versionHeader)
                && Version.TryParse(versionHeader, out var parsedVersion)
                && (parsedVersion is { Major: 24, Build: >= 4 } or { Major: 23, Build: >= 35 } or { Major: >= 25 }))
            {
                return parsedVersion;
            }

            return null;
        }
    }
}

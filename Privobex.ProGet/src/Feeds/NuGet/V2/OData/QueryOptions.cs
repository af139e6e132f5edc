using System.Collections.Specialized;

namespace Privobex.ProGet.Feeds.NuGet.V2.OData;

/// <summary>
/// Reads the OData system query options of a request.
/// </summary>
public static class QueryOptions
{
    /// <summary>
    /// A non-numeric $top or $skip throws FormatException.
    /// </summary>
    public static NuGetQueryOptions FromQueryString(NameValueCollection queryString)
    {
        ArgumentNullException.ThrowIfNull(queryString);

        return new NuGetQueryOptions
        {
            Filter = queryString["$filter"],
            OrderBy = queryString["$orderby"],
            Select = queryString["$select"],
            Top = queryString["$top"] is { } top ? int.Parse(top) : null,
            Skip = queryString["$skip"] is { } skip ? int.Parse(skip) : null,
            InlineCount = string.Equals(queryString["$inlinecount"], "allpages", StringComparison.OrdinalIgnoreCase) ? InlineCountMode.AllPages : InlineCountMode.None
        };
    }
}

/// <summary>
/// Whether a result feed carries the total count of matching entries ($inlinecount=allpages).
/// </summary>
public enum InlineCountMode
{
    None,
    AllPages
}

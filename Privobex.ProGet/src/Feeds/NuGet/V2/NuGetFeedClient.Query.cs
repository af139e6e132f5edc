using Privobex.ProGet.Feeds.NuGet.V2.OData;

namespace Privobex.ProGet.Feeds.NuGet.V2;

internal sealed partial class NuGetFeedClient
{
    /// <summary>
    /// Sends one OData request: the method (Packages, Search, GetUpdates, FindPackagesById) with its
    /// already escaped arguments, addressed key values, and the system query options. A count-only
    /// query reads the plain-text number the feed returns for $count.
    /// </summary>
    private async Task<ISequenceSubset<NuGetPackageV2>> GetQueryResultsAsync(string method, NuGetQueryOptions options, params Tuple<string, string>[] args)
    {
        var url = method;
        if (options.PropertyValues.Count > 0)
            url += "(" + string.Join(",", options.PropertyValues.Select(p => p.Key + "=" + Uri.EscapeDataString(EscapeQuotedString(p.Value)))) + ")";
        if (options.CountOnly)
            url += "/$count";

        var query = args.Select(a => a.Item1 + "=" + Uri.EscapeDataString(a.Item2)).ToList();
        void add(string name, string? value)
        {
            if (value != null)
                query.Add(name + "=" + Uri.EscapeDataString(value));
        }
        add("$filter", options.Filter);
        add("$orderby", options.OrderBy);
        add("$skip", options.Skip?.ToString());
        add("$top", options.Top?.ToString());
        add("$select", options.Select);
        if (options.InlineCount == InlineCountMode.AllPages)
            add("$inlinecount", "allpages");
        if (query.Count > 0)
            url += "?" + string.Join("&", query);

        using var reader = await this.PerformRequestAsync(url).ConfigureAwait(false);
        if (options.CountOnly)
            return new CountOnlyResults(int.Parse((await reader.ReadToEndAsync().ConfigureAwait(false)).Trim()));

        return new QueryResults(reader, this, options.FollowNextLinks);
    }
}

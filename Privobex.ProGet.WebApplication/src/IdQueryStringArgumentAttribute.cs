/*
 * Converts query-string text to and from FeedId and PackageVersionId values. A package version
 * travels as package URL text and a feed as a plain integer; any other type raises
 * InvalidOperationException.
 */
using System;
using Privobex.Web.HttpArgs;

namespace Privobex.ProGet.WebApplication;

/// <summary>
/// Passes feed IDs and package version IDs via the query string.
/// </summary>
public sealed class IdQueryStringArgumentAttribute : QueryStringArgumentAttribute
{
    /// <summary>
    /// Every target other than PackageVersionId must first parse as an integer. As a result, "abc"
    /// requested as a FeedId fails with ArgumentException, not InvalidOperationException.
    /// </summary>
    protected override object ConvertFromString(Type targetType, string value)
    {
        if (targetType == typeof(PackageVersionId))
        {
            if (!PUrl.TryParse(value, out PUrl purl))
                throw new ArgumentException($"\"{value}\" is not an PUrl.");

            return PackageVersionId.FromPUrl(purl);
        }

        if(!int.TryParse(value, out var intValue))
            throw new ArgumentException($"\"{value}\" is not an integer.");

        if (targetType == typeof(FeedId) || targetType == typeof(FeedId?))
            return new FeedId(intValue);

        throw new InvalidOperationException("Can only convert to a FeedId or PackageVersionId");
    }
    protected override string ConvertToString(object value)
    {
        if (value == null)
            return null;

        // An Id of zero or less gives null, not "0". For example, FeedId(0) produces no text.
        if (value is FeedId fi)
            return fi is { Id: > 0 } ? fi.Id.ToString() : null;
        
        if (value is PackageVersionId pvi)
            return pvi.ToPurl().ToString();
            
        throw new InvalidOperationException("Can only convert to a FeedId or PackageVersionId");
    }
}

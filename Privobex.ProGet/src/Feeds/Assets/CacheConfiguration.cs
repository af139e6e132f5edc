/*
 * Three cache policies each give a display text and set the cache headers of a response. The
 * custom policy parses raw Cache-Control text into a cacheability level plus extra directives and
 * an expiry, the do-not-cache policy sends no-cache, and the max-age policy sends public caching
 * for a number of seconds. Settings marked Persistent are what gets stored, and AssetItem reads
 * such stored XML back.
 */
using Privobex.Serialization;
using Privobex.Web;

#nullable enable

namespace Privobex.ProGet.Feeds.Assets;

public abstract class CacheConfiguration
{
    public abstract string GetDisplayString();

    public abstract void SetHeaders(AhHttpResponse response);
}

public sealed class CustomCacheConfiguration : CacheConfiguration
{
    [Persistent]
    public string? CacheControl { get; set; }

    public override string GetDisplayString()
    {
        return "Use Custom Caching: \"Cache-Control: " + this.CacheControl + "\"";
    }
    public override void SetHeaders(AhHttpResponse response)
    {
        string directives = string.Empty;

        // A leading keyword picks the cacheability, is cut off by its length, and leading commas
        // are dropped; "public, max-age=600" gives Public with the directives "max-age=600" after
        // trimming.
        if (this.CacheControl?.StartsWith("public", StringComparison.CurrentCultureIgnoreCase) == true)
        {
            response.Cache.SetCacheability(HttpCacheability.Public);
            directives = this.CacheControl?.Substring(6)?.TrimStart(',') ?? string.Empty;
        }
        else if (this.CacheControl?.StartsWith("private", StringComparison.CurrentCultureIgnoreCase) == true)
        {
            response.Cache.SetCacheability(HttpCacheability.Private);
            directives = this.CacheControl?.Substring(7)?.TrimStart(',') ?? string.Empty;
        }
        else if (this.CacheControl?.StartsWith("no-cache", StringComparison.CurrentCultureIgnoreCase) == true)
        {
            response.Cache.SetCacheability(HttpCacheability.NoCache);
            directives = this.CacheControl?.Substring(8)?.TrimStart(',') ?? string.Empty;
        }
        else if (this.CacheControl?.StartsWith("no-store", StringComparison.CurrentCultureIgnoreCase) == true)
        {
            // no-store is also sent as NoCache.
            response.Cache.SetCacheability(HttpCacheability.NoCache);
            directives = this.CacheControl?.Substring(8)?.TrimStart(',') ?? string.Empty;
        }
        else
        {
            // Text with no known keyword is sent as Private with all of it as directives, which
            // may be null here; the whitespace check below covers that.
            response.Cache.SetCacheability(HttpCacheability.Private);
            directives = this.CacheControl;
        }

        if (!string.IsNullOrWhiteSpace(directives))
            response.Cache.AppendCacheExtension(directives.Trim());

        // For "public, max-age=600" the part " max-age=600" is trimmed, split into "max-age" and
        // "600", and Expires becomes 600 / 60 = 10; integer division makes values under 60 seconds
        // give 0.
        if (this.CacheControl?.ToLower().IndexOf("max-age=") > -1)
        {
            string? maxAge = this.CacheControl.ToLower().Split(',').Where(s => s.Contains("max-age=")).Select(s => s.Trim()).FirstOrDefault();
            if (maxAge is not null)
            {
                string[] parts = maxAge.Split('=');
                if (parts.Length == 2 && int.TryParse(parts[1], out int expires))
                    response.Expires = expires / 60;
            }
        }
    }
}

public sealed class DoNotCacheCacheConfiguration : CacheConfiguration
{
    public override string GetDisplayString()
    {
        return "Do Not Cache";
    }
    public override void SetHeaders(AhHttpResponse response)
    {
        response.AddCacheResponseHeaders(HttpCacheability.NoCache, null);
    }
}

public sealed class MaxAgeCacheConfiguration : CacheConfiguration
{
    [Persistent]
    [System.ComponentModel.Description("Timeout to cache file.  Stored in seconds.")]
    public int MaxAge { get; set; }

    public override string GetDisplayString()
    {
        string maxAgeValue;

        // Three preset values get named labels; any other value is shown in seconds.
        if (this.MaxAge == 1800)
            maxAgeValue = "short (30 minutes)";
        else if (this.MaxAge == 1209600)
            maxAgeValue = "medium (2 weeks)";
        else if (this.MaxAge == 31536000)
            maxAgeValue = "large (1 year)";
        else
            maxAgeValue = $"custom ({this.MaxAge} seconds)";

        return "Cached for a " + maxAgeValue + " period.";
    }

    public override void SetHeaders(AhHttpResponse response)
    {
        // MaxAge is passed on as seconds with public cacheability.
        response.AddCacheResponseHeaders(HttpCacheability.Public, this.MaxAge);
    }
}

/*
 * Carries one license for the feed management API, using Newtonsoft JSON property names. The full
 * constructor flattens a license row plus shared lists of URLs and rules. Rules are filtered to
 * this license: a rule with no feed sets the global allow flag, and the others add the feed name
 * to the allowed or blocked list. FromRequest builds an instance from a JSON request body instead.
 */
using Privobex.IO;
using Privobex.ProGet.Data.Tables;
using Privobex.Web;
using Newtonsoft.Json;

namespace Privobex.ProGet.WebApplication.SimpleHandlers.Api.FeedManagement.Models;

internal sealed class LicenseModel
{
    /// <summary>
    /// Deserialize in FromRequest relies on this parameterless constructor.
    /// </summary>
    public LicenseModel()
    {
    }

    public LicenseModel(Licenses_Extended license, IList<LicenseUrls> licenseUrls, IList<LicenseRules_Extended> rules)
    {
        this.Id = license.External_Id;
        this.Title = license.Title_Text;
        // Without a feedless rule the license counts as globally allowed; if several feedless
        // rules match, the last one enumerated decides.
        this.GloballyAllowed = true;

        var allowedFeeds = new List<string>();
        var blockedFeeds = new List<string>();

        // Rules match by external id ignoring case, while URLs below match by the numeric
        // License_Id.
        foreach (var rule in rules.Where(r => string.Equals(r.License_External_Id, license.External_Id, StringComparison.OrdinalIgnoreCase)))
        {
            if (!rule.Feed_Id.HasValue)
            {
                this.GloballyAllowed = rule.Allow_Indicator;
            }
            else if (rule.Allow_Indicator)
            {
                allowedFeeds.Add(rule.Feed_Name);
            }
            else
            {
                blockedFeeds.Add(rule.Feed_Name);
            }
        }

        this.Urls = licenseUrls.Where(x => x.License_Id == license.License_Id)
            .Select(x => x.License_Url).ToArray();

        this.AllowedFeeds = [.. allowedFeeds];
        this.BlockedFeeds = [.. blockedFeeds];
    }

    [JsonProperty("licenseId")]
    public string Id { get; set; }
    
    [JsonProperty("title")]
    public string Title { get; set; }

    [JsonProperty("urls")]
    public string[] Urls { get; set; }

    [JsonProperty("allowed")]
    public bool? GloballyAllowed { get; set; }
    
    [JsonProperty("allowedFeeds")]
    public string[] AllowedFeeds { get; set; }

    [JsonProperty("blockedFeeds")]
    public string[] BlockedFeeds { get; set; }

    public static LicenseModel FromRequest(AhHttpRequest request)
    {
        // The content type must equal "application/json" exactly, ignoring case, so a value
        // carrying a charset parameter gets the 400.
        if (string.Equals(request.ContentType, "application/json", StringComparison.OrdinalIgnoreCase))
        {
            LicenseModel model;

            using (var reader = new JsonTextReader(new StreamReader(new UndisposableStream(request.InputStream), PrivobexLib.UTF8Encoding)))
            {
                model = new JsonSerializer().Deserialize<LicenseModel>(reader);
            }

            // Rewinding a seekable body lets later code read the request again after the model has
            // been taken from it.
            if (request.InputStream.CanSeek)
                request.InputStream.Position = 0;

            return model;
        }
        else
        {
            throw new HttpException(400, "Expected content-type application/json.");
        }
    }
}

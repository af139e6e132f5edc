/*
 * Flattens a stored API key into a settable shape that uses string lists in place of option flags.
 * FromProGetApiKey copies the common fields first. It then fills only the fields that belong to
 * the key's options kind: system capabilities, feed permissions with a feed or feed-group name, or
 * an impersonated user. The remaining fields stay null.
 */
using Privobex.ProGet.ApiKeys;
using Privobex.ProGet.Data;

namespace Privobex.ProGet.WebApplication.SimpleHandlers.Api.ApiKeys;

internal sealed class ApiKeyConfig
{
    public int? Id { get; set; }
    public ApiKeyType? Type { get; set; }
    public string Key { get; set; }
    public string DisplayName { get; set; }
    public string Description { get; set; }
    public string[] SystemApis { get; set; }
    public string[] PackagePermissions { get; set; }
    public string Feed { get; set; }
    public string FeedGroup { get; set; }
    public DateTime? Expiration { get; set; }
    public ApiKeyBodyLogging? Logging { get; set; }
    public string User { get; set; }

    public static ApiKeyConfig FromProGetApiKey(ProGetApiKey key)
    {
        var info = key.KeyInfo;
        var config = new ApiKeyConfig
        {
            Id = info.ApiKey_Id,
            Type = key.ApiKeyType,
            Key = info.ApiKey_Text,
            DisplayName = info.ApiKey_Name,
            Description = info.ApiKey_Description,
            Expiration = info.Expiration_Date,
            Logging = key.BodyLogging
        };

        // Full control replaces the finer capabilities, so a key with both AllowFullControl and
        // AllowFeedsApi yields only [full-control].
        if (key.Options is SystemApiKeyOptions sys)
        {
            var capabilities = new List<string>();
            if (sys.AllowFullControl)
            {
                capabilities.Add("full-control");
            }
            else
            {
                if (sys.AllowFeedsApi)
                    capabilities.Add("feeds");
                if (sys.AllowSbomApi)
                    capabilities.Add("sca");
                if (sys.AllowSbomUpload)
                    capabilities.Add("sbom-upload");
            }
            config.SystemApis = capabilities.ToArray();
        }
        else if (key.Options is FeedApiKeyOptions feed)
        {
            // Permissions come out in a fixed order, so DownloadAndView together with
            // OverwriteAndDelete gives [view, delete].
            var permissions = new List<string>();
            if (feed.DownloadAndView)
                permissions.Add("view");
            if (feed.Add)
                permissions.Add("add");
            if (feed.Promote)
                permissions.Add("promote");
            if (feed.OverwriteAndDelete)
                permissions.Add("delete");
            config.PackagePermissions = permissions.ToArray();

            // A feed id takes precedence over a feed-group id. An unknown feed leaves Feed null,
            // and an unmatched group id leaves FeedGroup null.
            if (feed.FeedId != null)
            {
                var feedInfo = FeedCache.GetFeed((FeedId)feed.FeedId);
                config.Feed = feedInfo?.Feed_Name;
            }
            else if (feed.FeedGroupId != null)
            {
                // The group name is found by scanning the full group list for the matching id.
                config.FeedGroup = DB.FeedGroups_GetGroups().Where(f => f.FeedGroup_Id == feed.FeedGroupId).Select(f => f.FeedGroup_Name).FirstOrDefault();
            }
        }
        else if (key.Options is PersonalApiKeyOptions personal)
        {
            config.User = personal.ImpersonateUser;
        }

        return config;
    }
}

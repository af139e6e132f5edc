/*
 * Converts a stored API key into a flat object with nullable properties. FromProGetApiKey copies
 * the common fields, then picks which extra properties to fill from the runtime type of the key's
 * options. System keys fill SystemApis, feed keys fill PackagePermissions plus either Feed or
 * FeedGroup, and personal keys fill User. Properties belonging to other option types stay null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Privobex.ProGet.ApiKeys;
using Privobex.Serialization;
using Privobex.Web.Handlers;
using Privobex.ProGet.Data;

namespace Privobex.ProGet.WebApplication.SimpleHandlers.Api.ApiKeys
{
    internal sealed class ApiKeyConfig
    {
        public int? Id { get; set; }
        public ApiKeyType? Type { get; set; }
        public string? Key { get; set; }
        public string? DisplayName { get; set; }
        public string? Description { get; set; }
        public string[]? SystemApis { get; set; }
        public string[]? PackagePermissions { get; set; }
        public string? Feed { get; set; }
        public string? FeedGroup { get; set; }
        public DateTime? Expiration { get; set; }

        public string? User { get; set; }

        public bool? Disabled { get; set; }

        public static ApiKeyConfig FromProGetApiKey(ProGetApiKey key)
        {
            var data = key.KeyInfo;
            var config = new ApiKeyConfig
            {
                Id = data.ApiKey_Id,
                Type = key.ApiKeyType,
                Key = data.ApiKey_Text,
                DisplayName = data.ApiKey_Name,
                Description = data.ApiKey_Description,
                Expiration = data.Expiration_Date,
                Disabled = AH.NullIf(data.Disabled_Indicator, false)
            };

            if (key.Options is SystemApiKeyOptions systemOptions)
            {
                var systemApis = new List<string>();
                // Full control is written alone, hiding the narrower flags. With AllowFullControl
                // and AllowFeedsApi both set, the result is ["full-control"]. With only feeds and
                // SBOM upload set, it is ["feeds","sbom-upload"].
                if (systemOptions.AllowFullControl)
                {
                    systemApis.Add("full-control");
                }
                else
                {
                    if (systemOptions.AllowFeedsApi)
                        systemApis.Add("feeds");
                    if (systemOptions.AllowSbomApi)
                        systemApis.Add("sca");
                    if (systemOptions.AllowSbomUpload)
                        systemApis.Add("sbom-upload");
                }
                config.SystemApis = [.. systemApis];
            }
            else if (key.Options is FeedApiKeyOptions feedOptions)
            {
                var packagePermissions = new List<string>();
                // The words always come out in the order view, add, promote, delete, and a key
                // with no flags gets an empty array.
                if (feedOptions.DownloadAndView)
                    packagePermissions.Add("view");
                if (feedOptions.Add)
                    packagePermissions.Add("add");
                if (feedOptions.Promote)
                    packagePermissions.Add("promote");
                if (feedOptions.OverwriteAndDelete)
                    packagePermissions.Add("delete");

                config.PackagePermissions = [.. packagePermissions];

                // Feed ids take precedence, so at most one of Feed and FeedGroup is set. Ids with
                // no cached feed are dropped, and names are joined by bare commas, e.g. "a,b".
                if (feedOptions.FeedIds?.Length > 0)
                {
                    var feedIds = feedOptions.FeedIds;
                    config.Feed = string.Join(',', feedIds.Select(f =>
                        {
                            return FeedCache.GetFeed(f)?.Feed_Name;
                        }).Where(f => f != null));
                }
                else if (feedOptions.FeedGroupIds?.Length > 0)
                {
                    var feedGroupIds = feedOptions.FeedGroupIds;
                    config.FeedGroup = string.Join(',', feedGroupIds.Select(fg =>
                    {
                        // The whole group list is fetched again for each id and the first matching
                        // name is taken. Ids with no match give null, which the Where removes.
                        var row = DB.FeedGroups_GetGroups().Where(f => f.FeedGroup_Id == fg).Select(f => f.FeedGroup_Name).FirstOrDefault();
                        return row;
                    }).Where(fg => fg != null));
                }
            }
            else if (key.Options is PersonalApiKeyOptions personalOptions)
            {
                // Personal keys carry only the impersonated user name.
                config.User = personalOptions.ImpersonateUser;
            }

            return config;

        }
    }
}

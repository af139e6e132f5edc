/*
 * Represents one package dependency record as JSON, with feeds named in the JSON and held by ID in
 * memory. The data-row constructor maps columns and looks up the feed name from its ID.
 * FromRequest goes the other way: it deserializes the request body, then turns feed names into
 * IDs. The ID properties are never serialized, so they exist only inside the process.
 */
using System;
using System.IO;
using System.Web;
using Privobex.ProGet.Data.Tables;
using Privobex.ProGet.Feeds;
using Newtonsoft.Json;
using Privobex.Web;

namespace Privobex.ProGet.WebApplication.SimpleHandlers.Api.Dependencies.Models
{
    /// <summary>
    /// DisallowNull rejects an explicit JSON null for any property, while Required.Always
    /// properties must also be present.
    /// </summary>
    [JsonObject(ItemRequired = Required.DisallowNull)]
    internal sealed class PackageDependent : CommonInput
    {
        public PackageDependent()
        {
        }

        public PackageDependent(PackageDependents data)
        {
            FeedId = data.Feed_Id;
            FeedName = Feed.GetFeed(data.Feed_Id).FeedName;
            PackageName = data.Package_Name;
            // Null group names become empty strings, so these non-nullable properties never hold
            // null.
            GroupName = data.Group_Name ?? string.Empty;
            Version = data.Version_Text;
            DependentPackageName = data.Dependent_Package_Name;
            DependentGroupName = data.Dependent_Group_Name ?? string.Empty;
            DependentVersion = data.Dependent_Version_Text;
            Comments = data.Notes_Text;
        }

        /// <summary>
        /// Not read from JSON; FromRequest fills it by looking up FeedName.
        /// </summary>
        [JsonIgnore]
        public int? FeedId { get; set; }
        [JsonProperty("feed", Required = Required.Always)]
        public string? FeedName { get; set; }

        [JsonIgnore]
        public int? DependentFeedId { get; set; }
        [JsonProperty("dependentFeed")]
        public string? DependentFeedName { get; set; }

        [JsonProperty("dependentUrl")]
        public string? DependentUrl { get; set; }

        [JsonProperty("groupName")]
        public string GroupName { get; set; } = string.Empty;
        [JsonProperty("packageName", Required = Required.Always)]
        public string? PackageName { get; set; }
        [JsonProperty("version", Required = Required.Always)]
        public string? Version { get; set; }

        [JsonProperty("dependentGroupName")]
        public string DependentGroupName { get; set; } = string.Empty;
        [JsonProperty("dependentPackageName", Required = Required.Always)]
        public string? DependentPackageName { get; set; }
        [JsonProperty("dependentVersion", Required = Required.Always)]
        public string? DependentVersion { get; set; }

        [JsonProperty("comments")]
        public string Comments { get; set; } = string.Empty;

        public static PackageDependent? FromRequest(AhHttpRequest request)
        {
            // Matches only the media type, so a content type carrying a charset parameter
            // such as "application/json; charset=utf-8" is accepted.
            if (string.Equals(request.ContentType?.Split(';')[0].Trim(), "application/json", StringComparison.OrdinalIgnoreCase))
            {
                // The body is read as UTF-8 whatever charset the header names, and disposing the
                // reader also closes the input stream.
                using var body = new StreamReader(request.InputStream, PrivobexLib.UTF8Encoding);

                var dependent = new JsonSerializer().Deserialize<PackageDependent>(new JsonTextReader(body));
                // An unknown feed name leaves FeedId null rather than throwing.
                dependent.FeedId = Feed.GetFeed(dependent.FeedName)?.FeedId;

                // The dependent feed is optional, so an absent or empty name leaves
                // DependentFeedId null.
                if (!string.IsNullOrEmpty(dependent.DependentFeedName))
                    dependent.DependentFeedId = Feed.GetFeed(dependent.DependentFeedName)?.FeedId;

                return dependent;
            }
            else
            {
                // A missing content type, or any other media type, yields HTTP 400.
                throw new HttpException(400, "Expected content-type application/json.");
            }

        }
    }
}

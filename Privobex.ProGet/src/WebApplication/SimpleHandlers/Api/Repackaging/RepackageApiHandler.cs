/*
 * Handles a POST request that gives an existing package version a new version, and can also move
 * it to another feed. RepackageInput.Load reads the arguments once, from either a JSON body or
 * form fields. The handler then checks that the source feed exists and is active, and that the API
 * key may repackage in it. Docker feeds take a separate path that only adds a new tag to an
 * existing image. Every other feed must implement IRepackageFeed, and a named target feed must
 * pass the promotion checks before RepackageAsync runs.
 */
using System.Reflection;
using System.Text;
using Privobex.Data;
using Privobex.Documentation;
using static Privobex.PrivobexLib;
using Privobex.Security;
using Privobex.ProGet.Data.Tables;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Feeds.Docker;
using Privobex.ProGet.Security;
using Privobex.Web;
using Privobex.Web.PageFree;
using Privobex.ProGet.WebApplication.Security;
using Newtonsoft.Json;

namespace Privobex.ProGet.WebApplication.SimpleHandlers.Api.Repackaging;

[CanonicalUrl("/api/repackaging/repackage")]
internal sealed class RepackageApiHandler : ProGetApiKeySecuredHandler
{
    protected override async Task ProcessRequestAsync(AhHttpContext context, Stream output, WebApiContext apiContext)
    {
        // Non-POST requests are rejected with 405 before the body is read.
        if (!string.Equals(context.Request.HttpMethod, "POST", StringComparison.OrdinalIgnoreCase))
            throw new HttpException(405, "Method not supported.");

        var input = RepackageInput.Load(context);

        var feed = FeedCache.GetFeed(input.Feed);
        if (feed is null || !feed.Active_Indicator)
            throw new HttpException(400, $"The specified feed \"{input.Feed}\" does not exist or is inactive.");

        if (!apiContext.CanRepackagePackage(feed.Feed_Id))
            throw new HttpException(403, "The specified API key does not permit access to the Repackaging API.");

        // The using declaration disposes the source feed instance when the method ends, on both
        // the Docker and the non-Docker path.
        using var fromFeed = Privobex.ProGet.Feeds.Feed.GetFeed(feed!);

        if (fromFeed is DockerFeed dFeed)
        {
            await this.RepackageDockerAsync(feed, dFeed, input, apiContext);
        }
        else
        {
            if (fromFeed is not IRepackageFeed fFeed)
                throw new HttpException(400, $"The specified feed \"{input.Feed}\" does support repackaging.");

            IRepackageFeed? toFeed = null;
            try
            {
                if (!string.IsNullOrEmpty(input.ToFeed))
                {
                    // A PromoteToFeedId of -1 rejects any request that names a toFeed, before the
                    // target is even looked up.
                    if (fromFeed.FeedConfig?.PromoteToFeedId == -1)
                        throw new HttpException(400, $"The specified feed has disabled package promotion.");

                    var feedInfo = FeedCache.GetFeed(input.ToFeed);
                    if (feedInfo is null || !feedInfo.Active_Indicator)
                        throw new HttpException(400, $"The specified toFeed \"{input.ToFeed}\" does not exist or is inactive.");

                    if (!apiContext.CanPromoteTo(feedInfo.Feed_Id))
                        throw new HttpException(403, $"The specified API key does not permit access to promote to the specified toFeed.");

                    // A null PromoteToFeedId lets any active feed the key may promote to be the
                    // target; a set value pins the target to that one feed id.
                    if (fromFeed.FeedConfig?.PromoteToFeedId is not null && feedInfo.Feed_Id != fromFeed.FeedConfig.PromoteToFeedId)
                        throw new HttpException(400, "The specified feed has configured a different target feed in the Promote To Feed setting.");

                    // Types are compared by name, so a feed of one type can never be promoted into
                    // a feed of another type.
                    if (feed.FeedType_Name != feedInfo.FeedType_Name)
                        throw new HttpException(400, $"The specified feeds must have matching feed types ({feed.FeedType_Name} != {feedInfo.FeedType_Name}).");

                    // toFeed is assigned inside the try so that the finally block disposes it even
                    // when RepackageAsync throws.
                    toFeed = (IRepackageFeed?)IPackageFeed.GetFeed(feedInfo);
                }

                // The package is identified by the source feed's type, its name and group, and the
                // old version; toFeed stays null when the request names no target.
                await fFeed.RepackageAsync(
                    new PackageVersionId(new PackageNameId(fromFeed.FeedType, input.Name, input.Group), input.Version),
                    input.NewVersion,
                    toFeed,
                    apiContext.UsernameForDownloadRecords,
                    input.Comments,
                    context.CancellationToken
                );
            }
            finally
            {
                toFeed?.Dispose();
            }
        }
    }

    private async Task RepackageDockerAsync(Privobex.ProGet.Data.Tables.Feeds feedData, DockerFeed dFeed, RepackageInput input, WebApiContext apiContext)
    {
        // On the Docker path, any toFeed at all gives 403, whatever the feed's promotion settings
        // are.
        if (!string.IsNullOrEmpty(input.ToFeed))
            throw new HttpException(403, "Docker images cannot be promoted using the repackage API.");

        var actor = UserContext.Current;
        // The result of this permission check is not enforced here; it is only passed on to
        // SetTagAsync.
        var keepTask = actor.CanPerformTask(new ScopedTask(ProGetSecuredTask.PromoteDockerImages, feedData.Feed_Id));

        // An empty image list means the repository is treated as missing, and the tag lookup below
        // is skipped.
        var images = await dFeed.GetRepositoryImagesAsync(input.Name);
        if (images.Count == 0)
            throw new HttpException(404, $"Cannot find the repository {input.Name}.");

        var tags = await dFeed.GetRepositoryTagsAsync(input.Name, false);
        // Tag names match without regard to case, and the first match wins; for example, a version
        // of "Latest" finds the tag "latest".
        var tag = tags.FirstOrDefault(
            t => t.Tag_Name.Equals(input.Version, StringComparison.OrdinalIgnoreCase)
        );
        if (tag is null)
            throw new HttpException(404, $"Cannot find the image {input.Name}:{input.Version}.");

        // The new tag is named after NewVersion and points at the same image id as the matched
        // tag.
        await dFeed.SetTagAsync(tag.DockerImage_Id, input.NewVersion, input.Comments, keepTask);
    }

    /// <summary>
    /// Holds the request arguments; the [Required] properties are checked at the end of Load,
    /// whichever source they came from.
    /// </summary>
    private sealed class RepackageInput
    {
        private RepackageInput()
        {
        }

        [Required]
        [JsonProperty("feed", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public string? Feed { get; set; }

        [JsonProperty("group", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public string? Group { get; set; }

        [Required]
        [JsonProperty("name", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public string? Name { get; set; }

        [Required]
        [JsonProperty("version", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public string? Version { get; set; }

        [Required]
        [JsonProperty("newVersion", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public string? NewVersion { get; set; }

        [JsonProperty("comments", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public string? Comments { get; set; }

        [JsonProperty("toFeed", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public string? ToFeed { get; set; }

        /// <summary>
        /// Write-only aliases that fill the same fields as group, name and version; when both
        /// spellings are sent, whichever is set later wins.
        /// </summary>
        [JsonProperty("groupName", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public string? GroupName { set => this.Group = value; }
        
        [JsonProperty("packageName", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public string? PackageName { set => this.Name = value; }
        
        [JsonProperty("oldVersion", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public string? OldVersion { set => this.Version = value; }

        public static RepackageInput Load(AhHttpContext context)
        {
            RepackageInput input;

            if (context.Request.ContentType?.Contains("application/json", StringComparison.OrdinalIgnoreCase) == true)
            {
                try
                {
                    // The position is reset to zero before reading, so earlier reads of the body
                    // don't matter, and again afterwards so later readers see the whole body.
                    context.Request.InputStream.Position = 0;

                    using (var reader = new StreamReader(context.Request.InputStream, PrivobexLib.UTF8Encoding))
                    {
                        var json = reader.ReadToEnd();
                        input = JsonConvert.DeserializeObject<RepackageInput>(json);

                        if (input == null)
                            throw new HttpException(400, "Invalid JSON arguments in request body.");
                    }

                    context.Request.InputStream.Position = 0;
                }
                catch
                {
                    // Every failure in the try becomes this one 400, including the null-result
                    // exception thrown above.
                    throw new HttpException(400, "Invalid JSON arguments in request body.");
                }
            }
            else
            {
                input = new RepackageInput();
                // Each property is filled from the form field named by its JsonProperty attribute;
                // all the properties are strings, so SetValue takes the raw value.
                foreach (var property in input.GetType().GetProperties())
                {
                    // load from form input 
                    var value = context.Request.Form[property.GetCustomAttribute<JsonPropertyAttribute>()?.PropertyName];
                    if (!string.IsNullOrEmpty(value))
                        property.SetValue(input, value);
                }
            }

            // Empty strings count as missing here; the message uses PropertyInfo's text, such as
            // "System.String Feed is Required".
            foreach (var property in input.GetType().GetProperties().Where(p => p.GetCustomAttribute<RequiredAttribute>() is not null))
            {
                if (string.IsNullOrEmpty(property.GetValue(input)?.ToString()))
                    throw new HttpException($"{property} is Required");
            }

            return input;
        }
    }
}

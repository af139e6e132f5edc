/*
 * Serves the JSON API for listing, creating, rotating and deleting API keys, picking the operation
 * from the text captured after /api/api-keys/ in the URL. ProcessRequestAsync checks the caller's
 * rights and the HTTP method before dispatching to one handler per action. Creation reads an
 * ApiKeyConfig from the request body, turns its type-specific fields into options through the
 * Parse helpers, then stores the key as plaintext or as a hash depending on configuration. Callers
 * without key-management rights can still create a personal key for their own user by sending a
 * pseudo-key header.
 */
using System.Text.Json;
using Privobex.Diagnostics;
using static Privobex.PrivobexLib;
using Privobex.ProGet.ApiKeys;
using Privobex.ProGet.Data;
using Privobex.ProGet.Data.Tables;
using Privobex.ProGet.Licensing;
using Privobex.Serialization;
using Privobex.Web;
using Privobex.Web.Handlers.Api;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.SimpleHandlers.Api.ApiKeys;

[CanonicalRegexUrl(@"^/api/api-keys/(?<1>.*)$")]
internal sealed partial class ApiKeyApiHandler(System.Text.RegularExpressions.Match match) : ProGetApiKeySecuredHandler, IPageFreeRegexHandler
{
    protected override async Task ProcessRequestAsync(AhHttpContext context, Stream output, WebApplication.Security.WebApiContext apiContext)
    {
        // Group 1 is everything after /api/api-keys/, so "create", "list", "rotate" and "delete"
        // are the only values that reach an operation; anything else gets a 400.
        var action = match.Groups[1].Value;

        if (!apiContext.CanManageApiKeys())
        {
            // Fallback for callers without management rights: only "create" with an X-ApiKey
            // header is considered, and every other path ends in the 403 below.
            if (action == "create" && context.Request.NativeRequest.Headers.TryGetValue("X-ApiKey", out var encodedPseudoKey))
            {
                // The header must split on ':' into exactly two parts, name then value; "n:v"
                // matches, while "n:v:w" or a value with no colon fails the pattern and falls
                // through to the 403.
                var pseudoKeyParts = encodedPseudoKey.FirstOrDefault()?.Split(':');
                if (pseudoKeyParts is [var pseudoKeyName, var pseudoKeyValue])
                {
                    var pseudoApiContext = WebApplication.Security.WebApiContext.TryCreateForPseudoKey(context, pseudoKeyName, pseudoKeyValue, bypassDisabledPseudoKeys: true);
                    if (pseudoApiContext is not null)
                    {
                        // The method is checked only after the pseudo-key resolves, so a bad key
                        // gives 403 rather than a method error.
                        EnsureMethod(context, "POST");
                        // limitToPersonalKeys restricts this path to personal keys whose user
                        // matches the pseudo-key's impersonated user.
                        await CreateKeyAsync(context, output, pseudoApiContext, limitToPersonalKeys: true);
                        return;
                    }
                }
            }

            throw new HttpException(403, "Not authorized to manage api keys");
        }

        switch (action)
        {
            case "list":
                EnsureMethod(context, "GET", "HEAD");
                await ListKeysAsync(context, output);
                break;

            case "create":
                EnsureMethod(context, "POST");
                await CreateKeyAsync(context, output, apiContext);
                break;

            case "rotate":
                EnsureMethod(context, "POST");
                await RotateKeyAsync(context, output);
                break;

            case "delete":
                EnsureMethod(context, "POST", "DELETE");
                await DeleteKeyAsync(context, output);
                break;

            default:
                throw new HttpException(400, "Invalid request URL.");
        }
    }

    /// <summary>
    /// Streams every stored key as a JSON array, converting each record with
    /// ApiKeyConfig.FromProGetApiKey.
    /// </summary>
    private static async Task ListKeysAsync(AhHttpContext context, Stream output)
    {
        context.Response.ContentType = "application/json";
        await JsonSerializer.SerializeAsync(
            output,
            ProGetApiKey.GetAllApiKeys().Select(ApiKeyConfig.FromProGetApiKey),
            ApiKeyApiJsonContext.Default.IEnumerableApiKeyConfig,
            context.CancellationToken
        );
    }

    private static async Task CreateKeyAsync(AhHttpContext context, Stream output, WebApplication.Security.WebApiContext apiContext, bool limitToPersonalKeys = false)
    {
        ApiKeyConfig config;
        try
        {
            // A null result, as from a literal JSON null body, and malformed JSON both end in the
            // same 400.
            config = await JsonSerializer.DeserializeAsync(context.Request.InputStream, ApiKeyApiJsonContext.Default.ApiKeyConfig, context.CancellationToken) ?? throw new HttpException(400, "Expected JSON object.");
        }
        catch (JsonException)
        {
            throw new HttpException(400, "Expected JSON object.");
        }

        if (config.Type is null)
            throw new HttpException(400, "Required property missing: type");

        // autogenerate key, if necessary
        if (string.IsNullOrEmpty(config.Key))
        {
            // Produces 40 lowercase hex characters, which is 20 random bytes; the key is echoed
            // back in the 201 response body.
            config.Key = System.Security.Cryptography.RandomNumberGenerator.GetHexString(40, true);
        }
        else if (!ProGetConfig.Api.CustomKeys && LicensingInformation.IsEnterpriseEdition)
        {
            // A supplied key is refused only when custom keys are turned off and the edition is
            // Enterprise; other editions accept it as given.
            throw new HttpException(400, "When CustomKeys are disabled, a key may not be specified when creating a key.");
        }

        // This runs before ParsePersonalApiKeyOptions, so a pseudo-key caller must name the user
        // explicitly: with no user, Equals(null) is false and the request gets a 403 even though
        // the later default would have supplied the same user.
        if (limitToPersonalKeys && (config.Type != ApiKeyType.Personal || apiContext.KeyData.ImpersonateUser?.Equals(config.User, StringComparison.OrdinalIgnoreCase) != true))
            throw new HttpException(403, "Not authorized to manage system api keys");

        // Chooses the options record by type; a system key needs a non-empty apis array and a feed
        // key a non-empty packagePermissions array.
        ApiKeyTypeOptions typeOptions = config.Type.GetValueOrDefault() switch
        {
            ApiKeyType.System => config.SystemApis is { Length: > 0 }
                ? ParseSystemApiKeyOptions(config.SystemApis)
                : throw new HttpException(400, "Required property missing: apis"),
            ApiKeyType.Feed => config.PackagePermissions is { Length: > 0 }
                ? ParseFeedApiKeyOptions(config.Feed, config.FeedGroup, config.PackagePermissions)
                : throw new HttpException(400, "Required property missing: packagePermissions"),
            ApiKeyType.Personal => ParsePersonalApiKeyOptions(apiContext, config),
            _ => throw new HttpException(400, "Invalid value for type: must be system, feed, or personal.")
        };

        // With hashed storage only the hash is stored and the plaintext argument is null;
        // otherwise the reverse. A null id argument makes this a create, and the id that comes
        // back is written into the response.
        if (ProGetConfig.Api.UseHashedStorage)
        {
            var hashBytes = ApiKey.HashApiKey(config.Key);
            config.Id = ProGetApiKey.CreateOrUpdateApiKey(null, null, hashBytes, config.DisplayName, config.Description, config.Expiration, typeOptions, config.Disabled);
        }
        else
        {
            config.Id = ProGetApiKey.CreateOrUpdateApiKey(null, config.Key, null, config.DisplayName, config.Description, config.Expiration, typeOptions, config.Disabled);
        }

        context.Response.ContentType = "application/json";
        context.Response.StatusCode = 201;
        await JsonSerializer.SerializeAsync(output, config, ApiKeyApiJsonContext.Default.ApiKeyConfig, context.CancellationToken);
    }

    private static async Task RotateKeyAsync(AhHttpContext context, Stream output)
    {
        // Rotate and delete share this id handling: a missing or empty id gives 400, and a
        // non-integer such as "12a" gives a different 400.
        var idParam = context.Request.QueryString["id"];
        if (string.IsNullOrEmpty(idParam))
            throw new HttpException(400, "Required query argument missing: id");
        if (!int.TryParse(idParam, out var id))
            throw new HttpException(400, "Invalid argument: id");

        var existingRecord = await DB.ApiKeys_GetApiKeyAsync(id);
        if (existingRecord is null)
        {
            context.Response.StatusCode = 404;
            output.Write(PrivobexLib.UTF8Encoding.GetBytes($"API key (id={id}) not found."));
            return;
        }

        // The new key is written back as plain text with status 201. An empty or whitespace result
        // is reported as a 500, but the plain-text content type is set only on success.
        var key = ProGetApiKey.RotateApiKey(id);
        if (string.IsNullOrWhiteSpace(key))
        {
            context.Response.StatusCode = 500;
            output.Write(PrivobexLib.UTF8Encoding.GetBytes($"Cannot generate API key for (id={id})."));
            return;
        }
        else
        {
            context.Response.ContentType = "text/plain";
            context.Response.StatusCode = 201;
            output.Write(PrivobexLib.UTF8Encoding.GetBytes(key));
        }
    }

    private static async Task DeleteKeyAsync(AhHttpContext context, Stream output)
    {
        var idParam = context.Request.QueryString["id"];
        if (string.IsNullOrEmpty(idParam))
            throw new HttpException(400, "Required query argument missing: id");
        if (!int.TryParse(idParam, out var id))
            throw new HttpException(400, "Invalid argument: id");

        var existingRecord = await DB.ApiKeys_GetApiKeyAsync(id);
        if (existingRecord is null)
        {
            context.Response.StatusCode = 404;
            output.Write(PrivobexLib.UTF8Encoding.GetBytes($"API key (id={id}) not found."));
            return;
        }

        // On success nothing is written to the body.
        await DB.ApiKeys_DeleteApiKeyAsync(id);
    }

    private static SystemApiKeyOptions ParseSystemApiKeyOptions(string[] apis)
    {
        // Names are matched case-insensitively and duplicates collapse, so ["FEEDS","sca","sca"]
        // gives (false, true, true, false).
        var list = apis.ToHashSet(StringComparer.OrdinalIgnoreCase);
        if (list.Contains("full-control"))
        {
            // "full-control" turns on all four flags, whatever other names appear.
            return new SystemApiKeyOptions(true, true, true, true);
        }
        else
        {
            return new SystemApiKeyOptions(false, list.Contains("feeds"), list.Contains("sca"), list.Contains("sbom-upload"));
        }
    }

    private static FeedApiKeyOptions ParseFeedApiKeyOptions(string? feeds, string? feedGroups, string[] packagePermissions)
    {
        // Setting both feed and feedGroup is rejected, but having neither is allowed and leaves
        // both id arrays null.
        if (feeds is not null && feedGroups is not null)
            throw new HttpException(400, "Invalid properties: only feed or feedGroup may be set (not both)");

        // Entries are comma-separated, trimmed and blank entries dropped, so "a, ,b" looks up "a"
        // and "b". Select is lazy, so an unknown name only throws its 400 when ToArray runs below.
        var feedIds = feeds?.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(f => (FeedCache.GetFeed(f) ?? throw new HttpException(400, "Feed not found: " + f)).Feed_Id);

        // Each group name reloads the group list and matches names case-insensitively.
        var feedGroupIds = feedGroups?.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(g => (DB.FeedGroups_GetGroups().FirstOrDefault(fg => fg.FeedGroup_Name.Equals(g, StringComparison.OrdinalIgnoreCase)) ?? throw new HttpException(400, "Feed group not found: " + g)).FeedGroup_Id);

        // Only "view", "add", "promote" and "delete" set flags, in any letter case; other names
        // are ignored.
        var list = packagePermissions.ToHashSet(StringComparer.OrdinalIgnoreCase);
        return new FeedApiKeyOptions(
            FeedIds: feedIds?.ToArray(),
            FeedGroupIds: feedGroupIds?.ToArray(),
            DownloadAndView: list.Contains("view"),
            Add: list.Contains("add"),
            Promote: list.Contains("promote"),
            OverwriteAndDelete: list.Contains("delete")
        );
    }

    private static PersonalApiKeyOptions ParsePersonalApiKeyOptions(WebApplication.Security.WebApiContext apiContext, ApiKeyConfig config)
    {
        // Personal keys are refused when the license is the free edition or is not valid.
        if (LicensingInformation.IsFreeEditionOrInvalid)
            throw new HttpException(400, "ProGet Free Edition does not support personal license keys");

        if (string.IsNullOrEmpty(config.User))
        {
            // With no user given, the key defaults to the caller's impersonated user; an anonymous
            // caller or one without that user gets a 400.
            if (apiContext.IsAnonymous || string.IsNullOrEmpty(apiContext.KeyData.ImpersonateUser))
                throw new HttpException(400, "Required property missing: user");

            config.User = apiContext.KeyData.ImpersonateUser;
        }

        return new PersonalApiKeyOptions(config.User);
    }

    /// <summary>
    /// Builds a handler for each matched request and passes in the URL match that supplies the
    /// action.
    /// </summary>
    static IHttpAsyncHandler IPageFreeRegexHandler.Create(System.Text.RegularExpressions.Match match) => new ApiKeyApiHandler(match);
}

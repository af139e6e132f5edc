/*
 * Serves the API-key management endpoints under /api/api-keys/, dispatching on the path segment
 * after that prefix to list, create or delete keys. Before dispatching, it checks that the
 * caller's API context may manage keys. Without that right, the only way in is create, and then
 * only with an X-ApiKey header of two colon-separated parts that validate as a pseudo key; that
 * route allows only personal keys for the same user. Creation reads a JSON ApiKeyConfig, builds
 * type-specific options and stores the key or its hash, then returns the config with its new id.
 * The nested JSON context serializes both single configs and lists.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Privobex.ProGet.ApiKeys;
using Privobex.Web;
using Privobex.Web.Handlers;
using Privobex.Web.Handlers.Api;
using Privobex.Web.PageFree;
using Microsoft.AspNetCore.Http;

#nullable enable

namespace Privobex.ProGet.WebApplication.SimpleHandlers.Api.ApiKeys;

/// <summary>
/// API which allows programmatic management of API keys.
/// </summary>
/// <remarks>
/// <para>
/// ### List API keys
/// - URL: <c>/api/api-keys/list</c>
/// - Methods: GET, HEAD
/// - Authentication: API key that is allowed to manage API keys
///
/// This endpoint lists all API keys.
/// </para>
/// <para>
/// ### Create API key
/// - URL: <c>/api/api-keys/create</c>
/// - Methods: POST
/// - Authentication: One of the following conditions is met:
///   - API key that is allowed to manage API keys
///   - an existing key passed in the header X-ApiKey as <c>user:password</c>; such callers may only create
///     personal keys for that same user
///
/// <para>
/// This endpoint creates a new API key. The key may be optionally customized with a display name, description,
/// expiration, and body logging option.
/// </para>
///
/// <para>
/// On Enterprise Edition, when <c>Api.CustomKeys</c> is disabled, a key value may not be specified; a random key is
/// generated instead.
/// </para>
/// </para>
/// <para>
/// ### Delete API key
/// - URL: <c>/api/api-keys/delete?id=</c>
/// - Methods: POST, DELETE
/// - Authentication: API key that is allowed to manage API keys
/// </para>
/// </remarks>
[CanonicalRegexUrl("^/api/api-keys/(?<1>.*)$")]
internal sealed partial class ApiKeyApiHandler(System.Text.RegularExpressions.Match match)
    : ProGetApiKeySecuredHandler, IPageFreeRegexHandler
{
    /// <summary>
    /// Regex match for the request path; group 1 holds everything after /api/api-keys/.
    /// </summary>
    private readonly System.Text.RegularExpressions.Match m = match;

    /// <summary>
    /// Factory used through IPageFreeRegexHandler to build one handler per matched request.
    /// </summary>
    static IHttpAsyncHandler IPageFreeRegexHandler.Create(System.Text.RegularExpressions.Match match) => new ApiKeyApiHandler(match);

    protected override async Task ProcessRequestAsync(AhHttpContext context, LoggedResponseStream output, Security.WebApiContext apiContext)
    {
        // For /api/api-keys/create this gives "create"; because the pattern is .*, a path such as
        // "create/x" falls to the default case and gets a 400.
        var endpointAction = m.Groups[1].Value;

        // Authorization is checked before the method check, so an unauthorized caller gets 403
        // even with a wrong HTTP method, except on the pseudo-key create path.
        if (!apiContext.CanManageApiKeys())
        {
            // special case: allow a key supplied in the X-ApiKey header to create a key
            if (endpointAction == "create" && context.Request.NativeRequest.Headers.TryGetValue("X-ApiKey", out var authKey))
            {
                // Only the first header value is used. "alice:secret" splits into two parts, while
                // a value with an extra colon gives three parts, fails the length check and ends
                // in 403.
                var authKeyParts = authKey.FirstOrDefault()?.Split(':');

                if (authKeyParts?.Length == 2)
                {
                    // A null result means the user and password pair did not validate, which leads
                    // to the 403 below.
                    var authApiContext = Security.WebApiContext.TryCreateForPseudoKey(context, authKeyParts[0], authKeyParts[1], true);
                    if (authApiContext != null)
                    {
                        // we have a valid limited key (password matched);
                        // allow them to create another key; however, it must be a personal key
                        // for the same user
                        StandardApiHandler.EnsureMethod(context, "POST");

                        // The pseudo-key context is passed with limitToPersonalKeys set, so
                        // CreateKeyAsync refuses anything but a personal key for that key's
                        // impersonated user.
                        await CreateKeyAsync(context, output, authApiContext, true);
                        return;
                    }
                }
            }

            // Reached when the action is not create, or when the header is missing, malformed or
            // does not validate.
            throw new HttpException(403, "Not authorized to manage api keys");
        }

        // The action match is an exact, case-sensitive string comparison.
        switch (endpointAction)
        {
            case "list":
                StandardApiHandler.EnsureMethod(context, "GET", "HEAD");
                await ListKeysAsync(context, output);
                break;

            case "create":
                StandardApiHandler.EnsureMethod(context, "POST");
                await CreateKeyAsync(context, output, apiContext);
                break;

            case "delete":
                StandardApiHandler.EnsureMethod(context, "POST", "DELETE");
                await DeleteKeyAsync(context, output);
                break;

            default:
                throw new HttpException(400, "Invalid request URL.");
        }
    }

    /// <summary>
    /// Projects every stored key to ApiKeyConfig and streams the sequence as a JSON array; the
    /// content type is set before any bytes are written.
    /// </summary>
    private static async Task ListKeysAsync(AhHttpContext context, LoggedResponseStream output)
    {
        context.Response.ContentType = "application/json";

        await JsonSerializer.SerializeAsync(
            output,
            ProGetApiKey.GetAllApiKeys().Select(ApiKeyConfig.FromProGetApiKey),
            ApiKeyApiJsonContext.Default.IEnumerableApiKeyConfig,
            context.CancellationToken
        );
    }

    /// <summary>
    /// Source-generated regex with the same pattern as the CanonicalRegexUrl attribute on the
    /// class.
    /// </summary>
    [System.Text.RegularExpressions.GeneratedRegex("^/api/api-keys/(?<1>.*)$")]
    public static partial System.Text.RegularExpressions.Regex UrlRegex();

    /// <summary>
    /// Steps run in order: parse the body, check the type, settle the key value, apply the
    /// personal-only limit, build the options, persist, then echo the config. Any failure throws an
    /// HttpException before anything is stored.
    /// </summary>
    private static async Task CreateKeyAsync(AhHttpContext context, LoggedResponseStream output, Security.WebApiContext apiContext, bool limitToPersonalKeys = false)
    {
        ApiKeyConfig data;
        try
        {
            // A JSON null literal is rejected here, and malformed JSON is rejected through the
            // catch below; both give the same 400.
            data = await JsonSerializer.DeserializeAsync(context.Request.InputStream, ApiKeyApiJsonContext.Default.ApiKeyConfig, context.CancellationToken)
                ?? throw new HttpException(400, "Expected JSON object.");
        }
        catch (JsonException)
        {
            throw new HttpException(400, "Expected JSON object.");
        }

        if (data.Type == null)
            throw new HttpException(400, "Required property missing: type");

        if (string.IsNullOrEmpty(data.Key))
        {
            // No key supplied, so 40 random lowercase hex characters are generated. The value goes
            // back to the caller in the response body.
            data.Key = System.Security.Cryptography.RandomNumberGenerator.GetHexString(40, true);
        }
        else if (!ProGetConfig.Api.CustomKeys && Licensing.LicensingInformation.IsEnterpriseEdition)
        {
            // An explicit key is refused only when custom keys are disabled and the edition is
            // Enterprise; other editions accept it.
            throw new HttpException(400, "When CustomKeys are disabled, a key may not be specified when creating a key.");
        }

        if (limitToPersonalKeys)
        {
            // If the body omits user, Equals(null) returns false and the request is refused. The
            // pseudo-key caller must therefore name the user explicitly, because the personal-case
            // default below runs too late to help.
            if (data.Type != ApiKeyType.Personal || apiContext.KeyData.ImpersonateUser?.Equals(data.User, StringComparison.OrdinalIgnoreCase) != true)
            {
                throw new HttpException(403, "Not authorized to manage system api keys");
            }
        }

        ApiKeyTypeOptions options;
        switch (data.Type)
        {
            case ApiKeyType.System:
                // An empty apis array counts as missing, just like an absent one.
                if (data.SystemApis == null || data.SystemApis.Length == 0)
                    throw new HttpException(400, "Required property missing: apis");

                // Matching is case-insensitive and unknown names are ignored. For example,
                // ["Feeds","sbom-upload"] gives options (false, true, false, true).
                var scopes = data.SystemApis.ToHashSet(StringComparer.OrdinalIgnoreCase);

                if (scopes.Contains("full-control"))
                {
                    // full-control turns on every flag, whatever other entries are present.
                    options = new SystemApiKeyOptions(true, true, true, true);
                }
                else
                {
                    options = new SystemApiKeyOptions(
                        false,
                        scopes.Contains("feeds"),
                        scopes.Contains("sca"),
                        scopes.Contains("sbom-upload")
                    );
                }
                break;

            case ApiKeyType.Feed:
                if (data.PackagePermissions == null || data.PackagePermissions.Length == 0)
                    throw new HttpException(400, "Required property missing: packagePermissions");

                int? feedId;
                int? feedGroupId;
                // Exactly one of feed or feedGroup must be set; both set and neither set are each
                // rejected.
                if (data.Feed != null && data.FeedGroup != null)
                {
                    throw new HttpException(400, "Invalid properties: only feed or feedGroup may be set (not both)");
                }
                else if (data.Feed != null)
                {
                    // The feed name is resolved through the cache to its id, and an unknown name
                    // gives a 400.
                    feedId = (FeedCache.GetFeed(data.Feed) ?? throw new HttpException(400, $"Feed not found: {data.Feed}")).Feed_Id;
                    feedGroupId = null;
                }
                else if (data.FeedGroup != null)
                {
                    feedId = null;
                    // Scans all feed groups and takes the first whose name matches
                    // case-insensitively.
                    feedGroupId = (Data.DB.FeedGroups_GetGroups().FirstOrDefault(fg => fg.FeedGroup_Name.Equals(data.FeedGroup, StringComparison.OrdinalIgnoreCase)) ?? throw new HttpException(400, $"Feed group not found: {data.FeedGroup}")).FeedGroup_Id;
                }
                else
                {
                    throw new HttpException(400, "Required property missing: feed or feedGroup");
                }

                // For example, ["view","Add"] grants view and add but not promote or delete;
                // unknown entries are ignored.
                var packagePerms = data.PackagePermissions.ToHashSet(StringComparer.OrdinalIgnoreCase);
                options = new FeedApiKeyOptions(
                    feedId,
                    feedGroupId,
                    packagePerms.Contains("view"),
                    packagePerms.Contains("add"),
                    packagePerms.Contains("promote"),
                    packagePerms.Contains("delete")
                );
                break;

            case ApiKeyType.Personal:
                if (Licensing.LicensingInformation.IsFreeEditionOrInvalid)
                    throw new HttpException(400, "ProGet Free Edition does not support personal license keys");

                if (string.IsNullOrEmpty(data.User))
                {
                    // When user is omitted, it defaults to the user impersonated by the caller's
                    // key; an anonymous caller, or a key without one, gets a 400.
                    if (apiContext.IsAnonymous || string.IsNullOrEmpty(apiContext.KeyData.ImpersonateUser))
                        throw new HttpException(400, "Required property missing: user");

                    data.User = apiContext.KeyData.ImpersonateUser;
                }

                options = new PersonalApiKeyOptions(data.User);
                break;

            default:
                throw new HttpException(400, "Invalid value for type: must be system, feed, or personal.");
        }

        // With hashed storage only the hash is persisted, but data.Key still holds the plain
        // value, so the response below includes it.
        if (ProGetConfig.Api.UseHashedStorage)
        {
            var hash = ApiKey.HashApiKey(data.Key);
            // The returned id is written into data so the echoed config carries it; an absent
            // logging value falls back to the enum default.
            data.Id = ProGetApiKey.CreateOrUpdateApiKey(null, hash, data.DisplayName, data.Description, data.Expiration, data.Logging ?? default, options);
        }
        else
        {
            data.Id = ProGetApiKey.CreateOrUpdateApiKey(null, data.Key, data.DisplayName, data.Description, data.Expiration, data.Logging ?? default, options);
        }

        context.Response.ContentType = "application/json";
        // 201 marks the creation, and the body is the submitted config with the key and id filled
        // in.
        context.Response.StatusCode = StatusCodes.Status201Created;
        await JsonSerializer.SerializeAsync(output, data, ApiKeyApiJsonContext.Default.ApiKeyConfig, context.CancellationToken);
    }

    /// <summary>
    /// Deletes the key named by the id query argument; a missing or non-integer id gives a 400.
    /// </summary>
    private static async Task DeleteKeyAsync(AhHttpContext context, LoggedResponseStream output)
    {
        var id = context.Request.QueryString["id"];
        if (string.IsNullOrEmpty(id))
            throw new HttpException(400, "Required query argument missing: id");

        if (!int.TryParse(id, out var keyId))
            throw new HttpException(400, "Invalid argument: id");

        // The key is looked up first so a missing id gives 404 with a plain-text message;
        // otherwise the delete runs and the response keeps its default status with an empty body.
        if (await Data.DB.ApiKeys_GetApiKeyAsync(keyId) is not { } key)
        {
            context.Response.StatusCode = StatusCodes.Status404NotFound;
            output.Write(PrivobexLib.UTF8Encoding.GetBytes($"API key (id={keyId}) not found."));
        }
        else
        {
            await Data.DB.ApiKeys_DeleteApiKeyAsync(keyId);
        }
    }

    [JsonSerializable(typeof(ApiKeyConfig))]
    [JsonSerializable(typeof(IEnumerable<ApiKeyConfig>))]
    private sealed partial class ApiKeyApiJsonContext : JsonSerializerContext;
}

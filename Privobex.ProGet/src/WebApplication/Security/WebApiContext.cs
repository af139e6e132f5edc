using System.Diagnostics.CodeAnalysis;
using Privobex.Diagnostics;
using Privobex.Extensibility.UserDirectories;
using Privobex.ProGet.ApiKeys;
using Privobex.ProGet.Data;
using Privobex.ProGet.Data.Tables;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Licensing;
using Privobex.ProGet.WebApplication.SimpleHandlers;
using Privobex.ProGet.Web.Security;
using Privobex.Security;
using Privobex.Web;
using Tables = Privobex.ProGet.Data.Tables;

namespace Privobex.ProGet.WebApplication.Security;

/// <summary>
/// Manages the shared permission-checking for both web URL requests and Web API URL requests.
/// </summary>
public sealed class WebApiContext : IPackageDownloadContext
{
    /// <summary>
    /// Only filled by the key constructor; for browser and anonymous contexts it stays null, which
    /// is fine because key tasks are only read when KeyData is set.
    /// </summary>
    private readonly IReadOnlyList<ApiKeyTasks> keyTasks;
    private readonly IUserDirectoryUser? keyUser;
    private readonly string? keyName;

    private readonly ApiKey? keyData;
    private readonly AhHttpContext httpContext;

    /// <summary>
    /// Returns an instance without an API key (authenticated via browser or anonymous).
    /// </summary>
    private WebApiContext(AhHttpContext httpContext)
    {
        this.httpContext = httpContext;
    }

    /// <summary>
    /// Used for API Key and UniFeed contexts.
    /// </summary>
    private WebApiContext(AhHttpContext httpContext, ApiKey keyData, string keyDisplayName, IUserDirectoryUser? keyImpersonatedUser, IEnumerable<ApiKeyTasks> keyTasks, int? apiKeyId)
    {
        this.httpContext = httpContext;
        this.keyData = keyData;
        this.keyName = keyDisplayName;
        this.keyUser = keyImpersonatedUser;
        this.keyTasks = keyTasks.ToList();
        this.ApiKeyId = apiKeyId;

        // Downloads and other records made during this request are attributed to the key or its
        // impersonated user rather than the signed-in browser user.
        if(this.httpContext != null)
            this.httpContext.Items["dbctx-override"] = this.UsernameForDownloadRecords;
    }

    public ApiKey? KeyData => this.keyData;
    public int? ApiKeyId { get; }

    public string UsernameForDownloadRecords
    {
        get
        {
            // Without a key, the browser identity is used, falling back to the anonymous user's
            // name.
            if (this.keyData == null)
                return this.httpContext.User?.Identity?.Name ?? Privobex.Extensibility.UserDirectories.UserDirectory.AnonymousUser.Name;
            
            if(this.keyUser != null)
                return this.keyUser.Name + " (API)"; // We should always have a user name for keyUser; but this is here just in case
            else
                return this.keyName;
        }
    }
    /// <summary>
    /// Whether the security context has full control over all features.
    /// </summary>
    private bool FullControl => this.KeyData?.AllowNativeApi == true || this.IsAuthorizedForTaskInternal(ProGetSecuredTask.FeedsConfigure);

    /// <summary>
    /// Returns whether the current API Key can manage API Keys.
    /// </summary>
    public bool CanManageApiKeys() => this.FullControl;
    /// <summary>
    /// Returns whether the current API Key has been permitted to administer ProGet settings.
    /// </summary>
    public bool CanManageSettings() => this.FullControl;
    /// <summary>
    /// Returns whether the current API key has been permitted to configure feeds and connectors.
    /// </summary>
    public bool CanManageFeedConfiguration(int? feedId = null) => this.FullControl || this.KeyData?.AllowFeedsApi == true || this.KeyData?.AllowFeedManagementApi == true || this.IsAuthorizedForTaskInternal(ProGetSecuredTask.FeedsManage, feedId);
    /// <summary>
    /// Returns whether the current API key has been permitted to view feeds.
    /// </summary>
    public bool CanViewFeed(int? feedId = null) => this.FullControl || this.KeyData?.AllowFeedsApi == true || this.IsAuthorizedForTaskInternal(ProGetSecuredTask.FeedsView, feedId);
    /// <summary>
    /// Returns whether the current API key has been permitted to upload packages.
    /// </summary>
    public bool CanAddPackage(int? feedId = null) => this.FullControl || this.KeyData?.AllowFeedsApi == true || this.IsAuthorizedForTaskInternal(ProGetSecuredTask.FeedsAdd, feedId);
    /// <summary>
    /// Returns whether the current API key has been permitted to overwrite existing packages.
    /// </summary>
    public bool CanOverwritePackage(int? feedId = null) => this.FullControl || this.KeyData?.AllowFeedsApi == true || this.IsAuthorizedForTaskInternal(ProGetSecuredTask.FeedsOverwrite, feedId);
    /// <summary>
    /// Returns whether the current API key has been permitted to download packages.
    /// </summary>
    public bool CanDownloadPackage(int? feedId = null) => this.FullControl || this.KeyData?.AllowFeedsApi == true || this.IsAuthorizedForTaskInternal(ProGetSecuredTask.FeedsDownload, feedId);
    /// <summary>
    /// Returns whether the current API key has been permitted to delete packages.
    /// </summary>
    public bool CanDeletePackage(int? feedId = null) => this.FullControl || this.KeyData?.AllowFeedsApi == true || this.IsAuthorizedForTaskInternal(ProGetSecuredTask.FeedsDelete, feedId);
    /// <summary>
    /// Returns whether the current API key has been permitted to unlist packages.
    /// </summary>
    public bool CanUnlistPackage(int? feedId = null) => this.FullControl || this.KeyData?.AllowFeedsApi == true || this.IsAuthorizedForTaskInternal(ProGetSecuredTask.FeedsSavePackage, feedId);
    /// <summary>
    /// Returns whether the current API key has been permitted to repackage packages.
    /// </summary>
    public bool CanRepackagePackage(int? feedId = null) => this.FullControl || this.KeyData?.AllowFeedsApi == true || this.KeyData?.AllowRepackagingApi == true || this.IsAuthorizedForTaskInternal(ProGetSecuredTask.FeedsAdd, feedId);
    /// <summary>
    /// Returns whether the current user/API key has permission to promote a package to any feed or repository.
    /// </summary>
    public bool CanPromoteTo(int? feedId = null) => this.FullControl || this.KeyData?.AllowFeedsApi == true || this.KeyData?.AllowPackagePromotionApi == true || this.IsAuthorizedForTaskInternal(ProGetSecuredTask.PackagePromoteTo, feedId);
    /// <summary>
    /// Returns whether the current user/API key has permission to promotions (experimental feed, release, etc)
    /// of any feed or repository.
    /// </summary>
    public bool CanViewPromotions(int? feedId = null) => this.FullControl || this.KeyData?.AllowFeedsApi == true || this.KeyData?.AllowPackagePromotionApi == true || this.IsAuthorizedForTaskInternal(ProGetSecuredTask.FeedsView, feedId);
    /// <summary>
    /// Returns whether the current user/API key has permission to view a project in any feed group.
    /// </summary>
    public bool CanViewProjects(int? feedGroupId = null) => this.CanManageSbom(feedGroupId) || this.IsAuthorizedForTaskInternal(ProGetSecuredTask.SbomView, null, feedGroupId);
    /// <summary>
    /// Returns whether the current user/API key has permission to resolve an issue in any feed group.
    /// </summary>
    public bool CanResolveIssue(int? feedGroupId = null) => this.CanManageSbom(feedGroupId) || this.IsAuthorizedForTaskInternal(ProGetSecuredTask.SbomResolveIssues, null, feedGroupId);
    /// <summary>
    /// Returns whether the current user/API key has permission to upload a SBOM to any feed group.
    /// </summary>
    public bool CanUploadSbom(int? feedGroupId = null) => this.CanManageSbom(feedGroupId) || this.KeyData?.AllowSbomUpload == true || this.IsAuthorizedForTaskInternal(ProGetSecuredTask.SbomUpload, null, feedGroupId);
    /// <summary>
    /// Returns whether the current user/API key has permission to manage SBOMs.
    /// </summary>
    public bool CanManageSbom(int? feedGroupId = null) => this.FullControl || this.KeyData?.AllowSbomApi == true || this.IsAuthorizedForTaskInternal(ProGetSecuredTask.SbomManagement, null, feedGroupId);

    /// <summary>
    /// Returns whether the current user/API key has permission to manage Licences.
    /// </summary>
    public bool CanManageLicenses() => this.FullControl || this.IsAuthorizedForTaskInternal(ProGetSecuredTask.LicensesManage);
    /// <summary>
    /// Returns whether the current user/API key has permission to assess or reassess vulnerabilities.
    /// </summary>
    public bool CanAssessVulnerabilities() => this.FullControl || this.IsAuthorizedForTaskInternal(ProGetSecuredTask.VulnerabilityAssess);

    /// <summary>
    /// A key-based context is never anonymous, even when the browser session behind it is.
    /// </summary>
    public bool IsAnonymous => this.KeyData == null && WebUserContext.IsAnonymous;
    /// <summary>
    /// Validates whether the call has the specified privilege (and the private key specified can access the feed, if applicable), or throws a SecuredTaskDeniedException if it doesn't.
    /// </summary>
    public void ValidatePrivileges(ProGetSecuredTask task, int? feedId = null)
    {
        if (task == ProGetSecuredTask.FeedsView && this.CanViewFeed(feedId))
            return;
        if (task == ProGetSecuredTask.FeedsManage && this.CanManageFeedConfiguration(feedId))
            return;
        if (task == ProGetSecuredTask.FeedsAdd && this.CanAddPackage(feedId))
            return;
        if (task == ProGetSecuredTask.FeedsDownload && this.CanDownloadPackage(feedId))
            return;
        if (task == ProGetSecuredTask.FeedsDelete && this.CanDeletePackage(feedId))
            return;
        if (task == ProGetSecuredTask.FeedsOverwrite && this.CanOverwritePackage(feedId))
            return;
        if (task == ProGetSecuredTask.PackagePromoteTo && this.CanPromoteTo(feedId))
            return;
        // Any other task (the registry's Feeds_Pull and Feeds_Admin) is checked as the privilege it names.
        if (this.IsAuthorizedForTaskInternal(task, feedId))
            return;
        // The denial names "Anonymous" rather than the anonymous user's own name.
        throw new SecuredTaskDeniedException(task, this.IsAnonymous ? "Anonymous" : this.UsernameForDownloadRecords);
    }
    public bool IsAuthorizedForTask(ProGetSecuredTask task, int? feedId = null)
    {
        if (task == ProGetSecuredTask.FeedsView && this.CanViewFeed(feedId))
            return true;
        if (task == ProGetSecuredTask.FeedsManage && this.CanManageFeedConfiguration(feedId))
            return true;
        if (task == ProGetSecuredTask.FeedsAdd && this.CanAddPackage(feedId))
            return true;
        if (task == ProGetSecuredTask.FeedsDownload && this.CanDownloadPackage(feedId))
            return true;
        if (task == ProGetSecuredTask.FeedsDelete && this.CanDeletePackage(feedId))
            return true;
        if (task == ProGetSecuredTask.FeedsOverwrite && this.CanOverwritePackage(feedId))
            return true;
        if (task == ProGetSecuredTask.PackagePromoteTo && this.CanPromoteTo(feedId))
            return true;
        return this.IsAuthorizedForTaskInternal(task, feedId);
    }

    /// <summary>
    /// Creates a context from an unauthenticated request for user information.
    /// </summary>
    public static WebApiContext CreateWithoutKey(AhHttpContext httpContext)
    {
        return new WebApiContext(httpContext);
    }
    /// <summary>
    /// Without a password, userName must already be authenticated by the caller and is only looked
    /// up; with one, credentials are verified first.
    /// </summary>
    public static WebApiContext? TryCreateForPseudoKey(AhHttpContext httpContext, string userName, string? password = null, bool bypassDisabledPseudoKeys = false)
    {
        if(password != null)
        {
            // these checks occur here and not in WebSecurity.GetUser to normalize behavior with API Keys; this is where pseudokey processing is handled
            if (!bypassDisabledPseudoKeys && !LicensingInformation.IsFreeEditionEdgeNodeOrInvalid && !ProGetConfig.Web.UsernamePasswordAuthenticationEnabled)
                return null;

            userName = WebSecurity.GetUser(userName, password)?.Name;
            if (string.IsNullOrEmpty(userName))
                return null;
        }

        var user = WebSecurity.LoadCachedUser(httpContext.Cache, userName);
        if (user == null)
            return null;

        // The pseudo key has no tasks and only impersonates the user, so every check resolves
        // through that user's own privileges.
        return new WebApiContext(
            httpContext,
            keyData: new ApiKey() { ImpersonateUser = user.Name },
            keyDisplayName: userName,
            keyImpersonatedUser: user,
            keyTasks: Array.Empty<ApiKeyTasks>(),
            apiKeyId: null
        );
    }
    /// <summary>
    /// Creates a context from an HTTP request driven by Basic Authentication.
    /// </summary>
    public static WebApiContext CreateFromBasicAuth(AhHttpContext context)
    {
        var authorization = context.Request.Headers["Authorization"] ?? string.Empty;
        // Basic credentials are only read for anonymous requests; a signed-in browser session
        // takes precedence and the header is ignored.
        if (WebUserContext.IsAnonymous && authorization.StartsWith("Basic ", StringComparison.OrdinalIgnoreCase))
        {
            string authHeader;
            try
            {
                // The decoded bytes are read with the request's content encoding, so non-ASCII
                // user names depend on that encoding.
                authHeader = context.Request.ContentEncoding.GetString(Convert.FromBase64String(authorization["Basic ".Length..]));
            }
            catch (FormatException)
            {
                throw new HttpException(400, "Invalid Basic credential (expected base64 of username:password)");
            }

            // Splitting into at most two parts keeps any further colons as part of the password.
            var parts = authHeader.Split([':'], 2);
            if (parts.Length != 2)
                throw new HttpException(400, "Invalid Basic credential (expected username:password).");

            // The user name "api", in any letter case, marks the password as an API key; pseudo
            // keys are not resolved in that path.
            if (string.Equals(parts[0], "api", StringComparison.OrdinalIgnoreCase))
            {
                return WebApiContext.CreateFromKey(context, parts[1], false);
            }
            else
            {
                var context2 = WebApiContext.TryCreateForPseudoKey(context, parts[0], parts[1]);
                if (context2 == null)
                    throw new HttpException(401, "Invalid username/password.");

                return context2;
            }
        }
        else
        {
            return WebApiContext.CreateWithoutKey(context);
        }
    }
    /// <summary>
    /// Creates a context from an API key.
    /// </summary>
    public static WebApiContext CreateFromKey(AhHttpContext context, ProGetApiKey key)
    {
        // Expiration is only enforced on Enterprise edition; a key expiring exactly now counts as
        // expired.
        if(LicensingInformation.IsEnterpriseEdition && key.KeyInfo.Expiration_Date.HasValue && key.KeyInfo.Expiration_Date.Value <= DateTime.UtcNow)
            throw new HttpException(403, "The API key has expired.");

        if (!key.KeyInfo.ApiKey_Configuration.IsValid)
            throw new HttpException(500, "The API key cannot be loaded: " + key.KeyInfo.ApiKey_Configuration.ErrorMessage);


        IUserDirectoryUser? user = null;
        // The impersonated user must still exist; a deleted user makes the key unusable rather
        // than letting it fall back to key tasks.
        if (!string.IsNullOrEmpty(key.Key.ImpersonateUser))
        {
            user = WebSecurity.LoadCachedUser(context.Cache, key.Key.ImpersonateUser);
            if (user == null)
                throw new HttpException(403, $"The API Key's User \"{key.Key.ImpersonateUser}\" was not found.");
        }

        return new WebApiContext(context, key.Key, key.KeyInfo.ApiKey_Name ?? $"(ID={key.KeyInfo.ApiKey_Id})", user, key.Tasks, key.KeyInfo.ApiKey_Id);
    }

    public static bool TryCreateFromKey(AhHttpContext context, string keyText, bool resolvePseudoKeys, [MaybeNullWhen(false)] out WebApiContext apiContext)
    {
        // Both the raw text and its hash are passed so the lookup can match keys stored either
        // way.
        var keyBytes = ProGetApiKey.HashApiKey(keyText);
        var key = DB.ApiKeys_GetApiKeyByKey(keyText, keyBytes);
        var keyTasks = key == null ? new List<ApiKeyTasks>() : DB.ApiKeys_GetApiKeyTasks(key.ApiKey_Id);

        // Pseudo keys are only tried after the stored-key lookup fails, so a real key whose text
        // contains a colon still wins.
        if(key == null && !string.IsNullOrEmpty(keyText) && resolvePseudoKeys)
        {
            // Pseudo keys are always allowed outside Enterprise edition; on Enterprise they need
            // the PseudoKeysEnabled setting.
            if (ProGetConfig.Api.PseudoKeysEnabled || !LicensingInformation.IsEnterpriseEdition)
            {
                // Unlike Basic auth, a password containing a colon gives more than two parts and
                // is not treated as a pseudo key.
                var parts = keyText.Split(':');
                if (parts.Length == 2)
                {
                    var _apiContext = TryCreateForPseudoKey(context, userName: parts[0], password: parts[1]);
                    if (_apiContext != null)
                    {
                        apiContext = _apiContext;
                        return true;
                    }
                }
            }
        }

        if (key == null)
        {
            apiContext = null;
            return false;
        }

        apiContext = CreateFromKey(context, new ProGetApiKey(key, keyTasks));
        return true;
    }
    /// <summary>
    /// Creates a context from an API keyText string.
    /// </summary>
    public static WebApiContext CreateFromKey(AhHttpContext context, string keyText, bool resolvePseudoKeys = true)
    {
        if (WebApiContext.TryCreateFromKey(context, keyText, resolvePseudoKeys, out var apiContext))
            return apiContext;

        throw new HttpException(403, "The API key was not found.");
    }
    /// <summary>
    /// Returns whether the specified permission is granted.
    /// </summary>
    private bool IsAuthorizedForTaskInternal(ProGetSecuredTask task, int? feedId = null, int? feedGroupId = null)
    {
        IUserDirectoryUser? user;
        // Without a key the browser user, or the anonymous user, is checked; an impersonating key
        // checks its user; only a key without a user uses its task list.
        if (this.KeyData == null)
            user = WebSecurity.UserInfo ?? Privobex.Extensibility.UserDirectories.UserDirectory.AnonymousUser;
        else if (this.keyUser != null)
            user = this.keyUser;
        else
            user = null;

        if (user is not null)
        {
            var scopedTask = new ScopedTask(task, feedId, feedGroupId);
            // Any privilege level above zero counts as granted.
            return UserContext.CurrentTaskChecker.FindPrivilege(user, ref scopedTask) > 0;
        }

        // KeyData is non-null here because a null KeyData always yields a user above. A key with
        // no user and UseApiKeyTasks off grants nothing through this path.
        if (this.KeyData!.UseApiKeyTasks)
        {
            foreach(var keyTask in this.keyTasks)
            {
                // A task bound to this feed, or a task bound to neither feed nor group (global),
                // grants the task.
                if ((feedId != null && keyTask.Feed_Id == feedId)
                    || (keyTask.Feed_Id == null && keyTask.FeedGroup_Id == null)
                    )
                {
                    if (keyTask.Task_Id == (int)task)
                        return true;
                }
            }

            if (feedId != null)
            {
                Tables.Feeds? feed = null;
                foreach (var keyTask in this.keyTasks)
                {
                    if (keyTask.FeedGroup_Id != null)
                    {
                        // The feed is loaded at most once, and only when a group-scoped task
                        // exists; a feed missing from the cache matches no group.
                        feed ??= FeedCache.GetFeed(feedId.Value);
                        if (feed?.FeedGroup_Id == keyTask.FeedGroup_Id && keyTask.Task_Id == (int)task)
                            return true;
                    }
                }
            }
            
            // Group-level checks, such as SBOM tasks, match only tasks bound to exactly that
            // group, not global or feed-bound ones.
            if(feedGroupId != null)
            {
                foreach (var keyTask in this.keyTasks)
                {
                    if (feedGroupId == keyTask.FeedGroup_Id && keyTask.Task_Id == (int)task)
                        return true;
                }
            }
        }

        return false;
    }

    string IPackageDownloadContext.UserName => this.UsernameForDownloadRecords;
    /// <summary>
    /// Missing address or user agent become empty strings so download records never hold null.
    /// </summary>
    string IPackageDownloadContext.ClientIPAddress => this.httpContext.Request.GetClientIPAddress() ?? "";
    string IPackageDownloadContext.UserAgent => this.httpContext.Request.UserAgent ?? "";
    IPackageDeploymentData IPackageDownloadContext.GetDeploymentData() => PackageDeploymentData.FromContext(this.httpContext, this.UsernameForDownloadRecords);
}

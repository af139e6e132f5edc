/*
 * Builds a per-request authorization context for API calls and answers permission questions from
 * it. A context comes from one of the static factories: no key at all, API key text looked up in
 * the database, HTTP Basic credentials, or a username/password "pseudo key" that impersonates a
 * directory user. Each Can* check passes first on full control (native API access or
 * ManageApiKeys), then on per-area key flags, then on IsAuthorizedForTaskInternal. That method
 * asks the task checker about a user, or else scans the key's own task rows by feed and feed
 * group. The same context also supplies the user name, client address and user agent for download
 * records.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using Privobex.Extensibility.UserDirectories;
using Privobex.ProGet.ApiKeys;
using Privobex.ProGet.Data;
using Privobex.ProGet.Data.Tables;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Licensing;
using Privobex.ProGet.Web.Security;
using Privobex.ProGet.WebApplication.SimpleHandlers;
using Privobex.Security;
using Privobex.Web;

namespace Privobex.ProGet.WebApplication.Security;

public sealed class WebApiContext : IPackageDownloadContext
{
    /// <summary>
    /// Task rows granted directly to the key. They are read only when the key impersonates no user
    /// and UseApiKeyTasks is set; the no-key constructor leaves this null.
    /// </summary>
    private readonly IReadOnlyList<ApiKeyTasks> keyTasks;
    private readonly IUserDirectoryUser? keyUser;
    /// <summary>
    /// Name written to download records when the key impersonates no user.
    /// </summary>
    private readonly string keyName;

    private readonly ApiKey? keyData;
    private readonly AhHttpContext httpContext;

    /// <summary>
    /// With no key, keyData stays null, so every check and every user name falls back to the
    /// current web user.
    /// </summary>
    private WebApiContext(AhHttpContext httpContext)
    {
        this.httpContext = httpContext;
    }
    private WebApiContext(AhHttpContext httpContext, ApiKey keyData, string keyDisplayName, IUserDirectoryUser? keyImpersonatedUser, IEnumerable<ApiKeyTasks> keyTasks)
    {
        this.httpContext = httpContext;
        this.keyData = keyData;
        this.keyName = keyDisplayName;
        this.keyUser = keyImpersonatedUser;
        // Copies the tasks into a new list, so later changes to the caller's sequence do not reach
        // this context.
        this.keyTasks = [.. keyTasks];
        // Only keyed contexts publish their download-record name into the request items; the
        // no-key constructor does not.
        if (this.httpContext != null)
            this.httpContext.Items["dbctx-override"] = this.UsernameForDownloadRecords;
    }

    public ApiKey? KeyData => this.keyData;
    /// <summary>
    /// For example, a key impersonating "ci-user" records "ci-user (API)", while a key with no user
    /// records its display name.
    /// </summary>
    public string UsernameForDownloadRecords
    {
        get
        {
            if (this.keyData == null)
                return this.httpContext.User?.Identity?.Name ?? UserDirectory.AnonymousUser.Name;

            if (this.keyUser != null)
                return this.keyUser.Name + " (API)";

            return this.keyName;
        }
    }
    /// <summary>
    /// The key must be the Handlers.ApiKey subtype for AllowNativeApi to count. ManageApiKeys is
    /// checked without a feed, so only an unscoped grant gives full control.
    /// </summary>
    private bool FullControl => ((this.KeyData as Privobex.Web.Handlers.ApiKey)?.AllowNativeApi ?? false) || this.IsAuthorizedForTaskInternal(ProGetSecuredTask.ManageApiKeys);
    public bool CanManageApiKeys() => this.FullControl;
    public bool CanManageSettings() => this.FullControl;
    public bool CanManageFeedConfiguration(int? feedId = null) => this.FullControl || this.KeyData?.AllowFeedsApi == true || this.KeyData?.AllowFeedManagementApi == true || this.IsAuthorizedForTaskInternal(ProGetSecuredTask.ManageFeedConfiguration, feedId);
    public bool CanViewFeed(int? feedId = null) => this.FullControl || this.KeyData?.AllowFeedsApi == true || this.IsAuthorizedForTaskInternal(ProGetSecuredTask.ViewFeed, feedId);
    public bool CanAddPackage(int? feedId = null) => this.FullControl || this.KeyData?.AllowFeedsApi == true || this.IsAuthorizedForTaskInternal(ProGetSecuredTask.AddPackage, feedId);
    public bool CanOverwritePackage(int? feedId = null) => this.FullControl || this.KeyData?.AllowFeedsApi == true || this.IsAuthorizedForTaskInternal(ProGetSecuredTask.OverwritePackage, feedId);
    public bool CanDownloadPackage(int? feedId = null) => this.FullControl || this.KeyData?.AllowFeedsApi == true || this.IsAuthorizedForTaskInternal(ProGetSecuredTask.DownloadPackage, feedId);
    public bool CanDeletePackage(int? feedId = null) => this.FullControl || this.KeyData?.AllowFeedsApi == true || this.IsAuthorizedForTaskInternal(ProGetSecuredTask.DeletePackage, feedId);
    /// <summary>
    /// No repackage task is checked here; without a flag, the key or user needs AddPackage on the
    /// feed.
    /// </summary>
    public bool CanRepackagePackage(int? feedId = null) => this.FullControl || this.KeyData?.AllowFeedsApi == true || this.KeyData?.AllowRepackagingApi == true || this.IsAuthorizedForTaskInternal(ProGetSecuredTask.AddPackage, feedId);
    public bool CanPromoteTo(int? feedId = null) => this.FullControl || this.KeyData?.AllowFeedsApi == true || this.KeyData?.AllowPackagePromotionApi == true || this.IsAuthorizedForTaskInternal(ProGetSecuredTask.PromotePackage, feedId);
    /// <summary>
    /// Viewing promotions accepts the promotion flag or plain ViewFeed on the feed.
    /// </summary>
    public bool CanViewPromotions(int? feedId = null) => this.FullControl || this.KeyData?.AllowFeedsApi == true || this.KeyData?.AllowPackagePromotionApi == true || this.IsAuthorizedForTaskInternal(ProGetSecuredTask.ViewFeed, feedId);
    /// <summary>
    /// Anything that passes CanManageSbom also passes this check and CanResolveIssue.
    /// </summary>
    public bool CanViewProjects() => this.CanManageSbom() || this.IsAuthorizedForTaskInternal(ProGetSecuredTask.ViewProjects);
    public bool CanResolveIssue() => this.CanManageSbom() || this.IsAuthorizedForTaskInternal(ProGetSecuredTask.ResolveIssue);
    /// <summary>
    /// The AllowSbomUpload flag alone is enough to upload, even without SBOM management rights.
    /// </summary>
    public bool CanUploadSbom() => this.CanManageSbom() || this.KeyData?.AllowSbomUpload == true || this.IsAuthorizedForTaskInternal(ProGetSecuredTask.UploadSbom);
    public bool CanManageSbom() => this.FullControl || this.KeyData?.AllowSbomApi == true || this.IsAuthorizedForTaskInternal(ProGetSecuredTask.ManageSboms);
    /// <summary>
    /// Outside full control, only an unscoped AdministerSystem privilege allows this.
    /// </summary>
    public bool CanManageLicenses() => this.FullControl || this.IsAuthorizedForTaskInternal(ProGetSecuredTask.AdministerSystem);

    string IPackageDownloadContext.UserName => this.UsernameForDownloadRecords;
    string IPackageDownloadContext.ClientIPAddress => this.httpContext.Request.GetClientIPAddress() ?? "";
    string IPackageDownloadContext.UserAgent => this.httpContext.Request.UserAgent ?? "";
    IPackageDeploymentData IPackageDownloadContext.GetDeploymentData() => PackageDeploymentData.FromContext(this.httpContext, this.UsernameForDownloadRecords);

    /// <summary>
    /// A keyed context is never anonymous, even if the web request itself is anonymous.
    /// </summary>
    public bool IsAnonymous => this.KeyData == null && WebUserContext.IsAnonymous;

    /// <summary>
    /// Only these seven feed and package tasks are recognised. Any other task, such as
    /// ManageApiKeys, falls through to the throw even under full control.
    /// </summary>
    public void ValidatePrivileges(ProGetSecuredTask task, int? feedId = null)
    {
        if (task == ProGetSecuredTask.ViewFeed && this.CanViewFeed(feedId)) return;
        if (task == ProGetSecuredTask.ManageFeedConfiguration && this.CanManageFeedConfiguration(feedId)) return;
        if (task == ProGetSecuredTask.AddPackage && this.CanAddPackage(feedId)) return;
        if (task == ProGetSecuredTask.DownloadPackage && this.CanDownloadPackage(feedId)) return;
        if (task == ProGetSecuredTask.DeletePackage && this.CanDeletePackage(feedId)) return;
        if (task == ProGetSecuredTask.OverwritePackage && this.CanOverwritePackage(feedId)) return;
        if (task == ProGetSecuredTask.PromotePackage && this.CanPromoteTo(feedId)) return;

        // The denial names "Anonymous" rather than the anonymous user's record name.
        throw new SecuredTaskDeniedException(task, IsAnonymous ? "Anonymous" : this.UsernameForDownloadRecords);
    }
    /// <summary>
    /// Uses the same seven-task dispatch as ValidatePrivileges, but returns false where that method
    /// would throw.
    /// </summary>
    public bool IsAuthorizedForTask(ProGetSecuredTask task, int? feedId = null)
    {
        if (task == ProGetSecuredTask.ViewFeed && this.CanViewFeed(feedId)) return true;
        if (task == ProGetSecuredTask.ManageFeedConfiguration && this.CanManageFeedConfiguration(feedId)) return true;
        if (task == ProGetSecuredTask.AddPackage && this.CanAddPackage(feedId)) return true;
        if (task == ProGetSecuredTask.DownloadPackage && this.CanDownloadPackage(feedId)) return true;
        if (task == ProGetSecuredTask.DeletePackage && this.CanDeletePackage(feedId)) return true;
        if (task == ProGetSecuredTask.OverwritePackage && this.CanOverwritePackage(feedId)) return true;
        if (task == ProGetSecuredTask.PromotePackage && this.CanPromoteTo(feedId)) return true;

        return false;
    }

    public static WebApiContext CreateWithoutKey(AhHttpContext httpContext) => new(httpContext);
    /// <summary>
    /// With a password, the credentials are checked against the user directory. Without one, the
    /// name is loaded directly from the user cache. In either case, null means "no context".
    /// </summary>
    public static WebApiContext? TryCreateForPseudoKey(AhHttpContext httpContext, string userName, string? password = null, bool bypassDisabledPseudoKeys = false)
    {
        if (password != null)
        {
            // A password login is refused unless the caller bypasses the setting, the license is
            // free, edge or invalid, or username/password authentication is enabled.
            if (!bypassDisabledPseudoKeys && !LicensingInformation.IsFreeEditionEdgeNodeOrInvalid && !ProGetConfig.Web.UsernamePasswordAuthenticationEnabled)
                return null;

            userName = Web.Security.WebSecurity.GetUser(userName, password)?.Name;
            if (string.IsNullOrEmpty(userName))
                return null;
        }

        var userInfo = Web.Security.WebSecurity.LoadCachedUser(httpContext.Cache, userName);
        if (userInfo == null)
            return null;

        // The synthetic key impersonates the user and has no tasks, so every check goes through
        // that user's privileges.
        return new WebApiContext(httpContext: httpContext, keyData: new ApiKey() { ImpersonateUser = userInfo.Name }, keyDisplayName: userName, keyImpersonatedUser: userInfo, keyTasks: []);
    }
    public static WebApiContext CreateFromBasicAuth(AhHttpContext context)
    {
        var authHeader = context.Request.Headers["Authorization"] ?? string.Empty;
        // Basic credentials are parsed only when the web user is anonymous. A signed-in user gets
        // a keyless context and is checked as themselves.
        if (WebUserContext.IsAnonymous && authHeader.StartsWith("Basic "))
        {
            string basicInfo;
            try
            {
                basicInfo = context.Request.ContentEncoding.GetString(Convert.FromBase64String(authHeader["Basic ".Length..]));
            }
            catch (FormatException)
            {
                throw new HttpException(400, "Invalid Basic credential (expected base64 of username:password)");
            }

            // The string is split at the first colon only, so "api:abc:def" gives user "api" and
            // password "abc:def".
            var parts = basicInfo.Split(':', 2);
            if (parts.Length != 2)
                throw new HttpException(400, "Invalid Basic credential (expected username:password).");

            if (string.Equals(parts[0], "api", StringComparison.OrdinalIgnoreCase))
            {
                // Passing false blocks pseudo-key resolution here, so the password must be real
                // key text.
                return CreateFromKey(context, parts[1], false);
            }
            else
            {
                // A wrong password, an unknown user or disabled password logins all surface as
                // 401.
                return TryCreateForPseudoKey(context, parts[0], parts[1]) ?? throw new HttpException(401, "Invalid username/password.");
            }
        };

        return WebApiContext.CreateWithoutKey(context);
    }
    public static WebApiContext CreateFromKey(AhHttpContext context, ProGetApiKey key)
    {
        // Expiry is compared in UTC; a key whose expiration equals the current time counts as
        // expired.
        if (key.KeyInfo.Expiration_Date.HasValue && (key.KeyInfo.Expiration_Date.Value <= DateTime.UtcNow))
            throw new HttpException(403, "The API key has expired.");

        // A stored configuration that cannot be read is reported as a server error (500), not as a
        // denial.
        if (!key.KeyInfo.ApiKey_Configuration.IsValid)
            throw new HttpException(500, "The API key cannot be loaded: " + key.KeyInfo.ApiKey_Configuration.ErrorMessage);

        IUserDirectoryUser? impersonatedUser = null;
        if (!string.IsNullOrEmpty(key.Key.ImpersonateUser))
        {
            impersonatedUser = Web.Security.WebSecurity.LoadCachedUser(context.Cache, key.Key.ImpersonateUser);
            if (impersonatedUser == null)
                throw new HttpException(403, "The API Key's User \"" + key.Key.ImpersonateUser + "\" was not found.");
        }

        // A key with no name is shown by its ID, for example "(ID=42)".
        return new WebApiContext(context, key.Key, key.KeyInfo.ApiKey_Name ?? $"(ID={key.KeyInfo.ApiKey_Id})", impersonatedUser, key.Tasks);
    }
    public static bool TryCreateFromKey(AhHttpContext context, string keyText, bool resolvePseudoKeys, [MaybeNullWhen(false)] out WebApiContext apiContext)
    {
        var keyHash = ProGetApiKey.HashApiKey(keyText);
        var apiKey = DB.ApiKeys_GetApiKeyByKey(keyText, keyHash);
        // Tasks are loaded only for a key that was found; otherwise the list is empty.
        var tasks = apiKey != null 
            ? DB.ApiKeys_GetApiKeyTasks(apiKey.ApiKey_Id) 
            : ([]);

        // If the key is not found, we try to create a pseudo key.
        if ((apiKey == null) && !string.IsNullOrEmpty(keyText) && resolvePseudoKeys)
        {
            // Pseudo keys are allowed when the configuration enables them, or on any edition other
            // than enterprise.
            if (ProGetConfig.Api.PseudoKeysEnabled || !LicensingInformation.IsEnterpriseEdition)
            {
                // Unlike the Basic path, this splits on every colon, so "user:pa:ss" gives three
                // parts and is not tried as a pseudo key.
                var keyTextParts = keyText.Split(':');
                if (keyTextParts.Length == 2)
                {
                    var pseudoKeyText = TryCreateForPseudoKey(context, keyTextParts[0], keyTextParts[1]);
                    if (pseudoKeyText != null)
                    {
                        apiContext = pseudoKeyText;
                        return true;
                    }
                }
            }
        }

        if (apiKey == null)
        {
            apiContext = null;
            return false;
        }

        // This can still throw 403 or 500 for an expired or unreadable key, even though the method
        // is a Try method.
        apiContext = CreateFromKey(context, new ProGetApiKey(apiKey, tasks));
        return true;
    }
    /// <summary>
    /// Throws 403 when neither a stored key nor a pseudo key resolves.
    /// </summary>
    public static WebApiContext CreateFromKey(AhHttpContext context, string keyText, bool resolvePseudoKeys = true)
    {
        var result = TryCreateFromKey(context, keyText, resolvePseudoKeys, out var apiContext);
        if (result)
            return apiContext;

        throw new HttpException(403, "The API key was not found.");
    }

    // Private
    
    private bool IsAuthorizedForTaskInternal(ProGetSecuredTask task, int? feedId = null)
    {
        // With no key, the checks use the current web user or the anonymous user. A key that
        // impersonates someone uses that user. A key without a user gets null and is checked
        // against its own task rows.
        var keyUser = this.keyData switch
        {
            null => Web.Security.WebSecurity.UserInfo ?? UserDirectory.AnonymousUser,
            _ when this.keyUser != null => this.keyUser,
            _ => null
        };

        if (keyUser != null)
        {
            // Any privilege value above zero counts as granted.
            return UserContext.CurrentTaskChecker.FindPrivilege(keyUser, new ScopedTask(task, feedId)) > 0;
        }
        else if (this.KeyData!.UseApiKeyTasks)
        {
            // Key task rows are read only when UseApiKeyTasks is set; otherwise a userless key is
            // denied.
            var comparisonTask = task;
            foreach (var keyTaskDef in this.keyTasks)
            {
                // Because && binds tighter than ||, a row matches if it names this feed, or if it
                // names neither a feed nor a group (a global row). A global row matches even when
                // feedId is null; a row for feed 5 matches only feedId 5.
                if (feedId != null && keyTaskDef.Feed_Id == feedId || keyTaskDef.Feed_Id == null && keyTaskDef.FeedGroup_Id == null)
                {
                    if (keyTaskDef.Task_Id == (int)comparisonTask)
                        return true;
                }
            }

            // A second pass handles feed-group rows. The feed is loaded from the cache at most
            // once, and a row matches when the feed's group equals the row's group.
            Data.Tables.Feeds? feedDef = null;
            if (feedId != null)
            {
                foreach (var keyTaskDef in this.keyTasks)
                {
                    if (keyTaskDef.FeedGroup_Id != null)
                    {
                        feedDef ??= FeedCache.GetFeed(feedId.Value);
                        if (feedDef?.FeedGroup_Id == keyTaskDef.FeedGroup_Id && keyTaskDef.Task_Id == (int)comparisonTask)
                            return true;
                    }
                }
            }
        }

        return false;
    }
}

/*
 * Wraps a stored API key row with its task rows and maps between the stored ApiKey flags plus task
 * rows and the option records (system, feed, personal, other). CreateOrUpdateApiKey turns an
 * options record into flags and, for feed keys, into task entries from GetFeedIdTaskEntries, then
 * saves everything in one DB call. GetApiKeyTypeOptions reverses that mapping when a key is
 * loaded, so the two must change together. RotateApiKey issues new key text and stores it either
 * as text or as a PBKDF2 hash, depending on configuration.
 */
using System.Security.Cryptography;
using Privobex.ProGet.Data;
using Privobex.Security;
using Tables = Privobex.ProGet.Data.Tables;
using TableTypes = Privobex.ProGet.Data.TableTypes;

#nullable disable

namespace Privobex.ProGet.ApiKeys;

using Web = Privobex.Web;

/// <summary>
/// Built from one key row and only that key's task rows; GetAllApiKeys does that filtering.
/// </summary>
public sealed class ProGetApiKey (Tables.ApiKeys key, IList<Tables.ApiKeyTasks> tasks) : Web.Handlers.IApiKeyData
{
    private Tables.ApiKeys keyEntry = key;
    private IList<Tables.ApiKeyTasks> taskList = tasks;

    public Tables.ApiKeys KeyInfo => keyEntry;
    /// <summary>
    /// The parsed ApiKey flags that both classification methods read.
    /// </summary>
    public ApiKey Key => keyEntry.ApiKey_Configuration.Value;

    /// <summary>
    /// Derived from the type of Options rather than from GetApiKeyType, though both use the same
    /// patterns and give the same answer.
    /// </summary>
    public ApiKeyType ApiKeyType => this.Options switch
    {
        SystemApiKeyOptions => ApiKeyType.System,
        FeedApiKeyOptions => ApiKeyType.Feed,
        PersonalApiKeyOptions => ApiKeyType.Personal,
        _ => ApiKeyType.Other
    };
    /// <summary>
    /// Computed once, from the constructor arguments, when the object is created.
    /// </summary>
    public ApiKeyTypeOptions Options { get; } = ProGetApiKey.GetApiKeyTypeOptions(key.ApiKey_Configuration.Value, tasks);

    /// <summary>
    /// Returns the key id produced by the DB call. Flags that an options case does not set keep
    /// their ApiKey defaults; for example, the Other case never sets AllowFeedsApi or
    /// UseApiKeyTasks.
    /// </summary>
    public static int CreateOrUpdateApiKey(int? apiKeyId, string keyText, byte[] keyBytes, string name, string description, DateTime? expirationDate, ApiKeyTypeOptions options, bool? disabled)
    {
        var key = new ApiKey();
        IEnumerable<TableTypes.ApiKeyTaskEntry> secKeys = null;
        switch (options)
        {
            case SystemApiKeyOptions config:
                // Full control sets the native flag and forces the other three on;
                // GetApiKeyTypeOptions reads AllowNativeApi back as AllowFullControl.
                key.AllowNativeApi = config.AllowFullControl;
                key.AllowFeedsApi = config.AllowFullControl || config.AllowFeedsApi;
                key.AllowSbomApi = config.AllowFullControl || config.AllowSbomApi;
                key.AllowSbomUpload = config.AllowFullControl || config.AllowSbomUpload;
                break;
            case FeedApiKeyOptions feedKey:
                key.UseApiKeyTasks = true;
                // Only feed keys produce task rows; secKeys stays null for the other cases and is
                // sent as an empty collection.
                secKeys = GetFeedIdTaskEntries(feedKey);
                break;
            case PersonalApiKeyOptions impersonationKey:
                key.ImpersonateUser = impersonationKey.ImpersonateUser;
                break;
            case OtherApiKeyOptions otherKey:
                key.ImpersonateUser = otherKey.ImpersonateUser;

                key.AllowNativeApi = otherKey.AllowSystemAndNativeApi;
                key.AllowFeedManagementApi = otherKey.AllowFeedManagementApi;
                key.AllowPackagePromotionApi = otherKey.AllowPackagePromotionApi;
                key.AllowRepackagingApi = otherKey.AllowRepackagingApi;
                key.AllowSbomApi = otherKey.AllowSbomApi;
                key.AllowSbomUpload = otherKey.AllowSbomUpload;

                break;
        }

        return DB.ApiKeys_CreateOrUpdateApiKey(
            keyText,
            description,
            Serialization.Persistence.SerializeToPersistedObjectXml(key),
            name,
            secKeys ?? [],
            expirationDate,
            keyBytes,
            disabled,
            apiKeyId
        ).Value;
    }
    public static string RotateApiKey(int? apiKeyId)
    {
        // Either way, the plain key is returned to the caller. With hashed storage, only the hash
        // is saved and the text column is passed null.
        if (ProGetConfig.Api.UseHashedStorage)
        {
            var key = GenerateKey();
            var keyHash = HashApiKey(key);
            DB.ApiKeys_UpdateApiKeyText(apiKeyId, null, keyHash);
            return key;
        }
        else
        {
            var key = GenerateKey();

            DB.ApiKeys_UpdateApiKeyText(apiKeyId, key, null);

            return key;
        }
    }
    public IList<Tables.ApiKeyTasks> Tasks => taskList;

    int Web.Handlers.IApiKeyData.ApiKey_Id => keyEntry.ApiKey_Id;
    string Web.Handlers.IApiKeyData.ApiKey_Text => keyEntry.ApiKey_Text;
    string Web.Handlers.IApiKeyData.ApiKey_Description => keyEntry.ApiKey_Description;
    /// <summary>
    /// Re-serializes the parsed configuration, so the result is the XML of the current ApiKey
    /// object.
    /// </summary>
    string Web.Handlers.IApiKeyData.ApiKey_Configuration => keyEntry.ApiKey_Configuration.WriteToXml();

    /// <summary>
    /// The order of the cases matters, because the System pattern is the loosest. Example: all
    /// flags false and ImpersonateUser empty fails the Personal test (no user) and the Feed test
    /// (UseApiKeyTasks false), then matches System.
    /// </summary>
    public static ApiKeyType GetApiKeyType(ApiKey key)
    {
        switch (key)
        {
            case { AllowFeedManagementApi: false, AllowNativeApi: false, AllowPackagePromotionApi: false, AllowRepackagingApi: false, AllowFeedsApi: false, UseApiKeyTasks: false, AllowSbomApi: false, AllowSbomUpload: false } when !string.IsNullOrWhiteSpace(key.ImpersonateUser):
                return ApiKeyType.Personal;
            case { AllowFeedManagementApi: false, AllowNativeApi: false, AllowPackagePromotionApi: false, AllowRepackagingApi: false, AllowFeedsApi: false, UseApiKeyTasks: true, AllowSbomApi: false, AllowSbomUpload: false } when string.IsNullOrWhiteSpace(key.ImpersonateUser):
                return ApiKeyType.Feed;
            case { AllowPackagePromotionApi: false, AllowRepackagingApi: false, UseApiKeyTasks: false } when string.IsNullOrWhiteSpace(key.ImpersonateUser):
                return ApiKeyType.System;
            default:
                return ApiKeyType.Other;
        }
    }
    public static ApiKeyTypeOptions GetApiKeyTypeOptions(ApiKey key, IList<Tables.ApiKeyTasks> tasks)
    {
        switch (key)
        {
            case { AllowFeedManagementApi: false, AllowNativeApi: false, AllowPackagePromotionApi: false, AllowRepackagingApi: false, AllowFeedsApi: false, UseApiKeyTasks: false, AllowSbomApi: false, AllowSbomUpload: false } when !string.IsNullOrWhiteSpace(key.ImpersonateUser):
                return new PersonalApiKeyOptions(key.ImpersonateUser);
            case { AllowFeedManagementApi: false, AllowNativeApi: false, AllowPackagePromotionApi: false, AllowRepackagingApi: false, AllowFeedsApi: false, UseApiKeyTasks: true, AllowSbomApi: false, AllowSbomUpload: false } when string.IsNullOrWhiteSpace(key.ImpersonateUser):
                // The lists stay null when no task has that scope, so saving again makes
                // GetFeedIdTaskEntries emit unscoped entries as before.
                List<int> feedIds = null;
                List<int> feedGroupIds = null;
                var allowDownloadAndView = false;
                var allowAdd = false;
                var allowPromote = false;
                var allowOverwriteAndDelete = false;

                foreach (var t in tasks)
                {
                    // Duplicates are skipped because every permission writes one row per feed;
                    // five permissions on feed 7 yield feed id 7 once.
                    if (t.Feed_Id != null && (feedIds == null || !feedIds.Contains(t.Feed_Id.Value)))
                        (feedIds ??= []).Add(t.Feed_Id.Value);
                    if (t.FeedGroup_Id != null && (feedGroupIds == null || !feedGroupIds.Contains(t.FeedGroup_Id.Value)))
                        (feedGroupIds ??= []).Add(t.FeedGroup_Id.Value);

                    // Each flag is set if any task row carries one of its ids; download/view and
                    // overwrite/delete each accept two ids.
                    allowDownloadAndView = allowDownloadAndView || t.Task_Id == 2;
                    allowDownloadAndView = allowDownloadAndView || t.Task_Id == 1;
                    allowAdd = allowAdd || t.Task_Id == 4;
                    allowPromote = allowPromote || t.Task_Id == 28;
                    allowOverwriteAndDelete = allowOverwriteAndDelete || t.Task_Id == 9;
                    allowOverwriteAndDelete = allowOverwriteAndDelete || t.Task_Id == 3;
                }

                return new FeedApiKeyOptions(feedIds?.ToArray(), feedGroupIds?.ToArray(), allowDownloadAndView, allowAdd, allowPromote, allowOverwriteAndDelete);
            case { AllowPackagePromotionApi: false, AllowRepackagingApi: false, UseApiKeyTasks: false } when string.IsNullOrWhiteSpace(key.ImpersonateUser):
                // AllowFullControl comes from AllowNativeApi and is ORed into the other three,
                // matching how CreateOrUpdateApiKey saved them.
                return new SystemApiKeyOptions(key.AllowNativeApi, key.AllowNativeApi || key.AllowFeedsApi, key.AllowNativeApi || key.AllowSbomApi, key.AllowNativeApi || key.AllowSbomUpload);
            default:
                return new OtherApiKeyOptions(key.ImpersonateUser, key.AllowNativeApi, key.AllowFeedManagementApi, key.AllowPackagePromotionApi, key.AllowRepackagingApi, key.AllowSbomApi, key.AllowSbomUpload);
        }
    }
    public static byte[] HashApiKey(string keyText)
    {
        // The salt is a fixed empty array, so the same key text always gives the same 32 bytes.
        return Rfc2898DeriveBytes.Pbkdf2(keyText, Array.Empty<byte>(), 10000, HashAlgorithmName.SHA256, 32);
    }

    public static string GenerateKey()
    {
        // 40 random hexadecimal characters in lowercase.
        return RandomNumberGenerator.GetHexString(40, lowercase: true);
    }
    /// <summary>
    /// Runs lazily, so the DB query happens on first enumeration. Each key scans the whole task
    /// list for its own rows.
    /// </summary>
    public static IEnumerable<ProGetApiKey> GetAllApiKeys()
    {
        var (keyList, tasks) = DB.ApiKeys_GetApiKeys();
        foreach (var key in keyList)
        {
            yield return new(key, tasks.Where(t => t.ApiKey_Id == key.ApiKey_Id).ToList());
        }
    }

    /// <summary>
    /// Lazy iterator, enumerated when the DB call consumes it.
    /// </summary>
    internal static IEnumerable<TableTypes.ApiKeyTaskEntry> GetFeedIdTaskEntries(FeedApiKeyOptions feedKey)
    {
        var permissions = new List<ProGetSecuredTask>();
        if (feedKey.DownloadAndView)
        {
            permissions.Add(ProGetSecuredTask.DownloadPackage);
            permissions.Add(ProGetSecuredTask.ViewPackage);
        }
        if (feedKey.Add)
        {
            permissions.Add(ProGetSecuredTask.AddPackage);
        }
        if (feedKey.Promote)
        {
            permissions.Add(ProGetSecuredTask.PromotePackage);
        }
        if (feedKey.OverwriteAndDelete)
        {
            permissions.Add(ProGetSecuredTask.OverwritePackage);
            permissions.Add(ProGetSecuredTask.DeletePackage);
        }

        // For each permission: one entry per feed id and one per feed group id. Example:
        // DownloadAndView with FeedIds [5,7] gives two permissions times two feeds, which is four
        // entries.
        foreach (var permission in permissions)
        {
            foreach (var id in feedKey.FeedIds ?? [])
            {
                yield return new Data.TableTypes.ApiKeyTaskEntry { Feed_Id = id, Task_Id = (int)permission };
            }
            foreach (var id in feedKey.FeedGroupIds ?? [])
            {
                yield return new Data.TableTypes.ApiKeyTaskEntry { FeedGroup_Id = id, Task_Id = (int)permission };
            }
            // Only when both lists are null does a permission get an unscoped entry. Empty arrays
            // yield nothing for that permission.
            if (feedKey.FeedIds == null && feedKey.FeedGroupIds == null)
            {
                yield return new Data.TableTypes.ApiKeyTaskEntry { Task_Id = (int)permission };
            }
        }
    }
}

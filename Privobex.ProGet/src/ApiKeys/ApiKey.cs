/*
 * Extends the base web API key with persisted permission flags and migrates a legacy setting
 * during deserialization. The key type and key hashing are handed off to ProGetApiKey. When stored
 * data still has the old "AllowFeedApi" property, its value becomes AllowFeedsApi, but only for
 * keys without ImpersonateUser.
 */
using System.Collections.Frozen;
using System.Diagnostics.CodeAnalysis;
using System.Net.Mail;
using System.Security.Principal;
using Privobex.Diagnostics;
using Privobex.Documentation;
using Privobex.Extensibility;
using Privobex.Serialization;
using Privobex.Web;
using Privobex.Web.Handlers;

#nullable enable

namespace Privobex.ProGet.ApiKeys;

public sealed class ApiKey : Privobex.Web.Handlers.ApiKey, IMissingPersistentPropertyHandler
{
    [Persistent]
    public bool AllowPackagePromotionApi { get; set; }
    [Persistent]
    public bool AllowRepackagingApi { get; set; }
    [Persistent]
    public bool AllowFeedManagementApi { get; set; }
    [Persistent]
    public bool AllowFeedsApi { get; set; }
    [Persistent]
    public bool AllowSbomApi { get; set; }
    [Persistent]
    public bool AllowSbomUpload { get; set; }
    [Persistent]
    public bool UseApiKeyTasks { get; set; }

    /// <summary>
    /// Computed on each access from the current flags rather than stored.
    /// </summary>
    public ApiKeyType ApiKeyType => ProGetApiKey.GetApiKeyType(this);

    public static byte[] HashApiKey(string keyText) => ProGetApiKey.HashApiKey(keyText);

    void IMissingPersistentPropertyHandler.OnDeserializedMissingProperties(IReadOnlyDictionary<string, string> missingProperties)
    {
        // Example: "true" or "TRUE" with an empty ImpersonateUser gives true, while "True" with an
        // ImpersonateUser gives false, as does any other text. Without the old key, AllowFeedsApi
        // is left untouched.
        if (missingProperties.TryGetValue("AllowFeedApi", out var oldValue))
        {
            // AllowFeedsApi is only set if there is no impersonate setting for an API key
            // disable API key acceess if ImpersonateUser is set to revert to older behavior
            this.AllowFeedsApi = string.Equals(oldValue, bool.TrueString, StringComparison.OrdinalIgnoreCase) && string.IsNullOrEmpty(this.ImpersonateUser);
        }
    }
}

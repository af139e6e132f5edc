/*
 * Handles requests whose path starts with /api/json and supplies JsonApiHandlerBase with three
 * things: ProGet key lookup, request logging and stored-procedure metadata. TryGetApiKey stores
 * the found key's id on the instance. LogRequestAsync writes a log row only when an earlier lookup
 * on the same instance stored an id.
 */
using System.Text.RegularExpressions;
using Privobex.Data;
using Privobex.ProGet.Data;
using Privobex.Web;
using Privobex.Web.Handlers;
using Privobex.Web.Handlers.Api;
using Privobex.Web.PageFree;
using Tables = Privobex.ProGet.Data.Tables;

namespace Privobex.ProGet.WebApplication.SimpleHandlers.Api;

[CanonicalRegexUrl]
internal sealed partial class ProGetJsonApiHandler : JsonApiHandlerBase, IPageFreeRegexHandler
{
    [GeneratedRegex(@"\A/api/json.*", RegexOptions.CultureInvariant | RegexOptions.Singleline | RegexOptions.IgnoreCase)]
    public static partial Regex UrlRegex();

    /// <summary>
    /// Set by TryGetApiKey. It stays null when no key was found or the found key is not a
    /// Tables.ApiKeys row.
    /// </summary>
    private int? apiKeyId;

    /// <summary>
    /// Each match gets a new instance, so apiKeyId belongs to that handler alone.
    /// </summary>
    static IHttpAsyncHandler IPageFreeRegexHandler.Create(Match match) => new ProGetJsonApiHandler();

    /// <summary>
    /// The key text is looked up both as given and as its hash. The id is kept so the later request
    /// log can be attributed.
    /// </summary>
    protected override bool TryGetApiKey(string name, out IApiKeyData? key)
    {
        byte[] hashedKey = ProGet.ApiKeys.ApiKey.HashApiKey(name);
        key = DB.ApiKeys_GetApiKeyByKey(name, hashedKey);
        this.apiKeyId = (key as Tables.ApiKeys)?.ApiKey_Id;

        return key != null;
    }
    protected override Task LogRequestAsync(LogRequestInput request)
    {
        if (this.apiKeyId.HasValue)
        {
            // The API_Key value in the URL is masked before it is stored; for example,
            // "?API_Key=abc&x=1" becomes "?API_Key=*****&x=1".
            return DB.ApiKeys_LogRequestAsync(
                apiKeyId: this.apiKeyId,
                requestDate: request.RequestDate.UtcDateTime,
                requestUrl: ProGetApiKeySecuredHandler.ApiKeyUrlRegex().Replace(request.RequestUrl, "*****"),
                requestMethod: request.RequestMethod,
                requestIPAddress: request.RequestIpAddress?.Truncate(50),
                requestUserAgent: null,
                responseStatusCode: request.ResponseStatusCode
            );
        }

        return Task.CompletedTask;
    }
    protected override NativeApiData GetNativeApiData()
    {
        return new NativeApiData(
            typeof(DB.Outputs),
            new DbContext().GetStoredProcInfo()
        );
    }

    private sealed class DbContext : ProGetDatabaseContext
    {
        /// <summary>
        /// Retries are disabled for this context.
        /// </summary>
        public DbContext() : base(shouldRetry: false)
        {
        }
        /// <summary>
        /// Runs __GetStoredProcInfo with no arguments and maps each reader row to a StoredProcInfo.
        /// </summary>
        public IEnumerable<StoredProcInfo> GetStoredProcInfo() => this.Execute("__GetStoredProcInfo", [], DatabaseCommandReturnType.DataReader).Read<StoredProcInfo>();
    }
}

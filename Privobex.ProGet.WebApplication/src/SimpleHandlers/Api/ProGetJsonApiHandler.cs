/*
 * Serves /api/json on top of JsonApiHandlerBase. It supplies key lookup by text and hash, request
 * logging to the database, and the metadata the base class uses to expose native database calls.
 */
#nullable enable

using Privobex.Data;
using Privobex.ProGet.ApiKeys;
using Privobex.ProGet.Data;
using Privobex.Web.Handlers;
using Privobex.Web.Handlers.Api;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.SimpleHandlers.Api;

[RegexUrl("/api/json", "(?>.*)")]
internal sealed class ProGetJsonApiHandler : JsonApiHandlerBase
{
    /// <summary>
    /// Unlike the secured handler, the found row is returned as is, without loading its tasks.
    /// </summary>
    protected override bool TryGetApiKey(string name, out IApiKeyData? key)
    {
        var hash = ApiKey.HashApiKey(name);
        key = DB.ApiKeys_GetApiKeyByKey(name, hash);
        return key != null;
    }

    protected override Task LogRequestAsync(LogRequestInput request)
    {
        return DB.ApiKeys_LogRequestAsync(request.ApiKey, request.RequestDate.UtcDateTime, request.RequestUrl, request.RequestMethod, request.RequestIpAddress, request.ResponseStatusCode, request.RequestBody, request.ResponseBody);
    }

    protected override NativeApiData GetNativeApiData()
    {
        return new(typeof(DB.Outputs), typeof(Tables), new DbContext().GetStoredProcInfo());
    }

    private sealed class DbContext : ProGetDatabaseContext
    {
        public DbContext() : base(false) { }
        /// <summary>
        /// Runs the __GetStoredProcInfo procedure and maps each returned row to a StoredProcInfo.
        /// </summary>
        public IEnumerable<StoredProcInfo> GetStoredProcInfo() => this.Execute("__GetStoredProcInfo").ReadEach<StoredProcInfo>();
    }
}

/*
 * Base for key-authenticated API handlers. It turns the key resolved by the base class into a
 * WebApiContext and passes that to the subclass's ProcessRequestAsync. TryGetApiKey looks keys up
 * by text and hash and wraps each one with its tasks, and LogRequestAsync writes logged requests
 * to the database. A SecuredTaskDeniedException raised while handling becomes a 403 naming the
 * user and the privilege.
 */
using System.Diagnostics.CodeAnalysis;
using Privobex.Data;
using Privobex.ProGet.ApiKeys;
using Privobex.ProGet.Data;
using Privobex.ProGet.Licensing;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Handlers;
using Privobex.Web.Handlers.Api;

#nullable enable

namespace Privobex.ProGet.WebApplication.SimpleHandlers.Api;

internal abstract class ProGetApiKeySecuredHandler : ApiKeySecuredHandler, IPrivilegesValidator
{
    protected sealed override async Task ProcessRequestInternalAsync(AhHttpContext context, LoggedResponseStream output, WrappedApiKey apiKey)
    {
        try
        {
            WebApiContext apiContext;

            if (apiKey.KeyData is ProGetApiKey proGetApiKey)
            {
                apiContext = WebApiContext.CreateFromKey(context, proGetApiKey);
            }
            else if (apiKey.KeyText?.Split(':') is [string prefix, var keyString])
            {
                if (ProGetConfig.Api.PseudoKeysEnabled || !LicensingInformation.IsEnterpriseEdition)
                {
                    // Pseudo keys are tried when enabled in config or outside the Enterprise
                    // edition. An unrecognized pseudo key degrades to a keyless context instead of
                    // failing.
                    apiContext = WebApiContext.TryCreateForPseudoKey(context, prefix, keyString, false) ?? WebApiContext.CreateWithoutKey(context);
                }
                else
                {
                    apiContext = WebApiContext.CreateWithoutKey(context);
                }
            }
            else
            {
                apiContext = WebApiContext.CreateWithoutKey(context);
            }

            await this.ProcessRequestAsync(context, output, apiContext);
        }
        catch (SecuredTaskDeniedException ex)
        {
            throw new HttpException(403, $"User {ex.UserName} does not have the {ex.SecuredTaskName} privilege for this scope.", ex);
        }
    }

    protected sealed override bool TryGetApiKey(string name, [MaybeNullWhen(false)] out IApiKeyData key)
    {
        var hash = ApiKey.HashApiKey(name);

        key = DB.ApiKeys_GetApiKeyByKey(name, hash);
        // Task rows are fetched only for a found key and stored with it in a ProGetApiKey, which
        // ProcessRequestInternalAsync then recognizes.
        var tasks = key != null ? DB.ApiKeys_GetApiKeyTasks(((Tables.ApiKeys)key).ApiKey_Id) : [];

        if (key == null)
            return false;

        key = new ProGetApiKey((Tables.ApiKeys)key, tasks);
        return true;
    }
    protected override Task LogRequestAsync(LogRequestInput request)
    {
        return DB.ApiKeys_LogRequestAsync(request.ApiKey, request.RequestDate.UtcDateTime, request.RequestUrl, request.RequestMethod, request.RequestIpAddress, request.ResponseStatusCode, request.RequestBody, request.ResponseBody);
    }

    protected abstract Task ProcessRequestAsync(AhHttpContext context, LoggedResponseStream output, WebApiContext apiContext);

    void IPrivilegesValidator.ValidatePrivileges()
    {
    }
}

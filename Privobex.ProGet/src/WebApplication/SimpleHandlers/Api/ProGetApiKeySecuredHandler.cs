/*
 * Serves as the base for API handlers that identify the caller before running the derived
 * handler's ProcessRequestAsync. The key is read from the headers, then the query string, then a
 * JSON or form body. If the key matches no stored key, it may be tried as a colon-separated pseudo
 * key, and the last fallback is Basic credentials. Requests made with an API key are logged
 * afterwards with the response status, and the key is masked in the logged URL.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Privobex.ProGet.ApiKeys;
using Privobex.ProGet.Data;
using Privobex.ProGet.Licensing;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Web;
using Privobex.Web.Handlers;
using Privobex.Web.Handlers.Api;
using Privobex.Web.PageFree;
#nullable enable

namespace Privobex.ProGet.WebApplication.SimpleHandlers.Api;

internal abstract partial class ProGetApiKeySecuredHandler : StandardApiHandler, IPrivilegesValidator
{
    protected abstract Task ProcessRequestAsync(AhHttpContext context, Stream output, WebApiContext apiContext);

    /// <summary>
    /// Logging happens only when the request resolved to an API key. An HttpException is logged
    /// with its own code and then rethrown, while other exceptions escape unlogged.
    /// </summary>
    protected sealed override async Task ProcessRequestInternalAsync(AhHttpContext context)
    {
        WebApiContext apiContext = GetWebApiContext(context);

        var requestStartTime = DateTime.UtcNow;
        try
        {
            await this.ProcessRequestAsync(context, context.Response.OutputStream, apiContext);

            if (apiContext.ApiKeyId != null)
                await LogRequestAsync(context.Response.StatusCode);
        }
        catch (HttpException ex) when (apiContext.ApiKeyId != null)
        {
            await LogRequestAsync(ex.HttpCode);
            throw;
        }

        Task LogRequestAsync(int statusCode)
        {
            return DB.ApiKeys_LogRequestAsync(
                apiKeyId: apiContext.ApiKeyId,
                requestDate: requestStartTime,
                requestUrl: ApiKeyUrlRegex().Replace(context.Request.RawUrl, "*****"),
                requestMethod: context.Request.HttpMethod,
                requestIPAddress: context.Request.GetClientIPAddress(),
                requestUserAgent: context.Request.UserAgent,
                responseStatusCode: statusCode
            );
        }
    }

    private static WebApiContext GetWebApiContext(AhHttpContext context)
    {
        if (TryGetApiKey(context, out ProGetApiKey? key, out string? rawKeyText))
            return WebApiContext.CreateFromKey(context, key);

        // Raw text that matched no stored key is tried as a pseudo key, but only if pseudo keys
        // are enabled or the edition is not Enterprise.
        if (!string.IsNullOrEmpty(rawKeyText))
        {
            if (ProGetConfig.Api.PseudoKeysEnabled || !LicensingInformation.IsEnterpriseEdition)
            {
                // Splitting with a limit of 2 cuts only at the first colon, so "a:b:c" becomes "a"
                // and "b:c". Text with no colon yields a single part and is skipped.
                var pseudoKeyParts = rawKeyText.Split([':'], 2);
                if (pseudoKeyParts.Length == 2)
                {
                    var apiContext = WebApiContext.TryCreateForPseudoKey(context, pseudoKeyParts[0], pseudoKeyParts[1], false);
                    if (apiContext != null)
                        return apiContext;
                }
            }
        }

        // Without a key, Basic credentials are read as the feed endpoints read them.
        return WebApiContext.CreateFromBasicAuth(context);
    }

    private static bool TryGetApiKey(AhHttpContext context, [MaybeNullWhen(false)] out ProGetApiKey key, out string? rawKeyText)
    {
        // X-ApiKey takes precedence over X-ProGet-ApiKey. rawKeyText is set even when the lookup
        // later fails, so GetWebApiContext can still try it as a pseudo key.
        string? keyString = context.Request.Headers["X-ApiKey"] ?? context.Request.Headers["X-ProGet-ApiKey"];
        if (!string.IsNullOrEmpty(keyString))
        {
            rawKeyText = keyString;
        }
        else
        {
            keyString = context.Request.QueryString["API_Key"];
            if (string.IsNullOrEmpty(keyString))
            {
                if (context.Request.ContentType?.Contains("application/json", StringComparison.OrdinalIgnoreCase) == true)
                {
                    try
                    {
                        // Parse errors and a non-object root are swallowed. If several properties
                        // match, the last one wins.
                        using var json = JsonDocument.Parse(context.Request.InputStream);
                        foreach (var property in json.RootElement.EnumerateObject())
                        {
                            if (string.Equals(property.Name, "API_Key", StringComparison.OrdinalIgnoreCase))
                                keyString = property.Value.GetString();
                        }
                    }
                    catch
                    {
                    }
                    // Parsing consumed the body, so the position is reset to let the derived
                    // handler read it again.
                    context.Request.InputStream.Position = 0;
                }
                else if (context.Request.ContentType?.Contains("application/x-www-form-urlencoded", StringComparison.OrdinalIgnoreCase) == true)
                {
                    // A form field named "key" is preferred over "API_Key".
                    keyString = context.Request.Form["key"] ?? context.Request.Form["API_Key"];
                }
            }

            rawKeyText = keyString;
        }

        if (!string.IsNullOrEmpty(keyString) && TryGetApiKey(keyString, out key))
            return true;

        key = null;
        return false;
    }

    /// <summary>
    /// Matches the text after "API_Key=" up to the next "&amp;". For example,
    /// "/x?api_key=abc&amp;y=1" is logged as "/x?api_key=*****&amp;y=1".
    /// </summary>
    [GeneratedRegex(@"(?<=API_Key=)[^&]*", RegexOptions.CultureInvariant | RegexOptions.Singleline | RegexOptions.IgnoreCase)]
    public static partial Regex ApiKeyUrlRegex();

    void IPrivilegesValidator.ValidatePrivileges()
    {
    }

    /// <summary>
    /// Looks the key up by both its raw text and its hash. Task rows are fetched only when a key
    /// row is found, and they become part of the returned ProGetApiKey.
    /// </summary>
    internal static bool TryGetApiKey(string keyText, [MaybeNullWhen(false)] out ProGetApiKey key)
    {
        var hashedKey = ProGetApiKey.HashApiKey(keyText);
        var keyData = DB.ApiKeys_GetApiKeyByKey(keyText, hashedKey);
        var tasks = keyData == null ? [] : DB.ApiKeys_GetApiKeyTasks(keyData.ApiKey_Id);
        if (keyData == null)
        {
            key = null;
            return false;
        }
        else
        {
            key = new ProGetApiKey(keyData, tasks);
            return true;
        }
    }
}

/*
 * Handles the npm login request, a PUT to the couchdb user path. It reads name and password from
 * the JSON body, checks them, and replies 201 with a token. A name of api, in any case, treats the
 * password as an API key checked through WebApiContext.CreateFromKey and echoes it back as the
 * token. Any other name must be a valid user login, and its token is the protected, base64-encoded
 * bytes of name:password. Errors become JSON error objects, and once the URL matches the request
 * is always reported as handled.
 */
using System.Net;
using System.Text.Json;
using Privobex.ProGet.Web.Security;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Web;
using AppSecUtility = Privobex.Web.Security.EncryptionKey;

namespace Privobex.ProGet.WebApplication.FeedEndpoints.Npm;

/// <summary>
/// Feed handler that handles npm login requests</summary>
internal sealed class NpmAuthenticationHandler : NpmFeedHandlerBase
{
    protected override ValueTask<bool> TryProcessRequestAsync(AhHttpContext context, WebApiContext apiContext, Feeds.Npm.NpmFeed feed, string relativeUrl)
    {
        if (!relativeUrl.StartsWith("-/user/org.couchdb.user", StringComparison.OrdinalIgnoreCase))
            return ValueTask.FromResult(false);

        context.Response.ContentType = "application/json";

        // Methods other than PUT get 405 with a fixed JSON body and are still reported as handled.
        if (context.Request.HttpMethod != "PUT")
        {
            context.Response.StatusCode = 405;
            context.Response.OutputStream.Write("""{"error":"MethodNotAllowed","reason":"Only PUT is supported at this URL."}"""u8);
            return ValueTask.FromResult(true);
        }

        try
        {
            using var doc = JsonDocument.Parse(context.Request.InputStream);
            string? username, password;
            // A missing property, a non-string value and an empty string all yield the same 400
            // error. username is assigned only when the earlier checks pass.
            if (!doc.RootElement.TryGetProperty("name", out var usernameAe) || usernameAe.ValueKind != JsonValueKind.String || string.IsNullOrEmpty(username = usernameAe.GetString()))
                throw new HttpException(400, "Missing required property: name");

            if (!doc.RootElement.TryGetProperty("password", out var passwordAe) || passwordAe.ValueKind != JsonValueKind.String || string.IsNullOrEmpty(password = passwordAe.GetString()))
                throw new HttpException(400, "Missing required property: password");

            if (string.Equals(username, "api", StringComparison.OrdinalIgnoreCase))
            {
                // The returned context is not used here.
                WebApiContext.CreateFromKey(context, password, true);
            }
            else
            {
                _ = WebSecurity.GetUser(username, password) ?? throw new HttpException(403, "The specified login is not valid.");
            }

            // The status is set before the body is written to the output stream.
            context.Response.StatusCode = 201;
            using (var util = new Utf8JsonWriter(context.Response.OutputStream))
            {
                util.WriteStartObject();
                if (string.Equals(username, "api", StringComparison.OrdinalIgnoreCase))
                    util.WriteString("token", password);
                else
                    util.WriteBase64String("token", AppSecUtility.Protect(PrivobexLib.UTF8Encoding.GetBytes(username + ":" + password)));
                util.WriteString("ok", "true");
                util.WriteEndObject();
            }
        }
        catch (HttpException ex)
        {
            // ClearContent discards anything already written, so the error object replaces any
            // partial body. The error field is the status enum name, so 403 becomes Forbidden.
            context.Response.StatusCode = ex.HttpCode;
            context.Response.ClearContent();
            using (var util = new Utf8JsonWriter(context.Response.OutputStream))
            {
                util.WriteStartObject();
                util.WriteString("error", ((HttpStatusCode)ex.HttpCode).ToString());
                util.WriteString("reason", ex.Message);
                util.WriteEndObject();
            }
        }
        catch (Exception ex)
        {
            // Other exceptions, including JsonException from a malformed body, become a 500 with
            // the exception message as the reason.
            context.Response.StatusCode = 500;
            context.Response.ClearContent();
            using (var util = new Utf8JsonWriter(context.Response.OutputStream))
            {
                util.WriteStartObject();
                util.WriteString("error", HttpStatusCode.InternalServerError.ToString());
                util.WriteString("reason", ex.Message);
                util.WriteEndObject();
            }
        }

        return ValueTask.FromResult(true);
    }
}

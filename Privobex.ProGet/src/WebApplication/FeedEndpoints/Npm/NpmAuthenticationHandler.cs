/*
 * Handles npm's login request, a PUT to a URL beginning "-/user/org.couchdb.user", by checking the
 * supplied name and password. On success it returns a token for the client to store. The special
 * user name "api" treats the password as an API key and echoes it back as the token. Any other
 * user is checked against WebSecurity, and the token is the protected bytes of "name:password" in
 * base64. Every failure is turned into a JSON body holding an error name and a reason, with a
 * matching status code.
 */
using System.Text.Json;
using static Privobex.PrivobexLib;
using Privobex.ProGet.Feeds.Npm;
using Privobex.ProGet.Web.Security;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Web;
using Privobex.Web.Security;

namespace Privobex.ProGet.WebApplication.FeedEndpoints.Npm;

internal sealed class NpmAuthenticationHandler : NpmFeedHandlerBase
{
    protected override ValueTask<bool> TryProcessRequestAsync(AhHttpContext context, WebApiContext apiContext, Feeds.Npm.NpmFeed feed, string relativeUrl)
    {
        // The prefix check ignores case; the user name that follows in the URL is never read, and
        // only the body's "name" is used.
        if (!relativeUrl.StartsWith("-/user/org.couchdb.user", StringComparison.OrdinalIgnoreCase))
            return ValueTask.FromResult(false);

        context.Response.ContentType = "application/json";

        // Other methods still return true, so the request is claimed and answered with 405 rather
        // than passed to another handler.
        if (context.Request.HttpMethod != "PUT")
        {
            context.Response.StatusCode = 405;
            context.Response.OutputStream.Write("""{"error":"MethodNotAllowed","reason":"Only PUT is supported at this URL."}"""u8);
            return ValueTask.FromResult(true);
        }

        try
        {
            using var doc = JsonDocument.Parse(context.Request.InputStream);
            string username;
            string password;

            // Each property must be present, be a JSON string and be non-empty; the assignment
            // inside the condition captures the value only when the earlier checks pass.
            if (!doc.RootElement.TryGetProperty("name", out JsonElement nameEle) || nameEle.ValueKind != JsonValueKind.String || string.IsNullOrEmpty(username = nameEle.GetString()))
                throw new HttpException(400, "Missing required property: name");

            if (!doc.RootElement.TryGetProperty("password", out JsonElement passEle) || passEle.ValueKind != JsonValueKind.String || string.IsNullOrEmpty(password = passEle.GetString()))
                throw new HttpException(400, "Missing required property: password");

            // For "api", in any letter case, the password goes to WebApiContext.CreateFromKey as
            // an API key. Its return value is not used, and no WebSecurity user lookup is made.
            if (string.Equals(username, "api", StringComparison.OrdinalIgnoreCase))
            {
                WebApiContext.CreateFromKey(context, password, true);
            }
            else if (WebSecurity.GetUser(username, password) is null)
            {
                throw new HttpException(403, "The specified login is not valid.");
            }

            context.Response.StatusCode = 201;
            using (var writer = new Utf8JsonWriter(context.Response.OutputStream))
            {
                writer.WriteStartObject();
                if (string.Equals(username, "api", StringComparison.OrdinalIgnoreCase))
                {
                    writer.WriteString("token", password);
                }
                else
                {
                    var payload = username + ":" + password;
                    // The token for a named user is "name:password" encoded as UTF-8, passed
                    // through EncryptionKey.Protect, then written as base64. With "bob" and "pw",
                    // the protected input is the bytes of "bob:pw".
                    writer.WriteBase64String("token", EncryptionKey.Protect(PrivobexLib.UTF8Encoding.GetBytes(payload)));
                }
                // "ok" is written as the string "true", not a JSON boolean.
                writer.WriteString("ok", "true");
                writer.WriteEndObject();
            }
        }
        catch (HttpException ex)
        {
            // ClearContent drops any partial output before the error body is written. The error
            // name comes from the status code, so 403 gives "Forbidden" and 400 gives
            // "BadRequest".
            context.Response.StatusCode = ex.HttpCode;
            context.Response.ClearContent();

            using var writer = new Utf8JsonWriter(context.Response.OutputStream);
            writer.WriteStartObject();
            writer.WriteString("error", ((System.Net.HttpStatusCode)ex.HttpCode).ToString());
            writer.WriteString("reason", ex.Message);
            writer.WriteEndObject();
        }
        catch (Exception ex)
        {
            // Other exceptions, such as a body that is not valid JSON, become a 500 with the
            // exception message as the reason.
            context.Response.StatusCode = 500;
            context.Response.ClearContent();

            using var writer = new Utf8JsonWriter(context.Response.OutputStream);
            writer.WriteStartObject();
            writer.WriteString("error", System.Net.HttpStatusCode.InternalServerError.ToString());
            writer.WriteString("reason", ex.Message);
            writer.WriteEndObject();
        }

        return ValueTask.FromResult(true);
    }
}

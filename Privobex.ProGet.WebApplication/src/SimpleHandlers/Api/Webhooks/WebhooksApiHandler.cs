/*
 * Serves the webhook management endpoints under /api/webhooks/, choosing list, delete, create or
 * edit by the exact request path. Every request first needs an API key that allows webhook
 * management. Create and edit deserialize a WebhookJsonObject from the body and pass it through
 * ValidateWebhookObjectAsync, which also resolves its feed. They then write it with one
 * create-or-update call inside a transaction, passing a null id to create and the existing id to
 * edit. Headers are turned back into stored bytes by GetHeadersBytes, in a form that the header
 * parser in WebhookJsonObject reads back.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Privobex.Data;
using Privobex.ProGet.Data;
using Privobex.ProGet.Data.Domains;
using Privobex.ProGet.Data.Tables;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Handlers.Api;
using Newtonsoft.Json;

namespace Privobex.ProGet.WebApplication.SimpleHandlers.Api.Webhooks
{
    [PageFree.RegexUrl(@"/api/webhooks/", ".*")]
    internal sealed class WebhooksApiHandler : ProGetApiKeySecuredHandler
    {
        protected override async Task ProcessRequestAsync(AhHttpContext context, LoggedResponseStream output, WebApiContext apiContext)
        {
            // A missing key is refused before the permission check, so each case gets its own 403
            // message.
            if (apiContext.KeyData == null)
                throw new HttpException(403, "An API key is required to manage webhooks.");

            if (!apiContext.CanManageWebhooks())
                throw new HttpException(403, "The specified API key does not permit access to the Webhooks API.");

            if (string.Equals("/api/webhooks/list", context.Request.Url.AbsolutePath, StringComparison.Ordinal))
            {
                EnsureMethod(context, "GET");

                int? feedId = AH.ParseInt(context.Request["feedId"]);

                var webhooks = await DB.Webhooks_GetWebhooksAsync(feedId);
                // Rows are kept only when their feed equals the query value. With no feedId
                // parameter both sides are null, so only webhooks without a feed are listed.
                // Results are ordered by id.
                var values = from h in webhooks
                             where h.Feed_Id == feedId
                             orderby h.Webhook_Id
                             select new WebhookJsonObject(h);

                context.Response.ContentType = "application/json";
                // The writer leaves the output stream open when it is disposed, and the projection
                // runs while the serializer writes the JSON array.
                using (var writer = new StreamWriter(output, PrivobexLib.UTF8Encoding, 4096, true))
                using (var json = new JsonTextWriter(writer))
                    new JsonSerializer().Serialize(json, values);
            }
            else if (string.Equals("/api/webhooks/delete", context.Request.Url.AbsolutePath, StringComparison.OrdinalIgnoreCase))
            {
                EnsureMethod(context, "POST", "DELETE");

                // A missing or non-numeric id is rejected with 400 before anything is deleted.
                if (!int.TryParse(context.Request["id"], out var id))
                    throw new HttpException(400, "Invalid value for \"id\" parameter.");

                await DB.Webhooks_DeleteWebhookAsync(id);
            }
            else if (string.Equals("/api/webhooks/create", context.Request.Url.AbsolutePath, StringComparison.OrdinalIgnoreCase))
            {
                EnsureMethod(context, "PUT", "POST");

                WebhookJsonObject webhook;
                using (var stdin = new StreamReader(context.Request.InputStream, PrivobexLib.UTF8Encoding))
                using (var json = new JsonTextReader(stdin))
                    webhook = new JsonSerializer().Deserialize<WebhookJsonObject>(json);

                using (var db = new DB.Context())
                {
                    // Validation, including the feed lookups, shares this transaction with the
                    // write, and the commit is reached only when neither throws.
                    db.BeginTransaction();

                    int? feedId = await ValidateWebhookObjectAsync(webhook, db);
                    // A null final argument asks for a new webhook, and the returned id becomes
                    // the body of the 201 response. Missing content is stored as an empty byte
                    // array.
                    int webhookId = (await db.Webhooks_CreateOrUpdateWebhookAsync(
                        feedId,
                        AH.NullIf(webhook.Name, string.Empty),
                        webhook.Event,
                        webhook.Url,
                        webhook.Payload.Method,
                        AH.NullIf(webhook.Condition, string.Empty),
                        GetHeadersBytes(webhook.Payload.Headers),
                        PrivobexLib.UTF8Encoding.GetBytes(webhook.Payload.Content ?? string.Empty),
                        (YNIndicator)(webhook.Active ?? true),
                        null
                    )).Value;

                    db.CommitTransaction();

                    context.Response.StatusCode = 201;
                    context.Response.ContentType = "application/json";
                    context.Response.Write(webhookId.ToString());
                }
            }
            else if (string.Equals("/api/webhooks/edit", context.Request.Url.AbsolutePath, StringComparison.OrdinalIgnoreCase))
            {
                EnsureMethod(context, "PUT", "POST", "PATCH");

                WebhookJsonObject webhook;
                using (var stdin = new StreamReader(context.Request.InputStream, PrivobexLib.UTF8Encoding))
                using (var json = new JsonTextReader(stdin))
                    webhook = new JsonSerializer().Deserialize<WebhookJsonObject>(json);

                // This is checked here as well as in validation because the id fallback below
                // reads webhook.Id.
                if (webhook == null)
                    throw new HttpException(400, "Expected webhook object in request.");

                // The query-string id wins over the body's id. For example, ?id=7 with a body id
                // of 9 edits webhook 7.
                int? webhookId = AH.ParseInt(context.Request.QueryString["id"]) ?? webhook.Id ?? throw new HttpException(400, "Missing webhook ID. Specify either id= in the query string or the id property in the webhook object.");

                using (var db = new DB.Context())
                {
                    db.BeginTransaction();

                    // All webhooks are loaded and scanned for the id, so an unknown id ends with
                    // 404 before any write.
                    var origWebhook = (await db.Webhooks_GetWebhooksAsync(null)).FirstOrDefault(h => h.Webhook_Id == webhookId) 
                                        ?? throw new HttpException(404, $"Webhook #{webhookId} not found. To create a new webhook use the Create Webhook endpoint.");

                    int? feedId = await ValidateWebhookObjectAsync(webhook, db);
                    await db.Webhooks_CreateOrUpdateWebhookAsync(
                        feedId,
                        AH.NullIf(webhook.Name, string.Empty),
                        webhook.Event,
                        webhook.Url,
                        webhook.Payload.Method,
                        AH.NullIf(webhook.Condition, string.Empty),
                        GetHeadersBytes(webhook.Payload.Headers),
                        PrivobexLib.UTF8Encoding.GetBytes(webhook.Payload.Content ?? string.Empty),
                        (YNIndicator)(webhook.Active ?? true),
                        webhookId
                    );

                    db.CommitTransaction();
                }
            }
            else
            {
                throw new HttpException(404, "Invalid API endpoint URL.");
            }
        }

        /// <summary>
        /// Rejects a missing object, a blank url, a missing payload, or a method outside
        /// HttpMethods.GetValues(), each with 400. It then resolves the feed: feedId takes
        /// precedence when given, and feedName is consulted only without it. A given value that
        /// matches no feed is a 400, and when neither is given the result is null.
        /// </summary>
        private static async Task<int?> ValidateWebhookObjectAsync(WebhookJsonObject webhook, DB.Context db)
        {
            if (webhook == null)
                throw new HttpException(400, "Expected webhook object in request.");

            if (string.IsNullOrWhiteSpace(webhook.Url))
                throw new HttpException(400, "Missing required value for \"url\" property.");

            if (webhook.Payload == null)
                throw new HttpException(400, "Missing required object for \"payload\" property.");

            if (!HttpMethods.GetValues().Contains(webhook.Payload.Method))
                throw new HttpException(400, "Invalid value for \"method\" property of \"payload\" object.");

            int? feedId = null;
            if (webhook.FeedId != null)
            {
                var feed = await db.Feeds_GetFeedAsync(webhook.FeedId, null);
                feedId = feed?.Feed_Id ?? throw new HttpException(400, "Invalid \"feedId\" property. Feed not found.");
            }
            else if (!string.IsNullOrWhiteSpace(webhook.FeedName))
            {
                var feed = await db.Feeds_GetFeedAsync(null, webhook.FeedName);
                feedId = feed?.Feed_Id ?? throw new HttpException(400, "Invalid \"feedName\" property. Feed not found.");
            }

            return feedId;
        }

        /// <summary>
        /// Writes one Key=Value line per header, joined by the platform newline; the header parser
        /// in WebhookJsonObject splits on \r?\n and so reads either form. No headers gives an empty
        /// array.
        /// </summary>
        private static byte[] GetHeadersBytes(Dictionary<string, string> headers)
        {
            if (headers == null)
                return new byte[0];

            return PrivobexLib.UTF8Encoding.GetBytes(string.Join(Environment.NewLine, headers.Select(h => h.Key + "=" + h.Value)));
        }
    }
}

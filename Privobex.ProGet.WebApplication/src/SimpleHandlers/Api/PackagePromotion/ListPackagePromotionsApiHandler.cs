/*
 * Serves a GET endpoint that lists package promotions as JSON, narrowed by optional query-string
 * filters for package, group, source feed, target feed and version. Database rows are kept only
 * when the caller may view promotions on both feeds, then grouped per package version. If rows
 * existed but all were hidden, the request fails with 401 or 403; otherwise the groups are
 * streamed as a JSON array, each with a nested promotions array.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Privobex.ProGet.Data;
using Privobex.ProGet.Data.Tables;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Handlers.Api;
using Newtonsoft.Json;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.SimpleHandlers.Api.PackagePromotion
{
    [CanonicalUrl("/api/promotions/list")]
    internal sealed class ListPackagePromotionsApiHandler : ProGetApiKeySecuredHandler
    {
        protected override Task ProcessRequestAsync(AhHttpContext context, Stream output, WebApiContext apiContext)
        {
            StandardApiHandler.EnsureMethod(context, "GET");

            context.Response.ContentType = "application/json";

            var data = DB.Context.Default.Packages_GetPackagePromotions(
                AH.NullIf(context.Request.QueryString["packageName"], string.Empty),
                AH.NullIf(context.Request.QueryString["groupName"], string.Empty),
                AH.NullIf(context.Request.QueryString["fromFeed"], string.Empty),
                AH.NullIf(context.Request.QueryString["toFeed"], string.Empty),
                AH.NullIf(context.Request.QueryString["version"], string.Empty)
            );

            var feedAccess = new Dictionary<int, bool>();
            // Memoizes CanViewPromotions per feed id, so promotions that all move from feed 1 to
            // feed 2 cost two permission checks no matter how many rows there are.
            bool feedHasAccess(int feedId)
            {
                if (!feedAccess.ContainsKey(feedId))
                    feedAccess[feedId] = apiContext.CanViewPromotions(feedId);

                return feedAccess[feedId];
            };

            // ToList forces the lazy query here, which fills feedAccess before the check below;
            // the && means the target feed is not checked when the source feed is denied. Rows
            // sharing name, group and version form one entry, and the first row supplies the
            // package-level fields.
            var entries =
                (from p in data
                 where feedHasAccess(p.From_Feed_Id) && feedHasAccess(p.To_Feed_Id)
                 group p by (p.Package_Name, p.Group_Name, p.Version_Text) into g
                 select (PackageInfo: g.First(), Promotions: g))
                 .ToList();

            // feedAccess is non-empty only if the database returned at least one row, so an empty
            // result still yields an empty array, while rows that were all filtered out become an
            // error.
            if (entries.Count == 0 && feedAccess.Count > 0)
            {
                // A caller without key data gets 401 with a Basic challenge; a caller with a key
                // gets 403.
                if (apiContext.KeyData == null)
                {
                    context.Response.AddHeader("WWW-Authenticate", "Basic realm=\"ProGet\"");
                    throw new HttpException(401, new SecuredTaskDeniedException(SecuredTasks.AccessFeedRecords, apiContext.UsernameForDownloadRecords).Message);
                }
                else
                {
                    throw new HttpException(403, "The specified API key does not permit access to Package Promotions API.");
                }
            }

            // leaveOpen keeps the output stream usable after both writers are disposed when the
            // method returns.
            using (var writer = new StreamWriter(output, PrivobexLib.UTF8Encoding, 4096, true))
            using (var json = new JsonTextWriter(writer))
            {
                json.WriteStartArray();

                foreach (var e in entries)
                {
                    json.WriteStartObject();

                    json.WritePropertyName("packageName");
                    json.WriteValue(e.PackageInfo.Package_Name);

                    // Optional fields such as groupName and comments are omitted rather than
                    // written as null.
                    if (e.PackageInfo.Group_Name != null)
                    {
                        json.WritePropertyName("groupName");
                        json.WriteValue(e.PackageInfo.Group_Name);
                    }

                    json.WritePropertyName("packageType");
                    // The package type comes from the first row's source feed type, lowercased.
                    json.WriteValue(e.PackageInfo.From_FeedType_Name.ToLower());

                    json.WritePropertyName("version");
                    json.WriteValue(e.PackageInfo.Version_Text);

                    json.WritePropertyName("promotions");
                    json.WriteStartArray();

                    foreach (var p in e.Promotions)
                    {
                        json.WriteStartObject();
                        json.WritePropertyName("fromFeed");
                        json.WriteValue(p.From_Feed_Name);
                        json.WritePropertyName("toFeed");
                        json.WriteValue(p.To_Feed_Name);
                        json.WritePropertyName("date");
                        json.WriteValue(p.Promoted_Date);
                        json.WritePropertyName("user");
                        json.WriteValue(p.PromotedBy_User_Name);
                        if (p.Comments_Text != null)
                        {
                            json.WritePropertyName("comments");
                            json.WriteValue(p.Comments_Text);
                        }
                        json.WritePropertyName("id");
                        json.WriteValue(p.PackagePromotion_Id);

                        json.WriteEndObject();
                    }

                    json.WriteEndArray();
                    json.WriteEndObject();
                }

                json.WriteEndArray();

                return Task.CompletedTask;
            }
        }
    }
}

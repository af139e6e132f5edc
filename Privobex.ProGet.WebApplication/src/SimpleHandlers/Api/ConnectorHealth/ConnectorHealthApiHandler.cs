/*
 * Serves a JSON view of connector health over HTTP, either every connector or only the one whose
 * id follows the route. A request first passes a permission check. The optional id and an indent
 * flag are then read from the URL, and ListAllConnectorsAsync loads all connectors, maps each
 * through ConnectorHealthModel and serializes the result straight into the response stream.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Web;
using Privobex.Data;
using Privobex.Diagnostics;
using Privobex.ProGet.Data.Tables;
using Privobex.ProGet.Net;
using Privobex.ProGet.WebApplication.Security;
using Privobex.ProGet.WebApplication.SimpleHandlers.Api.ConnectorHealth.Models;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Handlers;
using Privobex.Web.PageFree;
using Newtonsoft.Json;
using static Privobex.ProGet.Data.DB;

namespace Privobex.ProGet.WebApplication.SimpleHandlers.Api.ConnectorHealth
{
    [RegexUrl(RegexPattern, "(/.*)?")]
    internal sealed class ConnectorHealthApiHandler : ProGetApiKeySecuredHandler
    {
        private const string RegexPattern = "/api/connector-health";

        protected override async Task ProcessRequestAsync(AhHttpContext context, LoggedResponseStream output, WebApiContext apiContext)
        {
            // Callers without the right get 401 with a Basic challenge when no API key was
            // recognized, so a client can retry with credentials, and 403 when a key was given but
            // lacks the permission.
            if (!apiContext.CanViewConnectorHealth())
            {
                if (apiContext.KeyData == null)
                {
                    context.Response.AddHeader("WWW-Authenticate", @"Basic realm=""ProGet""");
                    throw new HttpException(401, new SecuredTaskDeniedException(ProGetSecuredTask.GetConnectorHealth, apiContext.UsernameForDownloadRecords).Message);
                }
                else
                {
                    throw new HttpException(403, "The specified userAPI key does not have the proper permissions to perform this action.");
                }
            }

            // Whatever follows the route is the id: for "/api/connector-health/7" the substring is
            // "/7", and trimming the slash leaves "7".
            var connectorId = AH.ParseInt(context.Request.Url.AbsolutePath.Substring(RegexPattern.Length).TrimStart('/'));
            var indent = string.Equals(context.Request.QueryString["indent"], "true", StringComparison.OrdinalIgnoreCase);

            context.Request.InputStream.Position = 0;

            context.Response.ContentType = "application/json";


            // leaveOpen set to true keeps the response stream usable after the writers around it
            // are disposed.
            using (var db = new Context())
            using (var writer = new StreamWriter(output, PrivobexLib.UTF8Encoding, 4096, true))
            using (var jsonWriter = new JsonTextWriter(writer)
            {
                Formatting = indent ? Formatting.Indented : Formatting.None
            })
            {
                await ListAllConnectorsAsync(db, jsonWriter, connectorId);
            }
        }

        private static async Task ListAllConnectorsAsync(Context db, JsonWriter jsonWriter, int? connectorId)
        {
            var data = await db.Connectors_GetConnectorsAsync();

            if (connectorId is null)
            {
                var model = data.Select(x => new ConnectorHealthModel(x));
                new JsonSerializer().Serialize(jsonWriter, model);
            }
            else
            {
                // An id that matches no connector makes FirstOrDefault return null, which is
                // written as a JSON null rather than an error status.
                var model = data.Select(x => new ConnectorHealthModel(x)).FirstOrDefault(f => f.Id == connectorId);
                new JsonSerializer().Serialize(jsonWriter, model);
            }

        }
    }
}

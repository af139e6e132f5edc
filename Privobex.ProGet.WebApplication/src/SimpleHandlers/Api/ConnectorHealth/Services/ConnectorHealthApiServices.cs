/*
 * Fetches all connectors from the database, wraps each in a ConnectorHealthModel and writes the
 * result as JSON through the shared ApiServices writer. When entryId is null or empty it writes
 * the whole list. Otherwise it writes only the connector whose Id matches.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using static Privobex.ProGet.Data.DB;
using Privobex.ProGet.WebApplication.SimpleHandlers.Api.ConnectorHealth.Models;
using Newtonsoft.Json;

namespace Privobex.ProGet.WebApplication.SimpleHandlers.Api.ConnectorHealth.Services
{
    public class ConnectorHealthApiServices
    {
        private readonly Api.Services.ApiServices _apiServices = new Api.Services.ApiServices();
        public async Task ListAllConnectorsAsync(Context db, JsonWriter jsonWriter, string entryId)
        {
            var output = await db.Connectors_GetConnectorsAsync();

            if (string.IsNullOrEmpty(entryId))
            {
                var listConnectors = output.Select(x => new ConnectorHealthModel(x));
                this._apiServices.WriteJsonOutput(jsonWriter, listConnectors);
            }

            if (!string.IsNullOrEmpty(entryId))
            {
                // entryId must parse as an int, or int.Parse throws. If no connector has that Id,
                // FirstOrDefault returns null, and null is what gets passed to WriteJsonOutput.
                var entry = output.Select(x => new ConnectorHealthModel(x)).FirstOrDefault(f => f.Id == int.Parse(entryId));
                this._apiServices.WriteJsonOutput(jsonWriter, entry);
            }
        }
    }
}

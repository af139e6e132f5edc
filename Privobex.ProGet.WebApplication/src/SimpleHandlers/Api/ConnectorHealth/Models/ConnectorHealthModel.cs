/*
 * Shapes one connector row into the object the health endpoint serializes, turning its status code
 * into a readable state and its last test time into a UTC offset.
 */
using System;
using Privobex.Data;
using Privobex.ProGet.Data.Tables;
using Newtonsoft.Json;

namespace Privobex.ProGet.WebApplication.SimpleHandlers.Api.ConnectorHealth.Models
{
    /// <summary>
    /// Null properties, such as LastChecked for a connector never tested, are left out of the JSON.
    /// </summary>
    [JsonObject(ItemNullValueHandling = NullValueHandling.Ignore)]
    internal sealed class ConnectorHealthModel
    {
        public ConnectorHealthModel()
        {
        }

        public ConnectorHealthModel(Connectors x)
        {
            Id = x.Connector_Id;
            Name = x.Connector_Name;
            Url = x.Connector_Url;
            // Only "H" and "E" are recognized, and any other code, including null, reports
            // "Unknown".
            State = x.Status_Code == "H"
                ? "Healthy"
                : x.Status_Code == "E"
                    ? "Error"
                    : "Unknown";
            // The stored time is taken as UTC, so the DateTimeOffset carries a zero offset instead
            // of the server's local one.
            LastChecked = x.LastTest_Date == null
                ? null
                : new DateTimeOffset(x.LastTest_Date.Value.SetKind(DateTimeKind.Utc));
        }

        public int Id { get; set; }
        public string Name { get; set; }
        public string Url { get; set; }
        public string State { get; set; }
        public string ErrorMessage { get; set; }
        public DateTimeOffset? LastChecked { get; set; }
    }
}

/*
 * Carries a connector's settings between the JSON API and a Connectors row. One constructor
 * flattens a stored row and its parsed XML configuration into API fields. FromRequest fills the
 * model from a request body with Newtonsoft.Json, using the JsonProperty names declared below.
 */
using System.Text;
using Privobex.Data;
using Privobex.IO;
using Privobex.ProGet.Data.Tables;
using Privobex.ProGet.Feeds;
using Privobex.Serialization;
using Privobex.Web;
using Privobex.Web.PageFree;
using Newtonsoft.Json;

namespace Privobex.ProGet.WebApplication.SimpleHandlers.Api.FeedManagement.Models;

internal sealed class ConnectorModel : CommonInput
{
    public ConnectorModel()
    {
    }

    public ConnectorModel(Connectors s)
    {
        var connectConfig = ConnectorConfig.FromXml(s.ConnectorConfiguration_Xml);
        this.Name = s.Connector_Name;
        this.Url = s.Connector_Url;
        this.FeedType = FeedModel.ToApiFeedName(s.FeedType_Name);
        this.Timeout = connectConfig.Timeout;
        this.MetadataCached = connectConfig.MetadataCacheEnabled;
        // Cache minutes and count fall back to 30 and 100 only when caching is enabled. When
        // caching is disabled, both are null; for example, a disabled cache with 60 stored minutes
        // still reports null.
        this.MetadataCacheMinutes = connectConfig.MetadataCacheEnabled ? connectConfig.MetadataCacheMinutes ?? 30 : null;
        this.MetadataCacheCount = connectConfig.MetadataCacheEnabled ? connectConfig.MetadataCacheEntryCount ?? 100 : null;
        // Password is not filled from the row, so a model built here serializes without a password
        // key, since DefaultValueHandling.Ignore skips null.
        this.UserName = connectConfig.UserName;
        this.Filters = connectConfig.GetRawFilters().ToArray();
    }

    [JsonProperty("name")]
    public string? Name { get; set; }
    [JsonProperty("url")]
    public string? Url { get; set; }
    [JsonProperty("feedType")]
    public string? FeedType { get; set; }

    [JsonProperty("timeout", DefaultValueHandling = DefaultValueHandling.Ignore)]
    public int? Timeout { get; set; }

    [JsonProperty("metadataCacheEnabled")]
    public bool? MetadataCached { get; set; }
    [JsonProperty("metadataCacheMinutes")]
    public int? MetadataCacheMinutes { get; set; }

    [JsonProperty("metadataCacheCount")]
    public int? MetadataCacheCount { get; set; }

    [JsonProperty("username", DefaultValueHandling = DefaultValueHandling.Ignore)]
    public string? UserName { get; set; }

    [JsonProperty("password", DefaultValueHandling = DefaultValueHandling.Ignore)]
    public string? Password { get; set; }

    [JsonProperty("filters", DefaultValueHandling = DefaultValueHandling.Ignore)]
    public string[]? Filters { get; set; }

    public static ConnectorModel FromRequest(AhHttpRequest request)
    {
        ConnectorModel model;
        // UndisposableStream stops the disposal of the reader from closing the request stream.
        using (var reader = new JsonTextReader(new StreamReader(new UndisposableStream(request.InputStream), PrivobexLib.UTF8Encoding)))
        {
            model = new JsonSerializer().Deserialize<ConnectorModel>(reader);
        }

        // Rewinding a seekable stream lets later code read the same body again. A non-seekable
        // stream is left consumed.
        if (request.InputStream.CanSeek)
            request.InputStream.Position = 0;

        return model;
    }
}

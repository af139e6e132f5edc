using Privobex.Data;
using Privobex.IO;
using Privobex.ProGet.Data.Tables;
using Privobex.ProGet.Feeds;
using Privobex.Web;
using Newtonsoft.Json;

namespace Privobex.ProGet.WebApplication.SimpleHandlers.Api.FeedManagement.Models;

/// <summary>
/// Models a connector response.
/// </summary>
internal sealed class ConnectorModel : CommonInput
{
    /// <summary>
    /// Initializes a new instance of the <see cref="ConnectorModel"/> class.
    /// </summary>
    /// <remarks>
    /// Required for deserialization.
    /// </remarks>
    public ConnectorModel()
    {
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="ConnectorModel"/> class.
    /// </summary>
    /// <param name="source">Table containing source information.</param>
    public ConnectorModel(Connectors source)
    {
        // Settings that have no column of their own (timeout, caching, credentials, filters) are
        // read from the connector's XML configuration.
        var config = ConnectorConfig.FromXml(source.ConnectorConfiguration_Xml);

        this.Name = source.Connector_Name;
        this.Url = source.Connector_Url;
        this.FeedType = FeedModel.ToApiFeedName(source.FeedType_Name);
        this.Timeout = config.Timeout;
        this.MetadataCached = config.MetadataCacheEnabled;
        // The cache values are present only when caching is on. A missing value falls back to 30
        // minutes or 100 entries; when caching is off, both are null.
        this.MetadataCacheMinutes = config.MetadataCacheEnabled ? (config.MetadataCacheMinutes ?? 30) : null;
        this.MetadataCacheCount = config.MetadataCacheEnabled ? (config.MetadataCacheEntryCount ?? 100) : null;
        this.UserName = config.UserName;
        // Password is never filled from stored data, so a response built this way never includes
        // it.
        this.Filters = config.GetRawFilters().ToArray();
    }

    /// <summary>
    /// Gets the connector name.
    /// </summary>
    [JsonProperty("name")]
    public string? Name { get; set; }

    /// <summary>
    /// Gets the URL of the package source.
    /// </summary>
    [JsonProperty("url")]
    public string? Url { get; set; }

    /// <summary>
    /// Gets the feed type.
    /// </summary>
    [JsonProperty("feedType")]
    public string? FeedType { get; set; }

    /// <summary>
    /// Gets the timeout.
    /// </summary>
    [JsonProperty("timeout", DefaultValueHandling = DefaultValueHandling.IgnoreAndPopulate)]
    public int? Timeout { get; set; }

    /// <summary>
    /// Gets a flag indicating whether or not caching is enabled.
    /// </summary>
    [JsonProperty("metadataCacheEnabled")]
    public bool? MetadataCached { get; set; }

    /// <summary>
    /// Gets the timeout in minutes.
    /// </summary>
    [JsonProperty("metadataCacheMinutes")]
    public int? MetadataCacheMinutes { get; set; }

    /// <summary>
    /// Gets the cache count.
    /// </summary>
    [JsonProperty("metadataCacheCount")]
    public int? MetadataCacheCount { get; set; }

    /// <summary>
    /// Gets the user name.
    /// </summary>
    [JsonProperty("username", DefaultValueHandling = DefaultValueHandling.IgnoreAndPopulate)]
    public string? UserName { get; set; }

    /// <summary>
    /// Gets the password.
    /// </summary>
    [JsonProperty("password", DefaultValueHandling = DefaultValueHandling.IgnoreAndPopulate)]
    public string? Password { get; set; }

    /// <summary>
    /// Gets a list of package filters, if applicable.
    /// </summary>
    [JsonProperty("filters", DefaultValueHandling = DefaultValueHandling.IgnoreAndPopulate)]
    public string[]? Filters { get; set; }

    /// <summary>
    /// Reads a "ConnectorModel" object from an <see cref="AhHttpRequest"/>.
    /// </summary>
    /// <param name="request">Request to read from.</param>
    /// <returns>Connector instance.</returns>
    public static ConnectorModel? FromRequest(AhHttpRequest request)
    {
        ConnectorModel? input;

        // UndisposableStream keeps disposal of the reader from closing the request's input stream,
        // so the body can still be read after this.
        using (var reader = new JsonTextReader(new StreamReader(new UndisposableStream(request.InputStream), PrivobexLib.UTF8Encoding)))
        {
            var serializer = new JsonSerializer();
            input = serializer.Deserialize<ConnectorModel>(reader);
        }

        // Rewinds the stream so later code can read the same body again. A stream that can't seek
        // stays at the end.
        if (request.InputStream.CanSeek)
            request.InputStream.Position = 0;

        // Null when the body is the JSON literal null or contains no JSON value.
        return input;
    }
}

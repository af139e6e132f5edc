using System.Text.Json.Serialization;

namespace Privobex.ProGet.Feeds.Pypi;

/// <summary>
/// Source-generated serialization of the Warehouse JSON API documents (/pypi/&lt;project&gt;/json).
/// </summary>
[JsonSerializable(typeof(WarehouseProjectResponse))]
internal sealed partial class WarehouseJsonContext : JsonSerializerContext;

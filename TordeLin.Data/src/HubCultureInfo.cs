#nullable enable

namespace TordeLin.Data;

/// <summary>
/// A language the hub offers in its configuration dialog, by culture name (e.g. "en-US").
/// </summary>
public sealed record HubCultureInfo(string Name);

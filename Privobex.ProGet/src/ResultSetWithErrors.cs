#nullable enable

namespace Privobex.ProGet;

/// <summary>
/// Results gathered from several sources, with a message for each source that could not be read.
/// </summary>
public sealed record ResultSetWithErrors<T>(IEnumerable<T> Results, IReadOnlyList<string> Errors);

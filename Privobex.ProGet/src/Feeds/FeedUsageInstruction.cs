namespace Privobex.ProGet.Feeds;

/// <summary>
/// Defines how a package should be consumed from a feed.
/// </summary>
public sealed class FeedUsageInstruction
{
    /// <summary>
    /// Gets or sets the file extension this instruction applies to.
    /// </summary>
    public string? Id { get; set; }
    /// <summary>
    /// Gets or sets the friendly extension name e.g. ".NET Assembly".
    /// </summary>
    public string? Name { get; set; }
    /// <summary>
    /// Gets or sets an Privobex DSL instruction to execute when consuming the package.
    /// </summary>
    public string? Instruction { get; set; }
    /// <summary>
    /// Gets or sets a value indicating whether the instruction is custom-defined instead of built in.
    /// </summary>
    public bool IsCustom { get; set; }
}

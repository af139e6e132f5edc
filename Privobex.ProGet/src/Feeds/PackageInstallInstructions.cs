namespace Privobex.ProGet.Feeds;

/// <summary>
/// Defines installation instructions for a package.
/// </summary>
public sealed class PackageInstallInstructions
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
    /// Gets or sets an Privobex DSL instruction to execute when installing the package.
    /// </summary>
    public string? Instruction { get; set; }
    /// <summary>
    /// Gets or sets a value indicating whether the instruction is custom-defined instead of built in.
    /// </summary>
    public bool IsCustom { get; set; }
}

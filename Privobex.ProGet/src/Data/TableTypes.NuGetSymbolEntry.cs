#nullable enable

namespace Privobex.ProGet.Data.TableTypes;

/// <summary>
/// One row of the Symbols_Table argument: a .pdb file in a package, by the signature (GUID) and
/// age a debugger asks for, its file name and the folder in the package that holds it.
/// </summary>
public interface INuGetSymbolEntry
{
    byte[] Symbol_Id { get; }
    int Symbol_Age { get; }
    string SymbolFileName_Text { get; }
    string Package_SymbolFilePath_Text { get; }
}

public sealed class NuGetSymbolEntry : INuGetSymbolEntry
{
    public required byte[] Symbol_Id { get; set; }
    public int Symbol_Age { get; set; }
    public required string SymbolFileName_Text { get; set; }
    public required string Package_SymbolFilePath_Text { get; set; }
}

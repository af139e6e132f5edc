namespace Privobex.ProGet.WebApplication.SimpleHandlers;

/// <summary>
/// The text of a PDB's srcsrv stream, which tells a debugger where to fetch each source file:
/// the ini section (format versions), the variables section (how to build a file's URL) and the
/// source files section (each path as recorded in the PDB, then its "*"-separated VAR2 value).
/// </summary>
internal sealed class SrcSrvIni
{
    public Dictionary<string, string> IniSection { get; } = new(StringComparer.OrdinalIgnoreCase);
    public Dictionary<string, string> VariablesSection { get; } = new(StringComparer.OrdinalIgnoreCase);
    public Dictionary<string, string> SourceFilesSection { get; } = new(StringComparer.OrdinalIgnoreCase);

    public void Save(TextWriter writer)
    {
        writer.WriteLine("SRCSRV: ini ------------------------------------------------");
        foreach (var item in this.IniSection)
            writer.WriteLine($"{item.Key}={item.Value}");

        writer.WriteLine("SRCSRV: variables ------------------------------------------");
        foreach (var item in this.VariablesSection)
            writer.WriteLine($"{item.Key}={item.Value}");

        writer.WriteLine("SRCSRV: source files ---------------------------------------");
        foreach (var item in this.SourceFilesSection)
            writer.WriteLine($"{item.Key}*{item.Value}");

        writer.WriteLine("SRCSRV: end ------------------------------------------------");
    }
}

// Stand-in for the Loupe (Gibraltar) agent: the session that collects what the application
// records, kept in a session file.
using System.Globalization;

namespace Gibraltar.Agent;

public static class Log
{
    private static readonly object syncLock = new();
    private static string? sessionFile;

    public static bool IsSessionStarted => sessionFile != null;
    /// <summary>
    /// The file the current session writes to, or null before a session is started.
    /// </summary>
    public static string? SessionFile => sessionFile;

    /// <summary>
    /// Starts the session of <paramref name="product"/>/<paramref name="application"/>: a new
    /// session file in the Loupe folder of the temporary directory. A started session stays.
    /// </summary>
    public static void StartSession(string product, string application, Version? version)
    {
        lock (syncLock)
        {
            if (sessionFile != null)
                return;

            var folder = Path.Combine(Path.GetTempPath(), "Loupe", product);
            Directory.CreateDirectory(folder);
            var file = Path.Combine(folder, $"{application} {DateTime.UtcNow:yyyyMMdd-HHmmss}.log");
            File.AppendAllText(file, $"{DateTimeOffset.Now:O}\tsession\t{product}\t{application}\t{version}{Environment.NewLine}");
            sessionFile = file;
        }
    }

    /// <summary>
    /// Adds one line of tab-separated fields (line breaks and tabs in them become spaces) to the
    /// session file; nothing without a session.
    /// </summary>
    internal static void Write(IEnumerable<string?> fields)
    {
        lock (syncLock)
        {
            if (sessionFile != null)
                File.AppendAllText(sessionFile, DateTimeOffset.Now.ToString("O", CultureInfo.InvariantCulture) + "\t" + string.Join("\t", fields.Select(f => f?.ReplaceLineEndings(" ").Replace('\t', ' '))) + Environment.NewLine);
        }
    }
}

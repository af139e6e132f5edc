// Stand-in for the maker's ConsoleMan command-line framework: console output helpers.
namespace ConsoleMan;

/// <summary>Text written in its own color by <see cref="CM.WriteLine"/>.</summary>
public readonly record struct TextSpan(string Text, ConsoleColor Color);

public static class CM
{
    /// <summary>Writes an error about an option to standard error, e.g. "Error: --file: File not found".</summary>
    public static void WriteError<TOption>(string message) where TOption : IConsoleOptionBase => WriteError($"{TOption.Name}: {message}");

    public static void WriteError(string message)
    {
        WriteColored(Console.Error, Console.IsErrorRedirected, new TextSpan("Error: " + message, ConsoleColor.Red));
        Console.Error.WriteLine();
    }

    /// <summary>Writes the parts on one line; <see cref="TextSpan"/> parts in their color, others as text.</summary>
    public static void WriteLine(params object[] parts)
    {
        foreach (var part in parts)
        {
            if (part is TextSpan span)
                WriteColored(Console.Out, Console.IsOutputRedirected, span);
            else
                Console.Out.Write(part);
        }

        Console.Out.WriteLine();
    }

    private static void WriteColored(TextWriter writer, bool redirected, TextSpan span)
    {
        if (redirected)
        {
            writer.Write(span.Text);
            return;
        }

        var previous = Console.ForegroundColor;
        Console.ForegroundColor = span.Color;
        writer.Write(span.Text);
        Console.ForegroundColor = previous;
    }
}

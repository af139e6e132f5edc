// Stands in for Privobex.Diagnostics.ConsoleMessenger from the maker's core library: writes each
// log message to the console, errors and warnings to standard error.
namespace Privobex.Diagnostics;

public sealed class ConsoleMessenger : IMessenger
{
    public void Initialize()
    {
    }

    public void Message(IMessage message)
    {
        var text = string.IsNullOrEmpty(message.Category)
            ? $"{message.Level}: {message.Message}"
            : $"{message.Level}: [{message.Category}] {message.Message}";

        if (message.Level >= MessageLevel.Warning)
            Console.Error.WriteLine(text);
        else
            Console.WriteLine(text);
    }

    public void Terminate()
    {
    }
}

// Stands in for the maker's text reader extension (Privobex.IO): copying all remaining text of a
// reader to a writer.
namespace Privobex.IO;

public static class TextReaderExtensions
{
    public static void CopyTo(this TextReader reader, TextWriter writer)
    {
        var buffer = new char[4096];
        int count;
        while ((count = reader.Read(buffer, 0, buffer.Length)) > 0)
            writer.Write(buffer, 0, count);
    }
}

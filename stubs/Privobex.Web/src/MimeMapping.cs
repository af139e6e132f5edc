// Stand-in for the maker's web framework: the content type of a file, guessed from its name.
using Microsoft.AspNetCore.StaticFiles;

namespace Privobex.Web;

public static class MimeMapping
{
    private static readonly FileExtensionContentTypeProvider Provider = new();

    /// <summary>
    /// The content type of the file's extension, or application/octet-stream for an unknown one.
    /// </summary>
    public static string GetMimeMapping(string fileName) => Provider.TryGetContentType(fileName, out var type) ? type : "application/octet-stream";
}

// Stands in for Privobex.IO.FileEx and Privobex.IO.DirectoryEx from the maker's core library:
// file and directory operations that do not fail for what is already so (a missing file to
// delete, an existing directory to create).
namespace Privobex.IO;

public static class FileEx
{
    public static bool Exists(string? path) => File.Exists(path);

    public static void Delete(string path)
    {
        if (File.Exists(path))
        {
            File.SetAttributes(path, FileAttributes.Normal);
            File.Delete(path);
        }
    }

    public static void Move(string source, string destination, bool overwrite) => File.Move(source, destination, overwrite);

    public static void SetLastWriteTime(string path, DateTime lastWriteTimeUtc) => File.SetLastWriteTimeUtc(path, lastWriteTimeUtc);

    public static SlimFileInfo GetInfo(string path)
    {
        var info = new FileInfo(path);
        return new SlimFileInfo(info.FullName, info.LastWriteTimeUtc, info.Length, info.Attributes);
    }
}

public static class DirectoryEx
{
    public static void Create(string? path)
    {
        if (!string.IsNullOrEmpty(path))
            Directory.CreateDirectory(path);
    }

    public static void Move(string source, string destination) => Directory.Move(source, destination);
}

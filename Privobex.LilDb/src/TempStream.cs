namespace Privobex.LilDb;

/// <summary>
/// Seekable scratch stream backed by a temporary file, which is deleted when the stream is closed.
/// </summary>
internal sealed class TempStream : FileStream
{
    public TempStream()
        : base(Path.GetTempFileName(), FileMode.Create, FileAccess.ReadWrite, FileShare.None, 4096, FileOptions.DeleteOnClose)
    {
    }
}

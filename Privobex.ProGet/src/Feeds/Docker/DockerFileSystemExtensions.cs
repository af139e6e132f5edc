/*
 * Extension methods that keep Docker upload files, blobs and manifests on a FileSystem under a
 * fixed layout: "uploads/<id>" for uploads and "<type>/<algorithm>/<hash>" for blobs and
 * manifests. Each public method checks its arguments and builds the path through a
 * GetDockerPathAsync overload, which creates the parent directory only when writing. It then
 * reads, creates or deletes the file. Opens go through TryOpenStreamAsync, which retries failures
 * and turns a missing file into null. The listing methods swallow errors and return whatever they
 * managed to read.
 */
using Privobex.Diagnostics;
using Privobex.Extensibility.FileSystems;

#nullable enable

namespace Privobex.ProGet.Feeds.Docker;

public static class DockerFileSystemExtensions
{
    /// <summary>Opens an upload stream.</summary>
    /// <param name="fileSystem">File system.</param>
    /// <param name="uploadId">Upload ID.</param>
    /// <returns>Opened stream.</returns>
    public static async Task<Stream> OpenDockerUploadAsync(this FileSystem fileSystem, string uploadId)
    {
        if (fileSystem == null)
            throw new ArgumentNullException(nameof(fileSystem));
        if (string.IsNullOrEmpty(uploadId))
            throw new ArgumentNullException(nameof(uploadId));

        // The directory is not created here. If the upload file does not exist, TryOpenStreamAsync
        // yields null and that null is passed straight through as the result.
        return await TryOpenStreamAsync(fileSystem, await GetDockerPathAsync(fileSystem, uploadId, false).ConfigureAwait(false), create: false).ConfigureAwait(false);
    }

    /// <summary>
    /// Writes straight through CreateFileAsync rather than TryOpenStreamAsync, so a failure is not
    /// retried. The copy starts at blobStream's current position.
    /// </summary>
    public static async Task WriteDockerBlobAsync(this FileSystem fileSystem, DockerDigest digest, Stream blobStream)
    {
        if (fileSystem == null)
            throw new ArgumentNullException(nameof(fileSystem));
        if (digest == null)
            throw new ArgumentNullException(nameof(digest));
        if (blobStream == null)
            throw new ArgumentNullException(nameof(blobStream));

        // Passing true makes GetDockerPathAsync create "blobs/<algorithm>" before the file is
        // created inside it.
        using var targetStream = await fileSystem.CreateFileAsync(await GetDockerPathAsync(fileSystem, "blobs", digest, true).ConfigureAwait(false), FileAccessHints.RandomAccess).ConfigureAwait(false);
        await blobStream.CopyToAsync(targetStream).ConfigureAwait(false);
    }

    public static async Task<Stream?> OpenDockerBlobAsync(this FileSystem fileSystem, DockerDigest digest)
    {
        if (fileSystem == null)
            throw new ArgumentNullException(nameof(fileSystem));
        if (digest == null)
            throw new ArgumentNullException(nameof(digest));

        // Yields null when no blob with this digest is stored, and never waits for a retry in that
        // case.
        return await TryOpenStreamAsync(fileSystem, await GetDockerPathAsync(fileSystem, "blobs", digest, false).ConfigureAwait(false), create: false).ConfigureAwait(false);
    }

    public static async Task DeleteDockerBlobAsync(this FileSystem fileSystem, DockerDigest digest)
    {
        if (fileSystem == null)
            throw new ArgumentNullException(nameof(fileSystem));
        if (digest == null)
            throw new ArgumentNullException(nameof(digest));

        // What happens when the file is absent is left to the FileSystem's DeleteFileAsync.
        await fileSystem.DeleteFileAsync(await GetDockerPathAsync(fileSystem, "blobs", digest, false).ConfigureAwait(false)).ConfigureAwait(false);
    }

    public static async Task<IEnumerable<string>> ListDockerUploadsAsync(this FileSystem fileSystem)
    {
        ArgumentNullException.ThrowIfNull(fileSystem, nameof(fileSystem));

        try
        {
            // Only files are kept and only their names are returned, so each entry is an upload ID
            // usable with OpenDockerUploadAsync.
            return await fileSystem.ListContentsAsync("uploads")
                .Where(i => !i.IsDirectory)
                .Select(i => i.Name)
                .ToListAsync()
                .ConfigureAwait(false);
        }
        catch
        {
            // Any failure, including a missing "uploads" directory, gives an empty list instead of
            // an exception.
            return [];
        }
    }

    public static async Task<Stream> CreateDockerManifestAsync(this FileSystem fileSystem, DockerDigest digest)
    {
        if (fileSystem == null)
            throw new ArgumentNullException(nameof(fileSystem));
        if (digest == null)
            throw new ArgumentNullException(nameof(digest));

        // With create set to true, a missing file is not mapped to null. Every failure is retried
        // and, after the last attempt, rethrown, so a successful return always carries a stream.
        return await TryOpenStreamAsync(fileSystem, await GetDockerPathAsync(fileSystem, "manifests", digest, true).ConfigureAwait(false), create: true).ConfigureAwait(false);
    }

    public static async Task<Stream?> OpenDockerManifestAsync(this FileSystem fileSystem, DockerDigest digest)
    {
        if (fileSystem == null)
            throw new ArgumentNullException(nameof(fileSystem));
        if (digest == null)
            throw new ArgumentNullException(nameof(digest));

        return await TryOpenStreamAsync(fileSystem, await GetDockerPathAsync(fileSystem, "manifests", digest, false).ConfigureAwait(false), create: false).ConfigureAwait(false);
    }

    public static async Task DeleteDockerManifestAsync(this FileSystem fileSystem, DockerDigest digest)
    {
        if (fileSystem == null)
            throw new ArgumentNullException(nameof(fileSystem));
        if (digest == null)
            throw new ArgumentNullException(nameof(digest));

        await fileSystem.DeleteFileAsync(await GetDockerPathAsync(fileSystem, "manifests", digest, false).ConfigureAwait(false)).ConfigureAwait(false);
    }

    /// <summary>Gets a list of manifest digests present on the storage medium.</summary>
    /// <param name="fileSystem">File system.</param>
    /// <returns>A list of manifest digests.</returns>
    public static async Task<IEnumerable<DockerDigest>> ListDockerManifestsAsync(this FileSystem fileSystem)
    {
        ArgumentNullException.ThrowIfNull(fileSystem, nameof(fileSystem));

        var results = new List<DockerDigest>();

        try
        {
            // File names under each algorithm directory are bare hashes. The algorithm prefix is
            // added back to rebuild a full digest string such as "sha256:<hash>".
            await foreach (var item in fileSystem.ListContentsAsync("manifests/sha256").ConfigureAwait(false))
            {
                DockerDigest digest;
                try
                {
                    digest = DockerDigest.Parse("sha256:" + item.Name, null);
                }
                catch
                {
                    // Names that do not parse as a digest are skipped, so stray files do not stop
                    // the listing.
                    continue;
                }

                results.Add(digest);
            }
        }
        catch
        {
        }

        // This runs in its own try block, so a missing or unreadable sha256 directory does not
        // prevent tarsum digests from being listed.
        try
        {
            await foreach (var item in fileSystem.ListContentsAsync("manifests/tarsum.v1+sha256").ConfigureAwait(false))
            {
                DockerDigest digest;
                try
                {
                    digest = DockerDigest.Parse("tarsum.v1+sha256:" + item.Name, null);
                }
                catch
                {
                    continue;
                }

                results.Add(digest);
            }
        }
        catch
        {
        }

        return results;
    }

    /// <summary>
    /// Opens fileName for reading, or creates it when create is true. With the default retryCount
    /// of 5, it makes up to five attempts with a 5-second delay between them: four delays, about 20
    /// seconds, before the last exception is rethrown. The callers in this class pass no log, so
    /// nothing is logged for them.
    /// </summary>
    private static async Task<Stream?> TryOpenStreamAsync(FileSystem fileSystem, string fileName, bool create, int retryCount = 5, bool requireSeek = true, ILogSink? log = null)
    {
        var currentAttempt = 0;
        Exception? lastException;

        do
        {
            try
            {
                if (create)
                    return await fileSystem.CreateFileAsync(fileName).ConfigureAwait(false);
                else
                    return await fileSystem.OpenReadAsync(fileName).ConfigureAwait(false);
            }
            catch (FileNotFoundException) when (!create)
            {
                log?.LogDebug($"{fileName} not found.");
                return null;
            }
            catch (Exception ex)
            {
                lastException = ex;
                log?.LogWarning($"Unable to open file {fileName}: {ex}");
                currentAttempt++;
            }

            // No delay follows the final failed attempt, because currentAttempt already equals
            // retryCount then.
            if (currentAttempt < retryCount)
            {
                log?.LogDebug("Failed to open file; will try again after 5 seconds...");
                await Task.Delay(5000).ConfigureAwait(false);
            }

        } while (currentAttempt < retryCount);

        if (lastException != null)
            throw lastException;

        return null;
    }

    private static async Task<string> GetDockerPathAsync(FileSystem fileSystem, string uploadId, bool createDirectory)
    {
        // Only the "uploads" directory itself is ever created; the upload file name is appended
        // afterwards.
        if (createDirectory)
            await fileSystem.CreateDirectoryAsync("uploads").ConfigureAwait(false);

        return "uploads/" + uploadId;
    }

    private static async Task<string> GetDockerPathAsync(FileSystem fileSystem, string type, DockerDigest digest, bool createDirectory)
    {
        // For example, type "blobs" with a sha256 digest gives "blobs/sha256", and the file name
        // is then the digest's hash string.
        var path = type + '/' + digest.Algorithm;
        if (createDirectory)
            await fileSystem.CreateDirectoryAsync(path).ConfigureAwait(false);

        return path + '/' + digest.ToHashString(1000);
    }
}

/*
 * Runs a manual diagnostic against a feed's raw file system. It creates a uniquely named scratch
 * directory, tests basic file operations and then a two-session resumable upload inside it, and
 * finally deletes the directory recursively. Both test methods receive the scratch directory name
 * and build all their paths beneath it. Most failures are logged rather than thrown, so later
 * steps still run after an earlier one fails. Exceptions from the resumable upload test are not
 * caught and propagate, but the finally block still removes the directory first.
 */
using System.Security.Cryptography;
using Privobex.Diagnostics;
using Privobex.Extensibility.FileSystems;
using Privobex.IO;
using Privobex.ProGet.Feeds;
using Privobex.Serialization;

namespace Privobex.ProGet.Executions;

internal sealed class FileSystemTestExecution : ManualExecution
{
    /// <summary>
    /// Persisted with the execution and selects the feed to test; an unknown id throws
    /// ArgumentException before anything is created.
    /// </summary>
    [Persistent]
    public int FeedId { get; set; }

    public override async Task ExecuteAsync(IManualExecutionContext context)
    {
        // The feed is disposed when the method returns; every operation goes through its
        // RawFileSystem directly.
        using var feed = Feed.GetFeed(this.FeedId) ?? throw new ArgumentException("Feed not found.");
        var fs = feed.RawFileSystem;

        var log = context.Log;
        log.LogInformation($"Testing {fs.GetType().Name} FileSystem for feed {feed.FeedName} (id={feed.FeedId})...");

        // The "N" format gives 32 hex digits without hyphens, so each run gets its own directory
        // and concurrent runs don't collide.
        var rootDir = $"pgfsTest_{Guid.NewGuid():N}";
        try
        {
            log.LogInformation("Creating directory " + rootDir + "...");
            await fs.CreateDirectoryAsync(rootDir, context.CancellationToken);
        }
        catch (Exception ex)
        {
            // A failed create is only logged; the tests below still run.
            context.Log.LogError($"Failed to create directory {rootDir}: {ex}");
        }

        try
        {
            await TestFileOperationsAsync(fs, rootDir, context.Log, context.CancellationToken);
            await TestResumableUploadAsync(fs, rootDir, context.Log, context.CancellationToken);
        }
        finally
        {
            // Cleanup runs even when a test throws; the recursive delete removes whatever files
            // the tests left behind.
            try
            {
                log.LogInformation("Deleting directory " + rootDir + "...");
                await fs.DeleteDirectoryAsync(rootDir, recursive: true, context.CancellationToken);
            }
            catch (Exception ex)
            {
                context.Log.LogError($"Failed to delete directory {rootDir}: {ex}");
            }
        }

        log.LogInformation("Test completed.");
    }

    /// <summary>
    /// Writes 1000 random bytes to a new file, checks its reported size, reads it back and compares
    /// bytes, then copies, moves and deletes it. Each step has its own try/catch, so a failure is
    /// logged and the remaining steps still run against the same path.
    /// </summary>
    private static async Task TestFileOperationsAsync(FileSystem fs, string rootDir, ILogSink log, CancellationToken cancellationToken)
    {
        var testData = new byte[1000];
        Random.Shared.NextBytes(testData);
        var testName = $"{rootDir}/pgfsTest_{Guid.NewGuid():N}.tmp";

        Stream? testStream;
        try
        {
            log.LogInformation("Writing small test file " + testName + "...");
            testStream = await fs.CreateFileAsync(testName, FileAccessHints.None, cancellationToken);
            try
            {
                await testStream.WriteAsync(testData, cancellationToken);
            }
            finally
            {
                if (testStream != null)
                    await testStream.DisposeAsync();
            }
        }
        catch (Exception ex)
        {
            log.LogError($"Failed to create test file {testName}: {ex}");
        }

        try
        {
            var finfo = await fs.GetInfoAsync(testName, cancellationToken);
            // A null result means the file was not found; a size other than 1000 also counts as a
            // failure.
            if (finfo == null)
                log.LogError("GetInfo reported test file " + testName + " does not exist.");
            else if (finfo.Size != testData.Length)
                log.LogError($"GetInfo reported incorrect size for {testName} of {finfo.Size} (expected {testData.Length}).");
        }
        catch (Exception ex)
        {
            log.LogError($"Failed to get info for test file {testName}: {ex}");
        }

        try
        {
            log.LogInformation("Opening test file " + testName + "...");
            // A null stream is turned into a FileNotFoundException so the catch below logs it like
            // any other read failure.
            testStream = await fs.OpenReadAsync(testName, FileAccessHints.None, cancellationToken)
                ?? throw new FileNotFoundException("Test file " + testName + " could not be opened because it was not found.");
            try
            {
                var data = new byte[1000];
                // ReadExactlyAsync either fills all 1000 bytes or throws at end of stream, so a
                // short file is reported as an error rather than compared partially.
                await testStream.ReadExactlyAsync(data, cancellationToken);
                if (!testData.AsSpan().SequenceEqual(data))
                    throw new InvalidDataException("Test file failed data validation.");
            }
            finally
            {
                if (testStream != null)
                    await testStream.DisposeAsync();
            }
        }
        catch (Exception ex)
        {
            log.LogError($"Failed to open test file {testName}: {ex}");
        }
        
        // Copy and move targets append "2" and "1000" to the test name, so they stay inside the
        // scratch directory and are removed with it.
        var copyTarget = testName + "2";
        try
        {
            log.LogInformation($"Copying {testName} to {copyTarget}...");
            await fs.CopyFileAsync(testName, copyTarget, false, cancellationToken);
        }
        catch (Exception ex)
        {
            log.LogError($"Copy of {testName} to {copyTarget} failed: {ex}");
        }

        var moveTarget = testName + "1000";
        try
        {
            log.LogInformation($"Moving {testName} to {moveTarget}...");
            await fs.MoveFileAsync(testName, moveTarget, false, cancellationToken);
        }
        catch (Exception ex)
        {
            log.LogError($"Move of {testName} to {moveTarget} failed: {ex}");
        }

        try
        {
            await fs.DeleteFileAsync(testName, cancellationToken);
        }
        catch (Exception ex)
        {
            log.LogError($"Failed to delete test file {testName}: {ex}");
        }
    }

    /// <summary>
    /// Uploads 40 MiB in two sessions, feeding every written chunk to SHA-256 as it goes, then
    /// reads the completed file back and compares hashes. Unlike the file operations test, nothing
    /// here is caught.
    /// </summary>
    private static async Task TestResumableUploadAsync(FileSystem fs, string rootDir, ILogSink log, CancellationToken cancellationToken)
    {
        using var sha256 = SHA256.Create();
        // The buffer is never filled, so every chunk written is 8192 zero bytes.
        var buffer = new byte[8192];
        var bytesWritten = 0L;
        byte[] state;

        var uploadFile = rootDir + "/uploaf1.ahTest";

        log.LogInformation("Beginning resumable upload of " + uploadFile + "...");
        var uploadStream = await fs.BeginResumableUploadAsync(uploadFile, cancellationToken);
        try
        {
            // 10 * 1024 * 1024 = 10485760 bytes, which is exactly 1280 writes of 8192.
            while (bytesWritten < 10 * 1024 * 1024)
            {
                await uploadStream.WriteAsync(buffer, cancellationToken);
                sha256.TransformBlock(buffer, 0, buffer.Length, null, 0);
                bytesWritten += buffer.Length;
            }

            // The state returned by CommitAsync is what ContinueResumableUploadAsync needs to
            // resume; the second commit's state is then handed to CompleteResumableUploadAsync.
            state = await uploadStream.CommitAsync(cancellationToken);
        }
        finally
        {
            if (uploadStream != null)
                await uploadStream.DisposeAsync();
        }

        log.LogInformation("Attempting to resume upload of " + uploadFile + "...");
        uploadStream = await fs.ContinueResumableUploadAsync(uploadFile, state, cancellationToken);
        try
        {
            // bytesWritten carries over from the first session, so this loop adds 3840 more writes
            // to reach 41943040 bytes (40 MiB) in total.
            while (bytesWritten < 4 * 10 * 1024 * 1024)
            {
                await uploadStream.WriteAsync(buffer, cancellationToken);
                sha256.TransformBlock(buffer, 0, buffer.Length, null, 0);
                bytesWritten += buffer.Length;
            }

            state = await uploadStream.CommitAsync(cancellationToken);
        }
        finally
        {
            if (uploadStream != null)
                await uploadStream.DisposeAsync();
        }

        log.LogInformation("Completing upload of " + uploadFile + "...");
        await fs.CompleteResumableUploadAsync(uploadFile, state, cancellationToken);
        // A zero-length final block finalizes the hash over every byte passed to TransformBlock,
        // after which Hash is available.
        sha256.TransformFinalBlock(buffer, 0, 0);

        var expectedHash = sha256.Hash!;
        log.LogInformation("Opening uploaded file " + uploadFile + "...");
        var readStream = await fs.OpenReadAsync(uploadFile, FileAccessHints.RandomAccess, cancellationToken);
        try
        {
            if (readStream == null)
            {
                log.LogError("Resumable upload test file " + uploadFile + " not found.");
                return;
            }

            // Hashing the whole stored file and comparing with the incremental hash checks that
            // both sessions were joined in order with nothing lost.
            var actualHash = await SHA256.HashDataAsync(readStream, cancellationToken);
            if (!actualHash.AsSpan().SequenceEqual(expectedHash))
            {
                log.LogError("Resumable upload test file failed hash validation.");
            }
        }
        finally
        {
            if (readStream != null)
                await readStream.DisposeAsync();
        }

        log.LogInformation("Resumable upload succeeded.");
    }
}

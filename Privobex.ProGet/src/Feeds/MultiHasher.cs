/*
 * Streams data through one or more HashAlgorithm instances in a single pass, optionally copying it
 * to a target stream as it goes. Each method reads from the stream's current position to its end
 * in pooled 81920-byte chunks. It feeds every chunk to every algorithm, then finalizes them all so
 * their Hash property is filled. ComputeHashAsync and CopyAndComputeSHA1HashAsync create their own
 * algorithms, run them through these loops, and return the finished hash bytes.
 */
using System.Buffers;
using System.Security.Cryptography;

namespace Privobex.ProGet.Feeds;

public static class MultiHasher
{
    public static void ComputeHashes(Stream stream, params HashAlgorithm[] algorithms)
    {
        ArgumentNullException.ThrowIfNull(stream, nameof(stream));
        ArgumentNullException.ThrowIfNull(algorithms, nameof(algorithms));

        // A rented array may be longer than requested, and the reads use its full length, so one
        // chunk can exceed 81920 bytes.
        var buffer = ArrayPool<byte>.Shared.Rent(81920);

        try
        {
            while (true)
            {
                // The loop ends only when Read returns zero, which marks the end of the stream;
                // the stream is not rewound first.
                int bytesRead = stream.Read(buffer);
                if (bytesRead <= 0)
                    break;

                // Every algorithm sees the same bytes in order. The output buffer is unused, so
                // null is passed. Any data already fed into an algorithm beforehand stays part of
                // its result.
                foreach (var algorithm in algorithms)
                    algorithm.TransformBlock(buffer, 0, bytesRead, null!, 0);
            }

            // The empty final block completes each hash. For an empty stream the loop never runs,
            // and this still yields the hash of zero bytes.
            for (var i = 0; i < algorithms.Length; i++)
                algorithms[i].TransformFinalBlock(buffer, 0, 0);
        }
        finally
        {
            // The buffer goes back to the pool even when a read or a cancellation throws; the
            // algorithms are then left unfinalized and their Hash is not set.
            ArrayPool<byte>.Shared.Return(buffer);
        }
    }

    public static Task ComputeHashesAsync(Stream stream, params HashAlgorithm[] algorithms) => ComputeHashesAsync(stream, algorithms, default);
    public static async Task ComputeHashesAsync(Stream stream, HashAlgorithm[] algorithms, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(stream, nameof(stream));
        ArgumentNullException.ThrowIfNull(algorithms, nameof(algorithms));

        var buffer = ArrayPool<byte>.Shared.Rent(81920);

        try
        {
            while (true)
            {
                var bytesRead = await stream.ReadAsync(buffer, cancellationToken).ConfigureAwait(false);
                if (bytesRead <= 0)
                    break;

                foreach (var algorithm in algorithms)
                    algorithm.TransformBlock(buffer, 0, bytesRead, null!, 0);
            }

            for (var i = 0; i < algorithms.Length; i++)
                algorithms[i].TransformFinalBlock(buffer, 0, 0);
        }
        finally
        {
            ArrayPool<byte>.Shared.Return(buffer);
        }
    }

    public static Task CopyAndComputeHashesAsync(Stream source, Stream target, params HashAlgorithm[] algorithms)
    {
        return CopyAndComputeHashesAsync(source, target, null, algorithms);
    }

    public static Task CopyAndComputeHashesAsync(Stream source, Stream target, Action<long>? reportProgress, params HashAlgorithm[] algorithms)
    {
        return CopyAndComputeHashesAsync(source, target, reportProgress, algorithms, default);
    }

    public static async Task CopyAndComputeHashesAsync(Stream source, Stream target, Action<long>? reportProgress, HashAlgorithm[] algorithms, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(source, nameof(source));
        ArgumentNullException.ThrowIfNull(target, nameof(target));
        ArgumentNullException.ThrowIfNull(algorithms, nameof(algorithms));

        var buffer = ArrayPool<byte>.Shared.Rent(81920);

        try
        {
            long bytesProcessed = 0; ;

            while (true)
            {
                var bytesRead = await source.ReadAsync(buffer, cancellationToken).ConfigureAwait(false);
                if (bytesRead <= 0)
                    break;

                // Writing comes before progress and hashing, so if the write throws, the failed
                // chunk is neither reported nor hashed.
                await target.WriteAsync(buffer.AsMemory(0, bytesRead), cancellationToken).ConfigureAwait(false);
                bytesProcessed += bytesRead;
                // The progress value is cumulative: reads of 81920 and then 1000 bytes report
                // 81920 and then 82920.
                reportProgress?.Invoke(bytesProcessed);

                foreach (var algorithm in algorithms)
                    algorithm.TransformBlock(buffer, 0, bytesRead, null!, 0);
            };

            for (var i = 0; i < algorithms.Length; i++)
                algorithms[i].TransformFinalBlock(buffer, 0, 0);
        }
        finally
        {
            ArrayPool<byte>.Shared.Return(buffer);
        }
    }

    /// <summary>
    /// The using declarations dispose both algorithms only after the return tuple has read their
    /// Hash values, which ComputeHashesAsync set by finalizing them.
    /// </summary>
    public static async Task<(byte[] sha1, byte[] sha512)> ComputeHashAsync(Stream stream)
    {
        using var sha1 = HashFactory.GetSHA1();
        using var sha512 = HashFactory.GetSHA512();

        await ComputeHashesAsync(stream, sha1, sha512);

        return (sha1.Hash!, sha512.Hash!);
    }

    /// <summary>
    /// This copies source into target and returns the hash of exactly the bytes that were copied.
    /// </summary>
    public static async Task<byte[]> CopyAndComputeSHA1HashAsync(Stream source, Stream target)
    {
        using var sha1 = HashFactory.GetSHA1();
        await CopyAndComputeHashesAsync(source, target, sha1);

        return sha1.Hash!;
    }
}

using System.Security.Cryptography;
using System.Text;
using Privobex.ProGet.Feeds.RubyGems;

namespace Privobex.ProGet.Feeds.RubyGems;

/// <summary>
/// Extension methods to assist with info document creation.
/// </summary>
public static class RubyGemInfoExtensions
{
    /// <summary>
    /// Writes for a sequence of <see cref="RubyGemInfo"/> objects to an output stream.
    /// </summary>
    /// <param name="infos"><see cref="RubyGemInfo"/> objects.</param>
    /// <param name="stream">Output stream to write to.</param>
    public static void WriteInfoDocument(this IEnumerable<RubyGemInfo> infos, Stream stream)
    {
        ArgumentNullException.ThrowIfNull(infos);
        ArgumentNullException.ThrowIfNull(stream);

        // The writer leaves the caller's stream open and uses "\n" line endings on every OS, so
        // the checksum below does not depend on the platform.
        using var writer = new StreamWriter(stream, PrivobexLib.UTF8Encoding, -1, true) { NewLine = "\n" };

        // The document always starts with a "---" line, even when the sequence is empty.
        writer.WriteLine("---");

        foreach (var info in infos)
        {
            writer.WriteLine(info);
        }
    }

    /// <summary>
    /// Generates an MD5 hash for the info document created from a sequence of <see cref="RubyGemInfo"/> objects.
    /// </summary>
    /// <param name="infos"><see cref="RubyGemInfo"/> objects.</param>
    /// <returns>MD5 hash value.</returns>
    public static byte[] GetInfoMD5Hash(this IEnumerable<RubyGemInfo> infos)
    {
        ArgumentNullException.ThrowIfNull(infos);

        using var stream = new MemoryStream();
        // Hashes exactly the bytes WriteInfoDocument produces, so the checksum matches the
        // document served for the same infos in the same order.
        infos.WriteInfoDocument(stream);
        // Rewind, because the hash reads from the current position.
        stream.Position = 0;
        using var md5 = MD5.Create();
        return md5.ComputeHash(stream);
    }
}

/*
 * Builds a repodata-style JSON object, keyed by archive file name, that maps to one record for
 * each package. The constructor opens the root object, and each Write appends an entry unless that
 * name, version and build were already written. Complete closes the root object, disposes the
 * writer and copies the buffered bytes to the output, so it belongs after the last Write. Dispose
 * only releases the temporary stream.
 */
using System.Buffers.Binary;
using System.Collections.Immutable;
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;
using Privobex.IO;
using static Privobex.PrivobexLib;

namespace Privobex.ProGet.Feeds.Conda;

internal sealed class RepoDataBuilder : IDisposable
{
    private readonly Utf8JsonWriter writer;
    private readonly TemporaryStream stream = new();
    /// <summary>
    /// SHA-1 digests of name, normalized version and build for the entries already written, used to
    /// skip repeats.
    /// </summary>
    private readonly HashSet<PackageHash> packageHashes = [];

    public RepoDataBuilder(string subdir, CondaArchiveFormat format)
    {
        this.Subdir = subdir;
        this.Format = format;

        // Relaxed escaping leaves non-ASCII and HTML-sensitive characters unescaped in the output.
        this.writer = new Utf8JsonWriter(this.stream, new JsonWriterOptions()
        {
            Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
        });

        this.writer.WriteStartObject();
    }

    public string Subdir { get; }
    public CondaArchiveFormat Format { get; }

    public void Write(ICondaPackage package)
    {
        // Keying on the normalized version means two packages whose versions normalize alike
        // produce one entry, and the first one written is kept, even though the key below uses the
        // original version text.
        if (!this.packageHashes.Add(PackageHash.Create(package.Name, package.Version.ToNormalizedUniqueString(), package.Manifest.Build)))
            return;

        var m = package.Manifest;
        // Only v1 gets .tar.bz2; every other format gets .conda.
        var ext = this.Format == CondaArchiveFormat.v1 ? ".tar.bz2" : ".conda";

        // For example, name numpy, version 1.26.0, build py311_0 and format v1 give the key
        // numpy-1.26.0-py311_0.tar.bz2.
        this.writer.WritePropertyName($"{package.Name}-{package.Version.OriginalString}-{m.Build}{ext}");
        this.writer.WriteStartObject();

        if (!string.IsNullOrEmpty(m.AppEntry))
            this.writer.WriteString("app_entry", m.AppEntry);

        if (!string.IsNullOrEmpty(m.AppType))
            this.writer.WriteString("app_type", m.AppType);

        // The flag is written only when it has a value, and then as that true or false.
        if (m.AppOwnEnvironment is not null)
            this.writer.WriteBoolean("app_own_environment", m.AppOwnEnvironment.GetValueOrDefault());

        this.writer.WriteString("build", m.Build);

        this.writer.WriteNumber("build_number", m.BuildNumber);

        // a single feature is written as a string, several as an array of strings
        switch (m.TrackFeatures?.Length)
        {
            case null or 0:
                break;
            case 1:
                this.writer.WriteString("track_features", m.TrackFeatures.Value[0]); // elide individual array for this commmonly used special case
                break;
            default:
                this.writer.WriteStartArray("track_features");
                foreach (string trackFeature in m.TrackFeatures.Value)
                    this.writer.WriteStringValue(trackFeature);
                this.writer.WriteEndArray();
                break;
        }

        // depends and constrains are written even when empty, as empty arrays.
        this.writer.WritePropertyName("depends");
        this.writer.WriteStartArray();
        foreach (string dep in m.Dependencies)
            this.writer.WriteStringValue(dep);
        this.writer.WriteEndArray();

        this.writer.WritePropertyName("constrains");
        this.writer.WriteStartArray();
        foreach (string ext2 in m.Constraints)
            this.writer.WriteStringValue(ext2);
        this.writer.WriteEndArray();

        // The icon is the hex of the icon hash with .png appended.
        if (m.IconHash != null)
            this.writer.WriteString("icon", $"{AH.FormatHex(m.IconHash, false)}.png");

        if (!string.IsNullOrEmpty(m.License))
            this.writer.WriteString("license", m.License);

        if (!string.IsNullOrEmpty(m.LicenseFamily))
            this.writer.WriteString("license_family", m.LicenseFamily);

        this.writer.WriteString("md5", AH.FormatHex(package.MD5, false));

        this.writer.WriteString("name", package.Name);

        this.writer.WriteString("sha256", AH.FormatHex(package.SHA256, false));

        // A package with no known size is written with size 0.
        this.writer.WriteNumber("size", package.Size.GetValueOrDefault());

        this.writer.WriteString("subdir", this.Subdir);

        // only include a non-empty summary, and only if it's ASCII

        if (!string.IsNullOrEmpty(m.Summary) && IsAscii(m.Summary))
            this.writer.WriteString("summary", m.Summary);

        // The timestamp is written even when it is 0.
        this.writer.WriteNumber("timestamp", m.Timestamp);

        if (!string.IsNullOrEmpty(m.Type))
            this.writer.WriteString("type", m.Type);

        this.writer.WriteString("version", package.Version.OriginalString);

        this.writer.WriteEndObject();
    }
    public void Complete(Stream output)
    {
        this.writer.WriteEndObject();
        this.writer.Dispose();

        // Disposing the writer flushes its buffered JSON into the stream, which is left at the
        // end, so the position must be rewound before copying.
        this.stream.Position = 0;
        this.stream.CopyTo(output);
    }
    public void Dispose()
    {
        this.stream.Dispose();
    }

    private static bool IsAscii(string? s)
    {
        // Null or empty counts as ASCII.
        if (string.IsNullOrEmpty(s))
            return true;

        foreach (char ch in s)
        {
            if (!char.IsAscii(ch))
                return false;
        }

        return true;
    }

    /// <summary>
    /// Equality compares the digest bytes, and the hash code is the first four bytes read
    /// little-endian, which a 20-byte SHA-1 digest always supplies.
    /// </summary>
    private readonly struct PackageHash(byte[] hash) : IEquatable<PackageHash>
    {
        public byte[] Hash { get; } = hash;

        public bool Equals(PackageHash other) => this.Hash.AsSpan().SequenceEqual(other.Hash);
        public override bool Equals(object? obj) => obj is PackageHash ph && this.Equals(ph);
        public override int GetHashCode() => BinaryPrimitives.ReadInt32LittleEndian(this.Hash);
        public override string ToString() => AH.FormatHex(this.Hash, false);

        /// <summary>
        /// The UTF-8 bytes of name, version and build are joined with no separator before hashing.
        /// </summary>
        public static PackageHash Create(string name, string version, string build)
        {
            // The stack buffer is tried first, and if the three strings together need more than
            // 128 bytes, a TryGetBytes call fails and the heap path hashes the same concatenated
            // bytes, so both paths give the same digest.
            Span<byte> buffer = stackalloc byte[128];
            if (PrivobexLib.UTF8Encoding.TryGetBytes(name, buffer, out int nameWritten) && PrivobexLib.UTF8Encoding.TryGetBytes(version, buffer[nameWritten..], out int versionWritten) && PrivobexLib.UTF8Encoding.TryGetBytes(build, buffer[(nameWritten + versionWritten)..], out int buildWritten))
            {
                buffer = buffer[..(nameWritten + versionWritten + buildWritten)];
                return new PackageHash(SHA1.HashData(buffer));
            }
            else
            {
                return new PackageHash(SHA1.HashData(PrivobexLib.UTF8Encoding.GetBytes(name + version + build)));
            }
        }
    }

    /// <summary>
    /// Sorts by name, then version, then build, and the next comparison is used only when the
    /// earlier ones tie.
    /// </summary>
    public readonly record struct RepoDataIdentifier(string Name, PackageVersion<Privobex.ProGet.Feeds.Pypi.PypiVersion> Version, string Build) : IComparable<RepoDataIdentifier>
    {
        public int CompareTo(RepoDataIdentifier other)
        {
            var i = this.Name.CompareTo(other.Name);
            if (i == 0)
            {
                i = this.Version.CompareTo(other.Version);
                if (i == 0)
                    i = this.Build.CompareTo(other.Build);
            }

            return i;
        }

        public override string ToString() => $"{this.Name}-{this.Version}-{this.Build}";
    }
}

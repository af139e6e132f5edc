/*
 * Builds the modules metadata for an RPM repository. Packages that carry a modularity label, and
 * remote module documents, are grouped by label, written out as a series of YAML modulemd
 * documents, hashed, gzipped and hashed again. The calls must run in this order: WriteLocalPackage
 * and WriteRemoteModule collect modules, then ComputeHashes renders and compresses once, then
 * WriteCompressed copies out the gzip output. For any label, a remote document takes precedence
 * over local packages. Two temporary streams hold the output until Dispose.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text.RegularExpressions;
using Privobex.IO;

namespace Privobex.ProGet.Feeds.Rpm;

internal sealed partial class ModulesMdWriter : IDisposable
{
    private readonly Dictionary<string, ModuleInfo> modules = [];
    private readonly TemporaryStream uncompressedStream = new();
    private TemporaryStream? compressedStream;
    /// <summary>
    /// Set by WriteDocument, so a second ComputeHashes call cannot append every document again.
    /// </summary>
    private bool completed;
    private bool disposed;

    public byte[] UncompressedSHA256 { get; private set; }
    public long UncompressedLength => this.uncompressedStream.Length;
    public byte[] CompressedSHA256 { get; private set; }
    public long CompressedLength => this.compressedStream?.Length ?? 0;

    /// <summary>
    /// Packages without a modularity label are ignored. Summary, description and license come from
    /// the first package of the module that had each one set, because later values never overwrite
    /// them.
    /// </summary>
    public void WriteLocalPackage(ILocalRpmPackage package)
    {
        var moduleName = package.Manifest.ModularityLabel;
        if (string.IsNullOrEmpty(moduleName))
            return;

        if (!this.modules.TryGetValue(moduleName, out var module))
        {
            module = new();
            this.modules.Add(moduleName, module);
        }

        module.LocalRpms.Add(BuildNevra(package));
        module.Summary ??= package.Manifest.Summary;
        module.Description ??= package.Manifest.Description;
        module.License ??= package.Manifest.License;
    }

    public void WriteRemoteModule(string modularityLabel, byte[] data)
    {
        if (!this.modules.TryGetValue(modularityLabel, out var module))
        {
            module = new();
            this.modules.Add(modularityLabel, module);
        }

        // Only the first document for a label is kept. WriteDocument decompresses it as Brotli
        // data.
        module.RemoteDocument ??= data;
    }

    /// <summary>
    /// Renders all modules into the uncompressed stream and hashes it, then gzips that stream into
    /// a new temporary stream and hashes the result. Every call after the first returns false and
    /// does nothing.
    /// </summary>
    public bool ComputeHashes(byte[] previousHash)
    {
        if (this.completed)
            return false;

        this.WriteDocument();

        this.uncompressedStream.Position = 0;
        this.UncompressedSHA256 = System.Security.Cryptography.SHA256.HashData(this.uncompressedStream);

        if (this.UncompressedSHA256 != previousHash)
        {
            this.uncompressedStream.Position = 0;
            this.compressedStream = new Privobex.IO.TemporaryStream();

            // leaveOpen keeps the compressed stream usable after the GZipStream is disposed.
            // Disposing the GZipStream here flushes the final gzip block before the hash is taken.
            using (var compressed = new GZipStream(this.compressedStream, CompressionLevel.Optimal, leaveOpen: true))
                this.uncompressedStream.CopyTo(compressed);

            this.compressedStream.Position = 0;
            this.CompressedSHA256 = System.Security.Cryptography.SHA256.HashData(this.compressedStream);
            return true;
        }

        return false;
    }

    /// <summary>
    /// Needs ComputeHashes to have produced the compressed output. It can be called repeatedly,
    /// because the stream is rewound each time.
    /// </summary>
    public void WriteCompressed(Stream stream)
    {
        if (this.compressedStream == null)
            throw new InvalidOperationException("Index has not been completed.");

        this.compressedStream.Position = 0; // clear previous position, if set
        this.compressedStream.CopyTo(stream);
    }

    public void Dispose()
    {
        if (!this.disposed)
        {
            this.uncompressedStream.Dispose();
            this.compressedStream?.Dispose();
            this.disposed = true;
        }
    }

    private void WriteDocument()
    {
        // Each module becomes one YAML document, appended in dictionary order. A label with
        // neither a remote document nor local packages writes nothing.
        foreach (var m in this.modules)
        {
            if (m.Value.RemoteDocument != null)
            {
                using var br = new BrotliStream(new MemoryStream(m.Value.RemoteDocument, writable: false), CompressionMode.Decompress);
                br.CopyTo(uncompressedStream);
            }
            else if (m.Value.LocalRpms.Count > 0)
            {
                // leaveOpen keeps the shared stream open. Disposing the writer at the end of this
                // statement flushes its buffer before the next module is appended. A buffer size
                // of -1 selects the default.
                using (var writer
                    = new StreamWriter(uncompressedStream, Privobex.PrivobexLib.UTF8Encoding, -1, leaveOpen: true)
                    {
                        NewLine = "\n"
                    }
                )
                    WriteYamlDocument(writer, m.Key, m.Value.LocalRpms, m.Value.Summary, m.Value.Description, m.Value.License);
            }
        }

        this.completed = true;
    }

    private static void WriteYamlDocument(
        StreamWriter writer,
        string modularityLabel,
        HashSet<Nevra> nevras,
        string? summary,
        string? description,
        string? license
    )
    {
        // Null or empty text becomes None. Otherwise newlines and double quotes are
        // backslash-escaped to fit a double-quoted YAML scalar, so say "hi" becomes say \"hi\".
        static string? escape(string? s)
        {
            if (string.IsNullOrEmpty(s))
                return "None";

            return s.Replace("\n", "\\n").Replace("\"", "\\\"");
        }

        // Arch comes from the first package. Platform survives only if every release matches the
        // pattern with the same value: releases 1.el8 and 2.el8 give el8, while el8 alongside el9,
        // or alongside an unmatched release, gives null, and then no platform requirement is
        // written.
        string? arch = null;
        string? platform = null;
        foreach (var nevra in nevras)
        {
            arch ??= nevra.Arch; // inconsistent ARCH values are invalid
            var match = PlatformRegex().Match(nevra.Release);
            if (!match.Success)
            {
                platform = null;
                break;
            }

            if (platform is not null)
            {
                if (platform != match.Value)
                {
                    // multiple platforms means no platform requires
                    platform = null;
                    break;
                }
            }
            else
            {
                platform = match.Value;
            }
        }

        // The label must have the form name:stream:version:context. With fewer than four parts,
        // the indexing below throws.
        var labelParts = modularityLabel.Split(':');
        writer.WriteLine("---");
        writer.WriteLine("document: modulemd");
        writer.WriteLine("version: 2");
        writer.WriteLine("data:");
        writer.WriteLine("  name: " + labelParts[0]);
        writer.WriteLine("  stream: \"" + labelParts[1] + "\"");
        writer.WriteLine("  version: " + labelParts[2]);
        writer.WriteLine("  context: " + labelParts[3]);
        writer.WriteLine("  arch: " + arch);
        writer.WriteLine("  summary: \"" + escape(summary) + "\"");
        writer.WriteLine("  description: \"" + escape(description) + "\"");
        writer.WriteLine("  license:");
        writer.WriteLine("    module:");
        writer.WriteLine("    - " + (license ?? "Unknown"));
        if (platform is not null)
        {
            writer.WriteLine("  dependencies:");
            writer.WriteLine("  - requires:");
            writer.WriteLine("      platform: [" + platform + "]");
        }

        var profiles = GenerateProfiles(nevras, labelParts[0]);
        writer.WriteLine("  profiles:");
        foreach (var kv in profiles)
        {
            writer.WriteLine("    " + kv.Key + ":");
            writer.WriteLine("      rpms:");
            foreach (var rpm in kv.Value)
                writer.WriteLine("      - " + rpm);
        }

        writer.WriteLine("  artifacts:");
        writer.WriteLine("    rpms:");
        foreach (var n in nevras)
            writer.WriteLine($"    - {n}");

        writer.WriteLine("...");
    }

    /// <summary>
    /// Every package name goes into default. Names containing devel or ending in -debuginfo also go
    /// into development, and names containing none of devel, debug or docs also go into minimal.
    /// For example, foo-devel goes into default and development, foo into default and minimal, and
    /// foo-docs into default only.
    /// </summary>
    private static Dictionary<string, HashSet<string>> GenerateProfiles(HashSet<Nevra> nevras, string moduleName)
    {
        Dictionary<string, HashSet<string>> profiles = [];

        var defaultProfile = new HashSet<string>();
        profiles.Add("default", defaultProfile);

        foreach (var nevra in nevras)
        {
            defaultProfile.Add(nevra.Name);
            if (nevra.Name.Contains("devel") || nevra.Name.EndsWith("-debuginfo"))
                UseProfile("development", nevra.Name);

            if (!nevra.Name.Contains("devel") && !nevra.Name.Contains("debug") && !nevra.Name.Contains("docs"))
                UseProfile("minimal", nevra.Name);
        }

        return profiles;

        void UseProfile(string profile, string value)
        {
            if (!profiles.TryGetValue(profile, out var profileRpms))
            {
                profileRpms = [];
                profiles.Add(profile, profileRpms);
            }
            profileRpms.Add(value);
        }
    }

    private static Nevra BuildNevra(ILocalRpmPackage package)
    {
        var rpm = package.Manifest;
        return new Nevra(
            rpm.Name,
            rpm.Epoch,
            rpm.Version,
            rpm.Release,
            rpm.Arch
        );
    }

    /// <summary>
    /// Matches rawhide, or el or fc followed by digits, when preceded by a dot, plus or hyphen, so
    /// release 3.module+el8.4.0 yields el8.
    /// </summary>
    [GeneratedRegex(@"(?<=[\.\+\-])(rawhide|(el|fc)[0-9]+)", RegexOptions.ExplicitCapture)]
    private static partial Regex PlatformRegex();

    #region Nested Types

    private sealed class ModuleInfo
    {
        public byte[]? RemoteDocument { get; set; }
        public string? Summary { get; set; }
        public string? Description { get; set; }
        public string? License { get; set; }
        public HashSet<Nevra> LocalRpms { get; } = [];
    }

    private sealed record Nevra(
        /// <summary>Name of the RPM package</summary>
        string Name,
        /// <summary>Epoch number used to version the RPM package</summary>
        int Epoch,
        /// <summary>Version of the RPM package</summary>
        string Version,
        /// <summary>Release number of the RPM package</summary>
        string Release,
        /// <summary>Name of the architecture the package targets (e.g. <c>amd64</c>)</summary>
        string Arch
    )
    {
        /// <summary>
        /// For example foo-0:1.2-3.el8.x86_64, the form listed under artifacts.
        /// </summary>
        public override string ToString() => $"{this.Name}-{this.Epoch}:{this.Version}-{this.Release}.{this.Arch}";
    }

    #endregion
}

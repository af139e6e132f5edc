using System.Formats.Tar;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;

namespace Privobex.ProGet.Tests;

/// <summary>
/// The packages and indexes of the Debian, RPM and APK tests, built and read in their formats'
/// own layouts.
/// </summary>
public sealed partial class DebianRpmApkTests
{
    /// <summary>
    /// A .deb as dpkg-deb builds it: an ar archive of debian-binary, control.tar.gz (./control)
    /// and data.tar.gz.
    /// </summary>
    internal static byte[] Deb(string name, string version, string arch)
    {
        var control = $"Package: {name}\nVersion: {version}\nArchitecture: {arch}\nMaintainer: Test <test@example.com>\nInstalled-Size: 1\nSection: misc\nPriority: optional\nDescription: a package made by a test\n A longer description.\n";
        var controlTar = TarGz(("./", null), ("./control", control));
        var dataTar = TarGz(("./", null), ("./usr/", null), ("./usr/share/", null), ("./usr/share/doc/", null), ($"./usr/share/doc/{name}/", null), ($"./usr/share/doc/{name}/README", "made by a test\n"));

        using var ar = new MemoryStream();
        ar.Write("!<arch>\n"u8);
        foreach (var (member, data) in new[] { ("debian-binary", "2.0\n"u8.ToArray()), ("control.tar.gz", controlTar), ("data.tar.gz", dataTar) })
        {
            ar.Write(Encoding.ASCII.GetBytes($"{member,-16}{"0",-12}{"0",-6}{"0",-6}{"100644",-8}{data.Length,-10}`\n"));
            ar.Write(data);
            if (data.Length % 2 == 1)
                ar.WriteByte((byte)'\n');
        }
        return ar.ToArray();
    }

    /// <summary>
    /// A gzipped tar of the given entries: a null content makes a directory.
    /// </summary>
    private static byte[] TarGz(params (string Name, string? Content)[] entries)
    {
        using var output = new MemoryStream();
        using (var gz = new GZipStream(output, CompressionLevel.Optimal, leaveOpen: true))
        using (var tar = new TarWriter(gz, TarEntryFormat.Gnu))
        {
            foreach (var (entryName, content) in entries)
            {
                var entry = new GnuTarEntry(content == null ? TarEntryType.Directory : TarEntryType.RegularFile, entryName)
                {
                    Mode = content == null ? (UnixFileMode)0b111_101_101 : (UnixFileMode)0b110_100_100,
                    ModificationTime = new DateTimeOffset(2024, 1, 1, 0, 0, 0, TimeSpan.Zero)
                };
                if (content != null)
                    entry.DataStream = new MemoryStream(Encoding.UTF8.GetBytes(content));
                tar.WriteEntry(entry);
            }
        }
        return output.ToArray();
    }

    /// <summary>
    /// An .rpm as rpmbuild lays it out: the 96-byte lead, the signature header padded to 8 bytes,
    /// the header of the package's tags and a gzipped cpio payload with one file.
    /// </summary>
    internal static byte[] Rpm(string name, string version, string release, string arch)
    {
        var content = "#!/bin/sh\necho hello\n"u8.ToArray();
        var payload = Gzip(Cpio(($"./usr/bin/{name}", content, 0x81ED), ("TRAILER!!!", [], 0)));
        var header = RpmHeader(
            (1000, 6, name), (1001, 6, version), (1002, 6, release), (1004, 9, "a package made by a test"),
            (1005, 9, "A longer description."), (1006, 4, new[] { 1704067200 }), (1009, 4, new[] { content.Length }),
            (1014, 6, "MIT"), (1016, 9, "Applications/System"), (1021, 6, "linux"), (1022, 6, arch),
            (1028, 4, new[] { content.Length }), (1030, 3, new short[] { unchecked((short)0x81ED) }), (1037, 4, new[] { 0 }),
            (1044, 6, $"{name}-{version}-{release}.src.rpm"), (1047, 8, new[] { name }), (1112, 4, new[] { 8 }), (1113, 8, new[] { $"{version}-{release}" }),
            (1116, 4, new[] { 0 }), (1117, 8, new[] { name }), (1118, 8, new[] { "/usr/bin/" }),
            (1124, 6, "cpio"), (1125, 6, "gzip"));
        var signature = RpmHeader((1000, 4, new[] { header.Length + payload.Length }), (273, 6, Convert.ToHexStringLower(SHA256.HashData(header))));

        using var rpm = new MemoryStream();
        var lead = new byte[96];
        (lead[0], lead[1], lead[2], lead[3], lead[4], lead[5], lead[9], lead[77], lead[79]) = (0xED, 0xAB, 0xEE, 0xDB, 3, 0, 1, 1, 5);
        Encoding.ASCII.GetBytes($"{name}-{version}-{release}").CopyTo(lead, 10);
        rpm.Write(lead);
        rpm.Write(signature);
        rpm.Write(new byte[(8 - rpm.Length % 8) % 8]);
        rpm.Write(header);
        rpm.Write(payload);
        return rpm.ToArray();
    }

    /// <summary>
    /// An rpm header: magic, index entries (tag, type, offset, count) and the store, each value
    /// aligned to its type's size.
    /// </summary>
    private static byte[] RpmHeader(params (int Tag, int Type, object Value)[] tags)
    {
        var index = new MemoryStream();
        var store = new MemoryStream();
        foreach (var (tag, type, value) in tags.OrderBy(t => t.Tag))
        {
            var align = type switch { 3 => 2, 4 => 4, _ => 1 };
            store.Write(new byte[(align - store.Length % align) % align]);
            var (count, bytes) = value switch
            {
                string text => (1, Encoding.UTF8.GetBytes(text + "\0")),
                string[] texts => (texts.Length, Encoding.UTF8.GetBytes(string.Concat(texts.Select(t => t + "\0")))),
                int[] numbers => (numbers.Length, numbers.SelectMany(n => BigEndian(n, 4)).ToArray()),
                short[] numbers => (numbers.Length, numbers.SelectMany(n => BigEndian(n, 2)).ToArray()),
                _ => throw new ArgumentException(null, nameof(tags))
            };
            foreach (var field in new[] { tag, type, (int)store.Length, count })
                index.Write(BigEndian(field, 4));
            store.Write(bytes);
        }

        var output = new MemoryStream();
        output.Write([0x8E, 0xAD, 0xE8, 0x01, 0, 0, 0, 0]);
        output.Write(BigEndian(tags.Length, 4));
        output.Write(BigEndian((int)store.Length, 4));
        output.Write(index.ToArray());
        output.Write(store.ToArray());
        return output.ToArray();

        static byte[] BigEndian(int value, int size) => BitConverter.GetBytes(System.Buffers.Binary.BinaryPrimitives.ReverseEndianness(value))[(4 - size)..];
    }

    /// <summary>
    /// A cpio archive in the "newc" format rpm payloads use.
    /// </summary>
    private static byte[] Cpio(params (string Name, byte[] Content, int Mode)[] entries)
    {
        var output = new MemoryStream();
        var ino = 1;
        foreach (var (entryName, content, mode) in entries)
        {
            var fields = new[] { ino++, mode, 0, 0, 1, 1704067200, content.Length, 0, 0, 0, 0, Encoding.UTF8.GetByteCount(entryName) + 1, 0 };
            output.Write(Encoding.ASCII.GetBytes("070701" + string.Concat(fields.Select(f => f.ToString("X8")))));
            output.Write(Encoding.UTF8.GetBytes(entryName + "\0"));
            output.Write(new byte[(4 - output.Length % 4) % 4]);
            output.Write(content);
            output.Write(new byte[(4 - output.Length % 4) % 4]);
        }
        return output.ToArray();
    }

    private static byte[] Gzip(byte[] data)
    {
        using var output = new MemoryStream();
        using (var gz = new GZipStream(output, CompressionLevel.Optimal, leaveOpen: true))
            gz.Write(data);
        return output.ToArray();
    }

    /// <summary>
    /// An .apk as abuild makes it: gzip streams of the control tar (.PKGINFO) and the data tar.
    /// </summary>
    internal static byte[] Apk(string name, string version, string arch)
    {
        var pkgInfo = $"# Generated by a test\npkgname = {name}\npkgver = {version}\npkgdesc = a package made by a test\nurl = https://example.org/\nbuilddate = 1704067200\nsize = 15\narch = {arch}\nlicense = MIT\ndepend = musl\ndepend = so:libc.musl-{arch}.so.1\n";
        return [.. TarGz((".PKGINFO", pkgInfo)), .. TarGz(("usr/", null), ("usr/bin/", null), ($"usr/bin/{name}", "#!/bin/sh\necho hi\n"))];
    }

    /// <summary>
    /// The length of the first gzip stream of an .apk (its control segment).
    /// </summary>
    private static int ControlLength(byte[] apk)
    {
        var inflater = new ICSharpCode.SharpZipLib.Zip.Compression.Inflater(noHeader: true);
        inflater.SetInput(apk, 10, apk.Length - 10);
        var buffer = new byte[4096];
        while (!inflater.IsFinished)
            inflater.Inflate(buffer);
        return apk.Length - inflater.RemainingInput + 8;
    }

    /// <summary>
    /// An APKINDEX.tar.gz: its optional signature member (entry name and bytes), the compressed
    /// bytes of its data member and the files that member holds.
    /// </summary>
    private static ((string Name, byte[] Value)? Signature, byte[] Data, Dictionary<string, string> Files) ReadApkIndex(byte[] index)
    {
        var first = ControlLength(index);
        var members = new List<byte[]> { index[..first] };
        if (first < index.Length)
            members.Add(index[first..]);

        (string, byte[])? signature = null;
        var files = new Dictionary<string, string>();
        foreach (var member in members)
        {
            using var tar = new MemoryStream(Gunzip(member));
            using var reader = new TarReader(tar);
            try
            {
                while (reader.GetNextEntry() is { } entry)
                {
                    using var content = new MemoryStream();
                    entry.DataStream?.CopyTo(content);
                    if (entry.Name.StartsWith(".SIGN."))
                        signature = (entry.Name, content.ToArray());
                    else
                        files[entry.Name] = Encoding.UTF8.GetString(content.ToArray());
                }
            }
            catch (EndOfStreamException)
            {
                // the signature tar has no end-of-archive blocks
            }
        }
        return (signature, members[^1], files);
    }
}

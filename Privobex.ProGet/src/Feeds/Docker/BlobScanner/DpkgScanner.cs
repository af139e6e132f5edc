/*
 * Reads a dpkg status database and yields a Debian package version for each stanza that has a
 * name, a version and a status containing both "installed" and "ok". Reading stops at the first
 * stanza without a usable Package field, so files that only happen to end in "/status" produce
 * nothing, or stop early.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Privobex.ProGet.Feeds.Debian2;

namespace Privobex.ProGet.Feeds.Docker.BlobScanner;

internal sealed class DpkgScanner : IBlobPackageScanner
{
    private static ReadOnlySpan<byte> StatusField => "Status:"u8;
    private static ReadOnlySpan<byte> ArchitectureField => "Architecture:"u8;

    public string IndexTypeDisplayName => "dpkg";

    /// <summary>
    /// Any file named status in any directory qualifies, so GetInstalledPackages has to reject
    /// foreign content itself; a top-level "status" with no slash does not match.
    /// </summary>
    public bool IsMaybePackageIndexFile(string name) => name.EndsWith("/status");

    public IEnumerable<PackageVersionId> GetInstalledPackages(Stream source)
    {
        foreach (var stanza in DebianControlHelper.GetStanzas(source, 128 * 1024))
        {
            // A name longer than 512 characters is also treated as a sign of foreign content,
            // although versions already yielded stay yielded.
            if (!DebianControlHelper.TryFindField(stanza.Span, DebianControlHelper.PackageField, out var name) || name.Length > 512)
            {
                // make sure this is a "Packages"-like file, not a $pathname.sum file
                yield break;
            }

            if (DebianControlHelper.TryFindField(stanza.Span, DebianControlHelper.VersionField, out var version)
                && DebianControlHelper.TryFindField(stanza.Span, StatusField, out var status))
            {
                // A status such as "install ok installed" is split into words, so both required
                // words must match whole words rather than substrings.
                var statuses = status.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
                if (statuses.Contains("installed") && statuses.Contains("ok"))
                {
                    // right now, do not include unsatisfied/purged/config-files/etc. packages
                    DebianControlHelper.TryFindField(stanza.Span, ArchitectureField, out var arch);

                    var nameId = new PackageNameId(FeedType.Debian2, name);

                    PackageVersionId versionId;
                    // A whitespace-only architecture counts as absent here, whereas ApkScanner
                    // checks only for null or empty.
                    if (string.IsNullOrWhiteSpace(arch))
                    {
                        versionId = new PackageVersionId(nameId, version);
                    }
                    else
                    {
                        // For example, "amd64" gives the qualifier "arch=amd64".
                        versionId = new PackageVersionId(nameId, version, $"arch={Uri.EscapeDataString(arch)}");
                    }

                    yield return versionId;
                }
            }
        }
    }
}

/*
 * Reads an APK installed-package database from a layer entry and yields one APK package version
 * for each stanza that has both a name and a version field, adding an escaped arch qualifier when
 * an architecture field is also present.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Privobex.ProGet.Feeds.Apk;
using Privobex.ProGet.Feeds.Debian2;

namespace Privobex.ProGet.Feeds.Docker.BlobScanner;

internal sealed class ApkScanner : IBlobPackageScanner
{
    public string IndexTypeDisplayName => "APK";

    /// <summary>
    /// Suffix matching accepts any prefix on the tar entry name, so both "lib/apk/db/installed" and
    /// "./lib/apk/db/installed" qualify.
    /// </summary>
    public bool IsMaybePackageIndexFile(string name) => name.EndsWith("lib/apk/db/installed");

    public IEnumerable<PackageVersionId> GetInstalledPackages(Stream source)
    {
        // Reuses the Debian control stanza reader but looks up the APK field names defined on
        // ApkIndexReader.
        foreach (var stanza in DebianControlHelper.GetStanzas(source, 128 * 1024))
        {
            // A stanza missing either the name or the version is skipped and reading continues;
            // DpkgScanner instead stops at the first stanza without a package name.
            if (DebianControlHelper.TryFindField(stanza.Span, ApkIndexReader.NameField, out var name)
                && DebianControlHelper.TryFindField(stanza.Span, ApkIndexReader.VersionField, out var version))
            {
                // Architecture is optional, and the return value is ignored; when no architecture
                // is found, the null-or-empty check below picks the unqualified id.
                DebianControlHelper.TryFindField(stanza.Span, ApkIndexReader.ArchField, out var arch);

                var nameId = new PackageNameId(FeedType.Apk, name);

                PackageVersionId versionId;
                if (string.IsNullOrEmpty(arch))
                {
                    versionId = new PackageVersionId(nameId, version);
                }
                else
                {
                    // For example, arch "x86_64" gives the qualifier "arch=x86_64"; escaping stops
                    // characters such as '&' or '=' from changing the qualifier's structure.
                    versionId = new PackageVersionId(nameId, version, $"arch={Uri.EscapeDataString(arch)}");
                }

                yield return versionId;
            }
        }
    }
}

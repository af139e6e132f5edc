/*
 * Defines the Pub feed type: .tar.gz packages, versions parsed as SemanticVersion2Rc1, and
 * manifests read as Pubspec. Factory methods return null when no feed row matches the id or name.
 * Stored packages keep their metadata as parsed manifests, and a long description is pulled lazily
 * from a README inside the stored archive.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Privobex.ProGet.Data;
using Privobex.ProGet.Data.Tables;
using Privobex.ProGet.Feeds.OpenVsx.OpenVsxApi;
using ICSharpCode.SharpZipLib.Tar;
using System.Text;
using System.IO.Compression;

namespace Privobex.ProGet.Feeds.Pub;

public sealed class PubFeed(Data.Tables.Feeds f) : PackageFeed<FeedPackageVersions_Extended, SemanticVersion2Rc1, Pubspec, IPubPackage, PubConnector>(f)
{
  public override IEnumerable<string> PackageFileExtensions => [".tar.gz"];
  public override string DefaultRootStoragePath => ProGetConfig.Storage.PubPackagesLibrary;
  protected override PackageFileArchiveType ArchiveType => PackageFileArchiveType.Tgz;
  public override bool HasMultiplePackagesPerVersion => false;

  public static PubFeed? GetPubFeed(int feedId)
  {
    var row = DB.Feeds_GetFeed(feedId: feedId);
    return row == null ? null : new(row);
  }
  public static PubFeed? GetPubFeed(string feedName)
  {
    var row = DB.Feeds_GetFeed(feedName: feedName);
    return row == null ? null : new(row);
  }

  protected override IPubPackage GetLocalPackage(FeedPackageVersions_Extended row) => new LocalPackage(row, this);

  protected override string GetStoragePath(PackageVersionId purl)
  {
    // For example, name "http" and version "1.2.0" map to "http/http-1.2.0.tar.gz".
    return $"{purl.Name.Name}/{purl.Name.Name}-{purl.Version}.tar.gz";
  }

  private sealed class LocalPackage(FeedPackageVersions_Extended row, PubFeed feed) : LocalPackageMetadata(row), IPubPackage
  {
    Pubspec IPubPackage.Pubspec => this.Manifest;
    public override string Summary => this.Manifest.Description;

    public FormattedText Description => new(this.Manifest.Description, TextFormat.Text);
    /// <summary>
    /// Decompresses the stored archive and scans tar entries in order, taking the first entry whose
    /// whole name equals one of the three README names regardless of case. A README inside a folder
    /// does not match.
    /// </summary>
    public async ValueTask<FormattedText> GetDescriptionAsync(CancellationToken cancellationToken)
    {
      try
      {
        using var stream = await feed.OpenLocalPackageAsync(this.PUrl, cancellationToken: cancellationToken);
        if (stream != null)
        {
          using var gzip = new GZipStream(stream, CompressionMode.Decompress);
          using var tar = new TarInputStream(gzip, PrivobexLib.UTF8Encoding);

          TarEntry? entry;
          while ((entry = await tar.GetNextEntryAsync(cancellationToken)) != null)
          {
            if (string.Equals(entry.Name, "README", StringComparison.OrdinalIgnoreCase)
       || string.Equals(entry.Name, "README.md", StringComparison.OrdinalIgnoreCase)
       || string.Equals(entry.Name, "README.txt", StringComparison.OrdinalIgnoreCase))
            {
              // The tar stream yields only the current entry's bytes, so the reader gets just the
              // README text.
              using var reader = new StreamReader(tar, PrivobexLib.UTF8Encoding);
              var text = await reader.ReadToEndAsync(cancellationToken);

              return new(text, TextFormat.Markdown);
            }
          }
        }
      }
      catch
      {
        // eat all possible exceptions as there is no way for owner to restore error on this bit of information
      }

      // Falls back to the manifest description as plain text when the package file is absent, no
      // README matches, or any step throws.
      return Description;
    }
  }
}

namespace Privobex.ProGet.Feeds;

/// <summary>
/// A feed whose packages from before ProGet 2023 can be imported into the current tables.
/// </summary>
internal interface ILegacyImportableFeed : IFeed
{
    Task ImportLegacyPackageDataAsync(ImportLegacyPackageDataContext context, CancellationToken cancellationToken);
}

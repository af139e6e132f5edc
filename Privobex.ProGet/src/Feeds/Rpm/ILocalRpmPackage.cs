using Privobex.ProGet.Feeds.Rpm.Metadata;

namespace Privobex.ProGet.Feeds.Rpm;

/// <summary>
/// An RPM package stored in the feed itself, whose parsed header is at hand for writing the
/// repository indexes.
/// </summary>
public interface ILocalRpmPackage : IRpmPackage
{
    RpmHeader Manifest { get; }
}

namespace Privobex.ProGet.Feeds.Conda;

/// <summary>
/// Yes/no facts about a package in an indexed channel, stored together as one integer column.
/// </summary>
[Flags]
public enum ChannelFlags
{
    None = 0,
    ActivateD = 1,
    DeactivateD = 2,
    BinaryPrefix = 4,
    TextPrefix = 8,
    PreLink = 16,
    PostLink = 32,
    PreUnlink = 64
}

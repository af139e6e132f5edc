#nullable enable

namespace TordeLin.Properties;

/// <summary>
/// Text shown by the hub.
/// </summary>
public static class Resources
{
    public static string Upgrade => "Upgrade";
    public static string Downgrade => "Downgrade";
}

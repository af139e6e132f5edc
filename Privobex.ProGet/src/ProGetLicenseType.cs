#nullable enable

namespace Privobex.ProGet;

/// <summary>
/// The edition a ProGet license key is for. Older names stay as aliases: FreeEdition is the free
/// type, Standard the trial type, and Full and Enterprise the paid (Basic) type, whose key flags
/// (high availability, load balancing) tell Basic and Enterprise apart.
/// </summary>
public enum ProGetLicenseType
{
    Free,
    Trial,
    Basic,
    Sandbox,
    FreeEdition = Free,
    Standard = Trial,
    Full = Basic,
    Enterprise = Basic
}

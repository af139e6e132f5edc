namespace Privobex.ProGet.Feeds.Rpm;

/// <summary>
/// The comparison of an RPM dependency on a version; the "or equal" forms combine two flags.
/// </summary>
[Flags]
public enum ItemFlag
{
    None = 0,
    LessThan = 2,
    GreaterThan = 4,
    Equal = 8,
    LessThanOrEqual = LessThan | Equal,
    GreaterThanOrEqual = GreaterThan | Equal
}

// Stand-in for CycloneDX.SpecificationVersion from the CycloneDX .NET library: the versions of the
// CycloneDX specification, in order.
namespace CycloneDX;

public enum SpecificationVersion
{
    v1_0,
    v1_1,
    v1_2,
    v1_3,
    v1_4,
    v1_5,
    v1_6,
    v1_7
}

internal static class SpecificationVersionHelpers
{
    /// <summary>"1.7" for v1_7.</summary>
    public static string ToText(SpecificationVersion version) => version.ToString()[1..].Replace('_', '.');

    public static SpecificationVersion? Parse(string? text) => Enum.TryParse<SpecificationVersion>("v" + text?.Trim().Replace('.', '_'), out var v) ? v : null;

    /// <summary>
    /// Enum values as the specification writes them: Website is "website", OperatingSystem is
    /// "operating-system".
    /// </summary>
    public static string ToToken<TEnum>(TEnum value) where TEnum : struct, Enum
    {
        var name = value.ToString();
        var text = new System.Text.StringBuilder();
        for (int i = 0; i < name.Length; i++)
        {
            if (i > 0 && char.IsUpper(name[i]))
                text.Append('-');
            text.Append(char.ToLowerInvariant(name[i]));
        }
        return text.ToString();
    }

    public static TEnum? FromToken<TEnum>(string? token) where TEnum : struct, Enum
        => Enum.TryParse<TEnum>(token?.Replace("-", "").Replace("_", ""), true, out var value) ? value : null;
}

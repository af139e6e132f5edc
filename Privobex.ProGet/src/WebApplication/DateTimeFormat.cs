namespace Privobex.ProGet.WebApplication;

/// <summary>
/// How <see cref="WUtil.FormatUtcDateTime(DateTime?, DateTimeFormat)"/> writes a date/time.
/// </summary>
public enum DateTimeFormat
{
    /// <summary>Date and long time.</summary>
    Full,
    /// <summary>Date and short time.</summary>
    Short,
    /// <summary>Date only.</summary>
    DateOnly,
    /// <summary>Time only for today, "yesterday", else the date.</summary>
    Relative
}

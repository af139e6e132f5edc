using System.Diagnostics;
using Privobex.Diagnostics;
using Privobex.ExecutionEngine;
using Privobex.Extensibility;
using Privobex.Extensibility.UserDirectories;
using Privobex.IO;
using Privobex.ProGet.Data;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.WebApplication.Security;
using Privobex.UPack;
using Privobex.UPack.Packaging;
using Privobex.Web;
using Privobex.Web.Handlers;
using Privobex.Web.Handlers.Api;

namespace Privobex.ProGet.WebApplication;

/// <summary>
/// Static class to conveniently access ProGet functionality from anywhere in the application.
/// </summary>
internal static class WUtil
{
    public static bool ShowDockerRestartMessage { get; set; }

    /// <summary>
    /// Gets a friendly display string of a specified file size (in bytes).
    /// </summary>
    /// <param name="size">File size in bytes.</param>
    /// <returns>Friendly display string with units.</returns>
    public static string FormatSize(long size)
    {
        return size switch
        {
            0 => "0 bytes",
            < 10L << 10 => $"{size:N0} bytes",
            < 10L << 20 => $"{size >> 10:N0} KB",
            < 10L << 30 => $"{size >> 20:N0} MB",
            < 10L << 40 => $"{size >> 30:N0} GB",
            _ => $"{size >> 40:N0} TB",
        };
    }
    /// <summary>
    /// Gets a friendly display string of a specified count.
    /// </summary>
    /// <param name="count">Count.</param>
    /// <returns>Friendly display string.</returns>
    public static string FormatCount(this int count)
    {
        return count == 0 ? "0" : count.ToString("N0");
    }
    /// <summary>
    /// Gets a friendly display string of a specified count.
    /// </summary>
    /// <param name="count">Count.</param>
    /// <returns>Friendly display string.</returns>
    public static string FormatCount(long count)
    {
        return count == 0 ? "0" : count.ToString("N0");
    }
    /// <summary>
    /// Gets a friendly display string of a specified amount of elapsed time.
    /// </summary>
    /// <param name="time">Amount of time.</param>
    /// <returns>Friendly display string.</returns>
    public static string FormatTimeSpan(this TimeSpan time)
    {
        double approxSeconds = time.TotalSeconds;
        if (approxSeconds < 60)
            return approxSeconds.ToString("G2") + " sec";

        // Minutes are truncated, not rounded, so 59.9 minutes shows as "59 min".
        double approxMinutes = time.TotalMinutes;
        if (approxMinutes < 60)
            return ((int)(approxMinutes)) + " min";

        // A minutes part under 5 is dropped. For example, 62 minutes gives "1 hr" and 90 minutes
        // gives "1 hr 30 min".
        if (time.Minutes >= 5)
            return ((int)(time.TotalHours)) + " hr " + time.Minutes + " min";

        return ((int)time.TotalHours) + " hr";
    }
    /// <summary>
    /// Formats a UTC DateTime value to a friendly display string in UTC, using a specified format.
    /// </summary>
    /// <param name="dateTime">Date/time to format.</param>
    /// <param name="format">Format to use.</param>
    /// <returns>Friendly display string.</returns>
    public static string? FormatUtcDateTime(this DateTime dateTime, DateTimeFormat format = DateTimeFormat.Full) => FormatUtcDateTime((DateTime?)dateTime, format);
    public static string? FormatUtcDateTime(this DateTime? dateTime, DateTimeFormat format = DateTimeFormat.Full)
    {
        if (!dateTime.HasValue)
            return null;

        var value = dateTime.Value;
        var timeZone = UserConfig.TimeZone;

        // Non-UTC input is normalised first: Unspecified values are taken as UTC, and Local values
        // are converted before the user's zone is applied.
        if (value.Kind == DateTimeKind.Unspecified)
            value = DateTime.SpecifyKind(value, DateTimeKind.Utc);
        else if (value.Kind != DateTimeKind.Utc)
            value = value.ToUniversalTime();

        // With no saved user time zone, the server's local time zone is used.
        if (timeZone is not null)
            value = TimeZoneInfo.ConvertTimeFromUtc(value, timeZone);
        else
            value = value.ToLocalTime();

        if (format == DateTimeFormat.DateOnly)
            return value.ToShortDateString();
        else if (format == DateTimeFormat.Short)
            return value.ToShortDateString() + ' ' + value.ToShortTimeString();
        else if (format == DateTimeFormat.Full)
            return value.ToShortDateString() + ' ' + value.ToLongTimeString();
        else
        {
            // Any other format is relative: today's times show only the clock time, and the
            // previous day shows "yesterday". Both are decided against the server's current local
            // date.
            var now = DateTime.Now;
            return (value.Year == now.Year)
                ? ((value.DayOfYear == now.DayOfYear) // same day
                    ? value.ToShortTimeString()
                    : ((value.DayOfYear == now.DayOfYear - 1)
                        ? "yesterday"
                        : value.ToShortDateString()))
                : value.ToShortDateString();
        }
    }

    internal static void LogFeedException(int statusCode, Feed? feed, AhHttpContext context, Exception ex)
    {
        // The log level can differ per feed. A null feed uses the level returned for a null id.
        var logLevel = ProGetConfig.Diagnostics.GetFeedErrorLogLevel(feed?.FeedId);

        Logger.Log(logLevel, "A " + statusCode + " error occurred in " + AH.CoalesceString(feed?.FeedName, "(unknown feed)") + ": " + ex.Message, "Feed", "URL: {0}\r\nReferrer: {1}\r\nUser: {2}\r\nUser Agent: {3}\r\nIP Address: {4}\r\nStack trace: {5}".FormatString(
            context.Request.Url.ToString(),
            context.Request.UrlReferrer != null ? context.Request.UrlReferrer.ToString() : "(not set)",
            context.User != null && context.User.Identity != null && !string.IsNullOrEmpty(context.User.Identity.Name) ? context.User.Identity.Name : "(unknown)",
            AH.CoalesceString(context.Request.UserAgent, "(unknown)"),
            context.Request.GetClientIPAddress(),
            ex.StackTrace
        ), ex);
    }
    public static string FormatFriendlyUserActionTime(string? user, DateTime? dateTime, DateTimeFormat format = DateTimeFormat.Full)
    {
        if (!dateTime.HasValue)
        {
            return "N/A";
        }

        // The value is non-null here, so the formatted string is never null and the null-forgiving
        // return below holds.
        var formattedDateTime = FormatUtcDateTime(dateTime.Value, format);

        if (!string.IsNullOrEmpty(user))
            formattedDateTime += " by " + user;

        return formattedDateTime!;
    }

    public static async Task<Stream> GetUnlimitedInputStreamAsync(this AhHttpRequest request)
    {
        // The whole request body is copied into a temporary stream sized from the declared content
        // length. This lets callers read or seek it after the request stream is gone.
        var tempStream = TemporaryStream.Create(request.ContentLength);
        try
        {
            using (var stream = request.GetBufferlessInputStream())
            {
                await stream.CopyToAsync(tempStream).ConfigureAwait(false);
            }

            // The stream is rewound so the caller reads from the first byte. On success, the
            // caller owns it and must dispose it.
            tempStream.Position = 0;

            return tempStream;
        }
        catch
        {
            // On failure, the temporary stream is disposed here, and any disposal error is
            // swallowed so the original exception is rethrown.
            try { tempStream.Dispose(); } catch { }
            throw;
        }
    }


    public static class Authentication
    {
        public static bool IsAuthenticatedUsingIntegratedAuthentication
        {
            // The flag lives in per-request Items, so it resets with every request and reads false
            // when no context exists.
            get => AhHttpContext.Current?.Items["IntegratedAuthInclused"] as bool? ?? false;
            set
            {
                var httpContext = AhHttpContext.Current;
                if (httpContext is not null)
                    httpContext.Items["IntegratedAuthInclused"] = value;
            }
        }

        public static bool IsMultipleLoginMethodsEnabled
        {
            get => ProGetConfig.Web.IntegratedAuthenticationEnabled && ProGetConfig.Web.UsernamePasswordAuthenticationEnabled && ProGetConfig.Web.SAMLAuthenticationEnabled
                || ProGetConfig.Web.IntegratedAuthenticationEnabled != ProGetConfig.Web.UsernamePasswordAuthenticationEnabled == ProGetConfig.Web.SAMLAuthenticationEnabled;
        }
    }
}

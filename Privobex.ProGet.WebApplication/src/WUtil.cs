/*
 * Shared helpers for the web pages: turning sizes, counts, durations and UTC timestamps into
 * display text, logging feed errors with request details, copying a request body into a temporary
 * stream, and a per-request authentication flag. FormatUtcDateTime converts into the current
 * user's time zone from UserConfig, falling back to server local time, and
 * FormatFriendlyUserActionTime builds on it. The Authentication flag lives in the current
 * request's Items, so it lasts only for that request.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Net.Mime;
using Privobex.Diagnostics;
using Privobex.ExecutionEngine;
using Privobex.IO;
using Privobex.Net;
using Privobex.ProGet.Data;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.WebApplication.Security;
using Privobex.UPack.Net;
using Privobex.Web;

namespace Privobex.ProGet.WebApplication;

internal static class WUtil
{
    public static bool ShowDockerRestartMessage { get; set; }
    /// <summary>
    /// Each unit is used until the value reaches ten of the next unit, and the shift truncates.
    /// 15,000 bytes is at least 10,240, so it shows 15000 &gt;&gt; 10 = "14 KB". 5,000,000 bytes
    /// stays under 10,485,760 and shows "4,882 KB".
    /// </summary>
    public static string FormatSize(long size)
    {
        if (size < 10737418240L)
        {
            if (size < 10240L)
            {
                if (size == 0L)
                    return "0 bytes";
                else
                    return string.Format("{0:N0} bytes", size);
            }
            else if (size < 10485760L)
                return string.Format("{0:N0} KB", size >> 10);
            else
                return string.Format("{0:N0} MB", size >> 20);
        }
        else if (size < 10995116277760L)
            return string.Format("{0:N0} GB", size >> 30);
        else
            return string.Format("{0:N0} TB", size >> 40);
    }
    public static string FormatCount(int count) => count == 0 ? "0" : count.ToString("N0");
    public static string FormatCount(long count) => count == 0L ? "0" : count.ToString("N0");
    /// <summary>
    /// Under a minute, two significant digits are shown (45.6 s gives "46 sec"), and under an hour,
    /// whole minutes. Otherwise whole hours are shown, adding minutes only when there are at least
    /// five: 90 minutes gives "1 hr 30 min", and 62 minutes gives "1 hr".
    /// </summary>
    public static string FormatTimeSpan(TimeSpan time)
    {
        var totalSec = time.TotalSeconds;
        if (totalSec < 60)
            return $"{totalSec:G2} sec";

        var totalMin = time.TotalMinutes;
        if (totalMin < 60)
            return $"{(int)totalMin} min";

        if (time.Minutes >= 5)
            return $"{(int)time.TotalHours} hr {time.Minutes} min";

        return $"{(int)time.TotalHours} hr";
    }
    public static string? FormatUtcDateTime(DateTime? dateTime, DateTimeFormat format = DateTimeFormat.Full)
    {
        if (dateTime == null)
            return null;

        var dt = dateTime.Value;
        var tz = UserConfig.TimeZone;

        // Unspecified kinds are taken as UTC; local kinds are converted to UTC before conversion.
        if (dt.Kind == DateTimeKind.Unspecified)
            dt = DateTime.SpecifyKind(dt, DateTimeKind.Utc);
        else if (dt.Kind != DateTimeKind.Utc)
            dt = dt.ToUniversalTime();

        if (tz != null)
            dt = TimeZoneInfo.ConvertTimeFromUtc(dt, tz);
        else
            dt = dt.ToLocalTime();

        if (format == DateTimeFormat.DateOnly)
            return dt.ToShortDateString();

        if (format == DateTimeFormat.Short)
            return dt.ToShortDateString() + " " + dt.ToShortTimeString();

        if (format == DateTimeFormat.Full)
            return dt.ToShortDateString() + " " + dt.ToLongTimeString();

        // Any other format is relative: the converted time is compared with the server's local
        // current date. This gives just the time for today, "yesterday" for the previous day of
        // the same year, and otherwise the date.
        var now = DateTime.Now;

        if (dt.Year == now.Year)
            if (dt.DayOfYear == now.DayOfYear)
                return dt.ToShortTimeString();
            else if (dt.DayOfYear == (now.DayOfYear - 1))
                return "yesterday";
            else
                return dt.ToShortDateString();

        return dt.ToShortDateString();
    }
    internal static void LogFeedException(int statusCode, Feed? feed, AhHttpContext context, Exception ex)
    {
        // The level comes from GetFeedErrorLogLevel for the feed's ID, which is null when there is
        // no feed, giving messages such as "A 404 error occurred in (unknown feed): ...". The
        // details record URL, referrer, user, user agent and stack trace, each with a placeholder
        // when absent.
        Logger.Log(
            ProGetConfig.Diagnostics.GetFeedErrorLogLevel(feed?.FeedId),
            "A " + statusCode + " error occurred in " + (feed?.FeedName).CoalesceString("(unknown feed)") + ": " + ex.Message,
            "Feed",
            $"URL: {context.Request.Url}\r\nReferrer: {(context.Request.UrlReferrer != null ? context.Request.UrlReferrer.ToString() : "(not set)")}\r\nUser: {(context.User != null && context.User.Identity != null && !string.IsNullOrEmpty(context.User.Identity.Name) ? context.User.Identity.Name : "(unknown)")}\r\nUser Agent: {context.Request.UserAgent.CoalesceString("(unknown)")}\r\nStack trace: {ex.StackTrace}",
            ex
        );
    }
    public static string FormatFriendlyUserActionTime(string? user, DateTime? dateTime, DateTimeFormat format = DateTimeFormat.Full)
    {
        if (dateTime == null)
            return "N/A";

        var result = FormatUtcDateTime(dateTime, format);
        if (!string.IsNullOrEmpty(user))
            result += " by " + user;

        return result;
    }

    /// <summary>
    /// Gets the HTTP request body as a stream with an unlimited size. The stream is
    /// a temporary stream copied from the request stream.
    /// </summary>
    /// <remarks>
    /// The caller should always dispose of the stream when done. Disposal of the stream
    /// also guarantees that the entire request body has been read from the network. Not
    /// doing so could leave the TCP connection in an invalid state.
    /// </remarks>
    /// <returns>A task that contains the input stream when completed.</returns>
    public static async Task<Stream> GetUnlimitedInputStreamAsync(this AhHttpRequest request)
    {
        var tempStream = TemporaryStream.Create(request.ContentLength);

        // this could be a huge file, we don't want to buffer the entire request
        try
        {
            // The bufferless stream is read straight into the temporary stream, so the request
            // pipeline does not buffer the whole body itself.
            using (Stream input = request.GetBufferlessInputStream())
                await input.CopyToAsync(tempStream).ConfigureAwait(false);

            // Rewound so the caller reads the copied body from the start.
            tempStream.Position = 0;

            return tempStream;
        }
        catch
        {
            // Dispose errors are swallowed so that the bare throw rethrows the original copy
            // failure with its stack.
            try { tempStream.Dispose(); } catch { }

            throw;
        }
    }

    public static class Authentication
    {
        public static bool IsAuthenticatedUsingIntegratedAuthentication
        {
            get
            {
                var context = AhHttpContext.Current;
                if (context == null)
                    return false;

                // A missing entry or a non-bool value counts as false. Outside a request the
                // getter returns false and the setter does nothing.
                return context.Items["IntegratedAuthInclused"] as bool? == true;
            }
            set
            {
                var context = AhHttpContext.Current;
                if (context != null)
                    context.Items["IntegratedAuthInclused"] = value;
            }
        }
        /// <summary>
        /// True when all three methods are enabled, or when the integrated/username-password XOR
        /// (exactly one of the two on) equals the SAML setting.
        /// </summary>
        public static bool IsMultipleLoginMethodsEnabled => (ProGetConfig.Web.IntegratedAuthenticationEnabled && ProGetConfig.Web.UsernamePasswordAuthenticationEnabled && ProGetConfig.Web.SAMLAuthenticationEnabled) ||
            (ProGetConfig.Web.IntegratedAuthenticationEnabled ^ ProGetConfig.Web.UsernamePasswordAuthenticationEnabled) == ProGetConfig.Web.SAMLAuthenticationEnabled; 
    }
}

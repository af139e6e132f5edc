using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Linq.Expressions;
using System.Runtime.Caching;
using System.Runtime.CompilerServices;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Privobex.Data;
using Privobex.Diagnostics;
using Privobex.ExecutionEngine.Variables;
using Privobex.IO;
using Privobex.ProGet.Data.Tables;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Feeds.Maven;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Web;
using Privobex.Web.Controls.SimpleHtml;
using Newtonsoft.Json;
using Quartz;

namespace Privobex.ProGet.WebApplication;

/// <summary>
/// Extension methods for ASP.NET request and response objects.
/// </summary>
internal static class Extensions
{
    /// <summary>
    /// Ensures that a request uses a specific HTTP method.
    /// </summary>
    /// <param name="request">The request to test.</param>
    /// <param name="method">Requested HTTP method.</param>
    /// <exception cref="HttpException">The request did not use the specified method.</exception>
    public static void EnsureMethod(this AhHttpRequest request, string method)
    {
        if (request.HttpMethod != method)
            throw new HttpException(405, "Only " + method + " is supported for this URL.");
    }

    /// <summary>
    /// Ensures that a request uses one of two HTTP methods.
    /// </summary>
    /// <param name="request">The request to test.</param>
    /// <param name="method1">First allowed HTTP method.</param>
    /// <param name="method2">Second allowed HTTP method.</param>
    /// <exception cref="HttpException">The request did not use any of the specified methods.</exception>
    public static void EnsureMethod(this AhHttpRequest request, string method1, string method2)
    {
        if (request.HttpMethod != method1 && request.HttpMethod != method2)
            throw new HttpException(405, $"Only {method1} or {method2} is supported for this URL.");
    }

    /// <summary>
    /// Ensures that a request uses one of three HTTP methods.
    /// </summary>
    /// <param name="request">The request to test.</param>
    /// <param name="method1">First allowed HTTP method.</param>
    /// <param name="method2">Second allowed HTTP method.</param>
    /// <param name="method3">Third allowed HTTP method.</param>
    /// <exception cref="HttpException">The request did not use any of the specified methods.</exception>
    public static void EnsureMethod(this AhHttpRequest request, string method1, string method2, string method3)
    {
        if (request.HttpMethod != method1 && request.HttpMethod != method2 && request.HttpMethod != method3)
            throw new HttpException(405, $"Only {method1}, {method2}, or {method3} is supported for this URL.");
    }

    public static void WriteOneOrArray(this JsonTextWriter writer, string name, IReadOnlyCollection<string> values)
    {
        if (values != null && values.Count > 0)
        {
            writer.WritePropertyName(name);
            if (values.Count == 1)
            {
                writer.WriteValue(values.First());
            }
            else
            {
                writer.WriteStartArray();
                foreach (var value in values)
                    writer.WriteValue(value);
                writer.WriteEndArray();
            }
        }
    }

    public static void WriteOneOrArray(this System.Text.Json.Utf8JsonWriter writer, string name, IReadOnlyCollection<string> values)
    {
        if (values != null && values.Count > 0)
        {
            writer.WritePropertyName(name);
            if (values.Count == 1)
            {
                writer.WriteStringValue(values.First());
            }
            else
            {
                writer.WriteStartArray();
                foreach (var value in values)
                    writer.WriteStringValue(value);
                writer.WriteEndArray();
            }
        }
    }

    public static string Format(this ScheduledTasks_Extended task)
    {
        if (task == null)
            return "unknown";

        try
        {
            if (!task.Active_Indicator)
                return "inactive";

            var cronString = task.CronExpression_Text.Trim();

            var trigger = Quartz.TriggerBuilder.Create()
                .WithCronSchedule(cronString)
                .Build();

            var fireTimes = Quartz.TriggerUtils.ComputeFireTimes((Quartz.Spi.IOperableTrigger)trigger, null, 1);
            if (fireTimes.Count == 0)
                return "never";

            return WUtil.FormatUtcDateTime(fireTimes[0].UtcDateTime, DateTimeFormat.Short);
        }
        catch
        {
            return "unknown";
        }
    }

    public static string GetClientIPAddress(this AhHttpRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);

        var forwardedFor = request.Headers["X-Forwarded-For"];

        if (!string.IsNullOrWhiteSpace(forwardedFor))
        {
            var client = forwardedFor.Split(',').FirstOrDefault();
            if (!string.IsNullOrWhiteSpace(client))
                return client.Trim();
        }

        return request.NativeRequest?.HttpContext?.Connection?.RemoteIpAddress?.ToString() ?? request.UserHostAddress;
    }

    public static bool CanPerformTask(this Privobex.Security.UserContext userContext, Privobex.Security.ProGetSecuredTask securedTask, int? feedId = null)
    {
        return userContext.CanPerformTask(new Privobex.Security.ScopedTask(securedTask, feedId));
    }

    /// <summary>
    /// Gets a normalized zip entry.
    /// </summary>
    /// <param name="archive">Zip archive.</param>
    /// <param name="entryName">Entry to find.</param>
    /// <returns>Matching entry or null.</returns>
    internal static ZipArchiveEntry? GetNormalizedEntry(this ZipArchive archive, string entryName)
    {
        var entry = archive.GetEntry(entryName);
        if (entry != null)
            return entry;

        var nameToSearch = PathEx.MakeCanonical(entryName, '/');

        foreach (var zipEntry in archive.Entries)
        {
            if (string.Equals(zipEntry.NormalizedFullName(), nameToSearch, StringComparison.OrdinalIgnoreCase))
                return zipEntry;
        }

        return null;
    }
}

/*
 * Weekly scheduled task that fetches release information from the configured product-update
 * service URL. It removes every release not newer than the running assembly version, reads the
 * advertised current version, and stops if the user chose to skip that version. Otherwise it
 * stores the pruned XML, gzip-compressed and Base64-encoded, in the update configuration.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Linq;
using Privobex.Data;
using Privobex.Diagnostics;

#nullable enable

namespace Privobex.ProGet.ScheduledTasks.General;

/// <summary>
/// The cron-style schedule fires once a week, at midnight on Sunday.
/// </summary>
[ScheduledTaskProperties(
    "UpdateChecker",
    "Checks privobex.com for updated versions of ProGet.",
    "0 0 0 ? * SUN",
    ScheduledTaskScope.System)]
public sealed class UpdateCheckerScheduledTask : ScheduledTaskBase
{
    public override async Task ExecuteAsync(ScheduledTaskContext context)
    {
        XDocument xml;
        try
        {
            var currentVersion = typeof(ProGetConfig).Assembly.GetName().Version!;

            this.LogInformation("Checking for updates from privobex.com...");
            xml = await GetUpdatesXmlAsync().ConfigureAwait(false);
            // Releases with a missing or unparsable number get a null Version. Version's <=
            // operator treats null as less than or equal, so those are removed too. Example: with
            // the running version 2.3.0, releases 2.2.5 and 2.3.0 are removed and 2.4.0 is kept.
            var releases = xml.Descendants("release").Select(e => new
            {
                Element = e,
                Version = TryParseVersion((string?)e.Attribute("releaseNumber"))
            }).Where(a => a.Version <= currentVersion).Select(a => a.Element).ToList();
            // The matches are materialized first because removing elements while still enumerating
            // Descendants would disturb the iteration.
            foreach (var r in releases)
                r.Remove();
        }
        catch (Exception ex)
        {
            this.LogError("Error checking for updates: " + ex.ToString());
            return;
        }

        // This parse sits outside the try. A missing root element or attribute, or an unparsable
        // version, throws from the task instead of being logged by the catch above.
        var latestVersion = Version.Parse((string)xml.Element("proget")!.Attribute("currentVersion")!);
        this.LogInformation("Latest ProGet version is " + latestVersion?.ToString() + ".");

        if (ProGetConfig.Updates.SkipVersion == latestVersion!.ToString())
        {
            this.LogDebug("User has previously skipped this version.");
            return;
        }

        // The gzip stream leaves the buffer open, and the writer does not close the gzip stream.
        // The inner block disposes the writer and then gzip, flushing all compressed bytes before
        // the buffer is read.
        using (var buffer = new MemoryStream())
        {
            using (var gzip = new GZipStream(buffer, CompressionLevel.Optimal, true))
            {
                var settings = new XmlWriterSettings
                {
                    OmitXmlDeclaration = true,
                    Indent = false,
                    Encoding = PrivobexLib.UTF8Encoding,
                    CloseOutput = false
                };

                using var writer = XmlWriter.Create(gzip, settings);
                xml.Save(writer);
            }

            this.LogDebug("Recording latest version information...");
            ProGetConfig.Updates.LatestUpdates = Convert.ToBase64String(buffer.ToArray());
        }

        this.LogDebug("Update check complete.");
    }

    /// <summary>
    /// Returns null both for blank input and when TryParse fails, since the out value is left null
    /// on failure.
    /// </summary>
    private static Version? TryParseVersion(string? s)
    {
        if (string.IsNullOrWhiteSpace(s))
            return null;

        Version.TryParse(s, out var v);
        return v;
    }

    private static async Task<XDocument> GetUpdatesXmlAsync()
    {
        var url = ProGetConfig.ServiceUrls.ProductUpdates.TrimEnd('/') +
          "?key=" + Uri.EscapeDataString(ProGetConfig.Licensing.Key) +
          "&ver=" + Uri.EscapeDataString(typeof(ProGetConfig).Assembly.GetName().Version!.ToString()) +
          "&includeBeta=" + ((YNIndicator)ProGetConfig.Updates.IncludeBeta).ToString() +
          "&notes=yes";

        // The POST has an empty body, and all parameters travel in the query string. Gzip-encoded
        // responses are decompressed automatically.
        var request = WebRequest.CreateHttp(url);
        request.Method = "POST";
        request.AutomaticDecompression = DecompressionMethods.GZip;
        request.ContentLength = 0;
        using var response = await request.GetResponseAsync().ConfigureAwait(false);
        using var stream = response.GetResponseStream();
        return XDocument.Load(stream);
    }
}

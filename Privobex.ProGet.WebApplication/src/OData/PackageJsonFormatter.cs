/*
 * Serializes packages into an OData verbose-JSON body, {"d":{"results":[...]}}, with one object
 * per package, written straight to a TextWriter. FormatPackageProperties builds each object by
 * joining name:value pairs from the FormatProperty overloads. The static type of each IPackage
 * member picks the overload. Strings are quoted and escaped by HttpUtility.JavaScriptStringEncode,
 * and null strings become JSON null. Unlike the Atom property set, this one includes Id and
 * IsProGetHosted and omits VersionDownloadCount.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Text;
using System.Web;
using Privobex.ProGet.WebApplication.Packages;

namespace Privobex.ProGet.WebApplication.OData
{
    internal static class PackageJsonFormatter
    {
        public static void WriteJsonData(IEnumerable<IPackage> packages, TextWriter writer, string baseUrl)
        {
            // An empty sequence yields {"d":{"results":[]}}. string.Join builds every package
            // object before any of them reaches the writer.
            writer.Write("{\"d\":{\"results\":[");
            writer.Write(string.Join(",", packages.Select(FormatPackageProperties)));
            writer.Write("]}}");
        }

        private static string FormatPackageProperties(IPackage package)
        {
            var sb = new StringBuilder("{");
            // Pairs are joined by commas with no whitespace, and this argument order is the key
            // order in the JSON object.
            sb.Append(string.Join(
                ",",
                FormatProperty("Id", package.Id),
                FormatProperty("Version", package.Version),
                FormatProperty("Title", package.Title),
                FormatProperty("IconUrl", package.IconUrl),
                FormatProperty("LicenseUrl", package.LicenseUrl),
                FormatProperty("ProjectUrl", package.ProjectUrl),
                FormatProperty("DownloadCount", package.DownloadCount),
                FormatProperty("RequireLicenseAcceptance", package.RequireLicenseAcceptance),
                FormatProperty("Description", package.Description),
                FormatProperty("ReleaseNotes", package.ReleaseNotes),
                FormatProperty("Published", package.Published),
                FormatProperty("Dependencies", package.Dependencies),
                FormatProperty("PackageHash", package.PackageHash),
                FormatProperty("PackageSize", package.PackageSize),
                FormatProperty("Copyright", package.Copyright),
                FormatProperty("Tags", package.Tags),
                FormatProperty("IsAbsoluteLatestVersion", package.IsAbsoluteLatestVersion),
                FormatProperty("IsLatestVersion", package.IsLatestVersion),
                FormatProperty("Listed", package.Listed),
                FormatProperty("Summary", package.Summary),
                FormatProperty("IsProGetHosted", package.IsProGetHosted)
            ));
            sb.Append("}");
            return sb.ToString();
        }

        private static string FormatProperty(string name, string value)
        {
            // The true argument makes JavaScriptStringEncode add surrounding double quotes and
            // backslash-escape quotes and control characters inside the text.
            return HttpUtility.JavaScriptStringEncode(name, true) + ":" + (value != null ? HttpUtility.JavaScriptStringEncode(value, true) : "null");
        }
        private static string FormatProperty(string name, int value)
        {
            return HttpUtility.JavaScriptStringEncode(name, true) + ":" + value;
        }
        private static string FormatProperty(string name, long value)
        {
            // Int64 values are written as quoted strings, so 1234 becomes "1234". This matches
            // verbose OData JSON, where Edm.Int64 travels as a string.
            return HttpUtility.JavaScriptStringEncode(name, true) + ":\"" + value + "\"";
        }
        private static string FormatProperty(string name, bool value)
        {
            // The literals are lowercase because JSON accepts only lowercase true and false.
            return HttpUtility.JavaScriptStringEncode(name, true) + ":" + (value ? "true" : "false");
        }
        /// <summary>
        /// The tick difference ignores DateTime.Kind, and integer division drops sub-millisecond
        /// ticks. A value one day past the epoch yields \/Date(86400000+0)\/.
        /// </summary>
        private static string FormatProperty(string name, DateTime value)
        {
            // The value is milliseconds since 1970, as the \/Date()\/ convention expects. The
            // string is written directly so that the \/ sequences stay single-escaped.
            return HttpUtility.JavaScriptStringEncode(name, true) + ":\"" + string.Format(@"\/Date({0}+0)\/", (value.Ticks - new DateTime(1970, 1, 1).Ticks) / TimeSpan.TicksPerMillisecond) + "\"";
        }

    }
}

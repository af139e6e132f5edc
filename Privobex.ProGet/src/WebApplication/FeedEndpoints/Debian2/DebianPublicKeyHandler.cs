/*
 * Serves the feed's apt public key at keys/<feed name>.asc or keys/<feed name>.gpg. It sends
 * ASCII-armored text for .asc and raw bytes for .gpg. All the work is synchronous, so results are
 * returned as completed tasks.
 */
using System;
using System.Buffers;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Privobex.LilPgp;
using Privobex.ProGet.Feeds.Debian2;
using Privobex.Security;
using Privobex.Web;
using Privobex.ProGet.WebApplication.Security;

namespace Privobex.ProGet.WebApplication.FeedEndpoints.Debian2
{
    /// <summary>
    /// keys/NAME.EXT - Gets apt public keys.
    /// </summary>
    internal sealed partial class DebianPublicKeyHandler : EndpointSubhandler<Debian2Feed>
    {
        public override Task<bool> ProcessRequestAsync(AhHttpContext context, WebApiContext apiContext, Debian2Feed feed, string relativeUrl)
        {
            if (!relativeUrl.StartsWith("keys/"))
                return Task.FromResult(false);

            context.Request.EnsureMethod("GET", "HEAD");

            var match = PublicKeyRegex().Match(relativeUrl);
            // The name must equal this feed's name after unescaping, ignoring case. For example,
            // keys/MyFeed.asc matches feed "myfeed", while keys/Other.asc gets a 404. Group 1 is
            // greedy, so keys/a.b.gpg names "a.b".
            if (!match.Success || !feed.FeedName.Equals(Uri.UnescapeDataString(match.Groups[1].Value), StringComparison.OrdinalIgnoreCase))
                throw new HttpException(404, "Key not found.");

            var binary = feed.GetPublicKey();
            // An empty key means the feed has none to serve.
            if (binary.IsEmpty)
                throw new HttpException(404, "Key not found.");

            var outputFormat = match.Groups[2].ValueSpan;

            using var output = context.GetOutputStreamWithCompression();

            // The file name uses the feed's stored name and the requested extension, not the
            // casing from the URL.
            context.Response.AppendHeader("Content-Disposition", $"attachment; filename=\"{feed.FeedName}.{outputFormat}\"");

            // The regex allows only "asc" or "gpg", so the else branch handles gpg.
            if (outputFormat.Equals("asc", StringComparison.Ordinal))
            {
                context.Response.ContentType = "text/plain";
                AsciiArmor.Encode(binary.Span, output, ArmoredDataType.Key);
            }
            else
            {
                context.Response.ContentType = "binary/octet-stream";
                output.Write(binary.Span);
            }

            return Task.FromResult(true);
        }

        [GeneratedRegex(@"\Akeys/(?<1>.+)\.(?<2>asc|gpg)\z", RegexOptions.ExplicitCapture | RegexOptions.Singleline)]
        private static partial Regex PublicKeyRegex();
    }
}

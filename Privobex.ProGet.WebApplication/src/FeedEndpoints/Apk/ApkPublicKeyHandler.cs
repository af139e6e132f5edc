/*
 * Serves the public half of a feed's RSA signing key as a PEM text download, derived on each
 * request from the stored private key.
 */
using System.Security.Cryptography;
using Privobex.ProGet.Feeds.Apk;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Web;
using Privobex.Web.Handlers;
using Privobex.Web.Plugins;

namespace Privobex.ProGet.WebApplication.FeedEndpoints.Apk;

internal sealed class ApkPublicKeyHandler : EndpointSubhandler<ApkFeed>
{
    public override Task<bool> ProcessRequestAsync(AhHttpContext context, WebApiContext apiContext, ApkFeed feed, string relativeUrl)
    {
        if (!relativeUrl.StartsWith("keys/"))
            return Task.FromResult(false);

        context.Request.EnsureMethod("GET", "HEAD");

        // A missing or empty key gives 404 before the requested name is checked.
        if ((feed.FeedConfig.FeedSigningRsaKey?.Length ?? 0) == 0)
            throw new HttpException(404, "Feed does not have a signing key configured.");

        var wantedKeyName = feed.FeedRsaKeyName + ".rsa.pub";
        // The URL after "keys/" is unescaped and must match the feed's key name plus ".rsa.pub"
        // exactly, including case.
        if (!Uri.UnescapeDataString(relativeUrl).AsSpan("keys/".Length).Equals(wantedKeyName, StringComparison.Ordinal))
            throw new HttpException(404, "Feed signing key not found.");

        using (var rsa = RSA.Create())
        {
            // The stored bytes are read as a PKCS#1 RSAPrivateKey, and only the
            // SubjectPublicKeyInfo is exported.
            rsa.ImportRSAPrivateKey(feed.FeedConfig.FeedSigningRsaKey!, out _);

            var publicPem = PemEncoding.Write("PUBLIC KEY", rsa.ExportSubjectPublicKeyInfo());

            context.Response.ContentType = "text/plain";
            context.Response.AppendHeader("Content-Disposition", $"attachment; filename=\"{wantedKeyName}\"");
            context.Response.Output.Write(publicPem);
            if (publicPem[^1] != '\n')
                context.Response.Output.Write('\n');

            return Task.FromResult(true);
        }
    }
}

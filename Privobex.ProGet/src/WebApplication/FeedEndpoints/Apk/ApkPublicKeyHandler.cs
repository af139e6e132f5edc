/*
 * Serves the feed's signing public key under keys/. The key is derived from the stored RSA private
 * key and returned as a PEM SubjectPublicKeyInfo attachment named after the feed's key name.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Privobex.ProGet.Feeds.Apk;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Web;

#nullable enable

namespace Privobex.ProGet.WebApplication.FeedEndpoints.Apk;

internal sealed class ApkPublicKeyHandler : EndpointSubhandler<ApkFeed>
{
    public override Task<bool> ProcessRequestAsync(AhHttpContext context, WebApiContext apiContext, ApkFeed feed, string relativeUrl)
    {
        const string baseUrl = "keys/";

        if (!relativeUrl.StartsWith(baseUrl))
            return Task.FromResult(false);

        context.Request.EnsureMethod("GET", "HEAD");

        // Once a URL starts with keys/, a feed with no key configured answers 404 instead of
        // falling through to later subhandlers.
        if ((feed.FeedConfig.FeedSigningRsaKey?.Length ?? 0) == 0)
            throw new HttpException(404, "Feed does not have a signing key configured.");

        var keyFileName = feed.FeedRsaKeyName + ".rsa.pub";

        // The URL is unescaped and compared ordinally. If FeedRsaKeyName is 'abc', only
        // keys/abc.rsa.pub matches exactly.
        if (!Uri.UnescapeDataString(relativeUrl).AsSpan(baseUrl.Length).Equals(keyFileName, StringComparison.Ordinal))
            throw new HttpException(404, "Feed signing key not found.");
        
        using var rsa = RSA.Create();
        // The stored bytes are read as a PKCS#1 RSAPrivateKey, and only the public part is
        // exported below.
        rsa.ImportRSAPrivateKey(feed.FeedConfig.FeedSigningRsaKey, out _);

        var pem = PemEncoding.Write("PUBLIC KEY", rsa.ExportSubjectPublicKeyInfo());

        context.Response.ContentType = "text/plain";
        context.Response.AppendHeader("Content-Disposition", $"attachment; filename=\"{keyFileName}\"");
        context.Response.Output.Write(pem);
        // Adds a trailing newline when the PEM text does not end with one.
        if (pem[^1] != '\n')
            context.Response.Output.Write('\n');

        // The work is synchronous, so the result is returned as an already completed task.
        return Task.FromResult(true);
    }
}

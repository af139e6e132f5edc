using System;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using Privobex.ProGet.Data.Tables;
using Privobex.ProGet.Feeds.Npm;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Handlers;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Privobex.ProGet.WebApplication.FeedEndpoints.Npm;

internal sealed class NpmV1SecurityAuditsHandler : NpmFeedHandlerBase
{
    /// <summary>
    /// Requests must match one of these paths exactly, ignoring case; sub-paths or other audit URLs
    /// are not handled.
    /// </summary>
    private string[] auditUrls = new[]
    {
        "-/npm/v1/security/audits",
        "-/npm/v1/security/audits/quick",
        "-/npm/v1/security/audits/bulk",
        "-/npm/v1/security/advisories/bulk",
    };

    protected override async System.Threading.Tasks.Task<bool> TryProcessRequestAsync(AhHttpContext context, WebApiContext apiContext, NpmFeed feed, string relativeUrl)
    {
        if (!this.auditUrls.Any(auditUrl => string.Equals(relativeUrl, auditUrl, StringComparison.OrdinalIgnoreCase)))
            return false;

        if (string.IsNullOrEmpty(feed.AuditRequestProxyUrl))
            throw new NpmException(HttpStatusCode.NotImplemented, "ENOAUDIT", "ProGet does not support the NPM audit endpoint.");

        NpmConnector connector;
        if (feed.AuditRequestProxyUrl.StartsWith("connector://"))
        {
            var connName = feed.AuditRequestProxyUrl[12..];
            connector = feed.Connectors.FirstOrDefault(c => c.ConnectorName == connName);
            if (connector == null)
                throw new HttpException(500, "AuditRequestProxyUrl contains an invalid npm connector name: " + connName);
        }
        else
        {
            // A plain URL gets a new connector built from it, instead of one of the feed's
            // configured connectors.
            connector = new NpmConnector(feed.AuditRequestProxyUrl);
        }

        // Trimming trailing slashes first means a connector URL ending in "/" plus
        // "-/npm/v1/security/audits" joins with exactly one slash.
        var proxyUrl = connector.ConnectorUrl.TrimEnd('/') + "/" + relativeUrl;

        var req = await connector.CreateWebRequestInternalAsync(proxyUrl);
            
        req.Method = context.Request.HttpMethod;
        req.ContentType = context.Request.ContentType;
        req.UserAgent = context.Request.UserAgent;
        req.Referer = context.Request.Headers["Referer"];
        req.Accept = context.Request.Headers["Accept"];
        // Accept-Encoding is forwarded, so upstream may compress the body. CopyResponseAsync
        // copies those bytes unchanged along with the upstream Content-Encoding.
        req.Headers["Accept-Encoding"] = context.Request.Headers["Accept-Encoding"];
        req.Headers["Content-Encoding"] = context.Request.Headers["Content-Encoding"];
            
        // Headers beginning "npm-", in any case, are copied to the upstream request.
        foreach (var name in context.Request.Headers.AllKeys)
        {
            if (name.StartsWith("npm-", StringComparison.OrdinalIgnoreCase))
                req.Headers[name] = context.Request.Headers[name];
        }

        // Only POST bodies are forwarded; other methods send no request body.
        if (context.Request.HttpMethod == "POST")
        {
            using (var requestStream = await req.GetRequestStreamAsync())
            using (var inputStream = await WUtil.GetUnlimitedInputStreamAsync(context.Request))
            {
                await inputStream.CopyToAsync(requestStream);
            }
        }

        try
        {
            using (var response = (HttpWebResponse)await req.GetResponseAsync())
                await CopyResponseAsync(context, response);
        }
        catch (WebException ex) when (ex.Response is HttpWebResponse response)
        {
            using (response)
                await CopyResponseAsync(context, response);
        }

        return true;
    }

    /// <summary>
    /// Status code, status description and content type come from upstream, and Content-Encoding is
    /// added only when upstream set one. The body stream is then copied to the client.
    /// </summary>
    private static async System.Threading.Tasks.Task CopyResponseAsync(AhHttpContext context, HttpWebResponse response)
    {
        context.Response.StatusCode = (int)response.StatusCode;
        context.Response.StatusDescription = response.StatusDescription;
        context.Response.ContentType = response.ContentType;
        if (!string.IsNullOrEmpty(response.ContentEncoding))
            context.Response.AppendHeader("Content-Encoding", response.ContentEncoding);

        using (var responseStream = response.GetResponseStream())
            await responseStream.CopyToAsync(context.Response.OutputStream);
    }
}

/*
 * Sends a notifier's message out as an HTTP webhook or as an email, both built from text templates
 * evaluated against the notifier and a variable context. Each dispatch method reads its target,
 * headers or recipient, subject and body from a tuple the notifier creates, evaluates them, sends
 * the result and reports the outcome as a NotificationDispatchResults value. Exceptions raised
 * inside either method's try block are turned into an Error result carrying only the exception
 * message, so callers do not see them thrown. GetMethod and SetHeader are helpers for the webhook
 * path only.
 */
using System.Net.Mail;
using System.Net.Mime;
using System.Text;
using System.Text.RegularExpressions;
using Privobex.Diagnostics;
using Privobex.ExecutionEngine;
using Privobex.ExecutionEngine.Templating;
using Privobex.ExecutionEngine.Variables;
using Privobex.ProGet.Data;
using Privobex.ProGet.Licensing;
using Markdig;

namespace Privobex.ProGet.Notifiers;

internal static class NotifierExtensions
{
    /// <summary>
    /// Built once and shared by both email views, so the plain-text and HTML bodies come from the
    /// same Markdown parsing rules.
    /// </summary>
    private static readonly MarkdownPipeline MarkdownPipeline = new MarkdownPipelineBuilder()
         .UseAutoIdentifiers()
         .UseSoftlineBreakAsHardlineBreak()
         .UsePipeTables()
         .UseEmphasisExtras()
         .UseGenericAttributes()
         .UseListExtras()
         .UseMediaLinks()
         .UseCustomContainers()
         .UseFootnotes()
         .UseAdvancedExtensions()
         .Build();

    /// <summary>
    /// The webhook tuple holds the URL in Item1, a header template in Item2 and a body template in
    /// Item3. The headers and body are evaluated as text templates, while the URL is evaluated as a
    /// processed string against the variable context alone.
    /// </summary>
    public static async Task<NotificationDispatchResults> DispatchWebhookAsync<TNotifier>(this TNotifier notifier, IVariableEvaluationContext evaluationContext)
        where TNotifier : Notifier, ILogSink
    {
        ArgumentNullException.ThrowIfNull(notifier);
        ArgumentNullException.ThrowIfNull(evaluationContext);

        try
        {
            if (LicensingInformation.IsFreeEditionOrInvalid)
            {
                notifier.LogWarning("Dispatching webhooks are not available in the free version of ProGet.");
                return NotificationDispatchResults.NotDispatched;
            }

            var webhook = notifier.CreateWebhook();
            if (webhook is null)
            {
                notifier.LogWarning("Webhook not properly configured on this notifier");
                return NotificationDispatchResults.NotDispatched;
            }

            var headerTemplate = TextTemplate.Parse(webhook.Value.Item2);
            var headerContent = await headerTemplate.EvaluateAsync(new TextTemplateEnvironment
            {
                ExternalContext = notifier,
                VariableContext = evaluationContext,
                Log = (l, m) => notifier.Log(l, m)
            });

            // Each non-blank line becomes one header, split at the first '=' or ':', whichever
            // comes first. For example, "Authorization: Bearer abc=" yields ("Authorization",
            // "Bearer abc="), and "X-Key=a:b" yields ("X-Key", "a:b"). Lines containing neither
            // character are dropped. The query is lazy and runs again when the error report lists
            // the headers.
            var headers = Regex.Split(headerContent, @"\r?\n", RegexOptions.Singleline)
                .Where(h => !string.IsNullOrWhiteSpace(h))
                .Select(h => new { h, parts = h.Trim().Split(['=', ':'], 2) })
                .Where(a => a.parts.Length == 2)
                .Select(a => new KeyValuePair<string, string>(a.parts[0].Trim(), a.parts[1].Trim()));

            var template = TextTemplate.Parse(webhook.Value.Item3);
            var evaluatedContent = await template.EvaluateAsync(new TextTemplateEnvironment
            {
                ExternalContext = notifier,
                VariableContext = evaluationContext,
                Log = (l, m) => notifier.Log(l, m)
            });

            var url = ProcessedString.Parse(webhook.Value.Item1);
            var evaluatedUrl = await url.EvaluateValueAsync(evaluationContext).ConfigureAwait(false);
            // A non-scalar URL throws here and is reported through the catch block below as an
            // Error result.
            if (evaluatedUrl.ValueType != RuntimeValueType.Scalar)
            {
                throw new FormatException("Target URL did not evaluate to a string.");
            }

            // A null body is sent as empty UTF-8 content. The content must exist before headers
            // are applied, because SetHeader writes Content-Type onto the content's own headers.
            var message = new HttpRequestMessage(GetMethod(notifier.WebhookMethod), evaluatedUrl.AsString())
            {
                Content = new StringContent(evaluatedContent ?? string.Empty, PrivobexLib.UTF8Encoding)
            };
            foreach (var h in headers)
            {
                SetHeader(message, h.Key, h.Value);
            }

            var client = SDK.CreateHttpClient();
            using var response = await client.SendAsync(message).ConfigureAwait(false);

            if (response.IsSuccessStatusCode)
            {
                return NotificationDispatchResults.Success;
            }

            // On a non-success status, the request and response are written into one text block so
            // the Error result shows what was sent and what came back.
            var errorDetails = new StringBuilder();
            errorDetails.AppendLine($"Request URL: {notifier.WebhookMethod} {evaluatedUrl.AsString()}");
            errorDetails.AppendLine();
            errorDetails.AppendLine("Request Headers:");
            foreach (var header in headers)
            {
                errorDetails.AppendLine($"  {header.Key}: {header.Value}");
            }

            errorDetails.AppendLine();
            errorDetails.AppendLine("Request Content:");
            errorDetails.AppendLine(evaluatedContent);
            errorDetails.AppendLine();
            errorDetails.AppendLine($"Response Status: {(int)response.StatusCode} {response.ReasonPhrase}");
            errorDetails.AppendLine("Response Headers:");
            foreach (var header in response.Headers)
            {
                errorDetails.AppendLine($"  {header.Key}={string.Join(',', header.Value)}");
            }

            errorDetails.AppendLine();
            errorDetails.AppendLine("Response Content (truncated to 5000 characters):");

            using var stream = await response.Content.ReadAsStreamAsync().ConfigureAwait(false);
            using var sr = new StreamReader(stream, PrivobexLib.UTF8Encoding);
            // ReadBlock keeps reading until the buffer is full or the stream ends, so at most 5000
            // characters are appended and only the first count characters are used.
            var lines = new char[5000];
            var count = sr.ReadBlock(lines, 0, lines.Length);
            errorDetails.Append(lines, 0, count);

            return NotificationDispatchResults.Error(errorDetails.ToString());
        }
        catch (Exception ex)
        {
            return NotificationDispatchResults.Error(ex.Message);
        }
    }

    /// <summary>
    /// CreateEmail runs before the try block, so an exception from it reaches the caller instead of
    /// becoming an Error result.
    /// </summary>
    public static async Task<NotificationDispatchResults> DispatchEmailAsync<TNotifier>(this TNotifier notifier, IVariableEvaluationContext evaluationContext)
        where TNotifier : Notifier, ILogSink
    {
        var email = notifier.CreateEmail();
        if (email is null)
        {
            notifier.LogWarning("Email not properly configured on this notifier");
            return NotificationDispatchResults.NotDispatched;
        }

        try
        {
            var environment = new TextTemplateEnvironment
            {
                ExternalContext = notifier,
                VariableContext = evaluationContext,
                Log = (l, m) => notifier.Log(l, m)
            };

            // Empty or null template text short-circuits to an empty string without being parsed.
            // All three evaluations share one environment.
            async Task<string> EvaluateAsync(string text)
            {
                if (string.IsNullOrEmpty(text))
                    return string.Empty;

                var template = TextTemplate.Parse(text);
                var body = await template.EvaluateAsync(environment).ConfigureAwait(false);
                return body;
            }

            var to = await EvaluateAsync(email.Value.Item1).ConfigureAwait(false);
            var subject = await EvaluateAsync(email.Value.Item2).ConfigureAwait(false);
            var body = await EvaluateAsync(email.Value.Item3).ConfigureAwait(false);

            // The in-app notification is stored before the licensing check, so it is recorded on
            // every edition even when the email itself is not sent.
            if (notifier.DispatchNotification)
            {
                await DB.Notifications_AddNotificationAsync(subject, body);
            }

            if (!LicensingInformation.IsEnterpriseEdition)
            {
                notifier.LogWarning("Dispatching emails are only available in ProGet Enterprise.");
                return NotificationDispatchResults.NotEnterprise;
            }

            using var client = ProGetConfig.Smtp.CreateClient();
            using var message = ProGetConfig.Smtp.CreateMessage();
            message.Subject = subject;
            // The evaluated recipient string goes to MailAddressCollection.Add, which accepts a
            // comma-separated list of addresses.
            message.To.Add(to);

            // The body is treated as Markdown and sent twice, as plain text and as HTML, so mail
            // clients can pick either view.
            message.AlternateViews.Add(AlternateView.CreateAlternateViewFromString(Markdown.ToPlainText(body, MarkdownPipeline), new ContentType("text/plain")));
            message.AlternateViews.Add(AlternateView.CreateAlternateViewFromString(Markdown.ToHtml(body, MarkdownPipeline), new ContentType("text/html")));

            await client.SendMailAsync(message).ConfigureAwait(false);

            return NotificationDispatchResults.Success;
        }
        catch (Exception ex)
        {
            return NotificationDispatchResults.Error(ex.Message);
        }
    }

    /// <summary>
    /// Matching is case-insensitive, and a null method falls back to POST. Any other name, such as
    /// "PROPFIND", becomes a custom HttpMethod. An empty string makes the HttpMethod constructor
    /// throw, which the webhook dispatch catch turns into an Error result.
    /// </summary>
    private static HttpMethod GetMethod(string method) =>
        method?.ToUpperInvariant() switch
        {
            "GET" => HttpMethod.Get,
            "POST" or null => HttpMethod.Post,
            "PUT" => HttpMethod.Put,
            "PATCH" => HttpMethod.Patch,
            "DELETE" => HttpMethod.Delete,
            "HEAD" => HttpMethod.Head,
            "OPTIONS" => HttpMethod.Options,
            "TRACE" => HttpMethod.Trace,
             _ => new HttpMethod(method),
        };

    /// <summary>
    /// These names are routed to typed properties because HttpRequestHeaders.Add rejects content
    /// headers such as Content-Type and validates some others strictly. Every other name goes to
    /// the general header collection, where a repeated name adds another value. Parse failures from
    /// the typed setters, for example a bad Date or a relative Referer URI, throw and end the
    /// dispatch as an Error.
    /// </summary>
    private static void SetHeader(HttpRequestMessage request, string name, string value)
    {
        if (name.Equals("Accept", StringComparison.OrdinalIgnoreCase))
        {
            request.Headers.Accept.ParseAdd(value);
        }
        else if (name.Equals("Connection", StringComparison.OrdinalIgnoreCase))
        {
            request.Headers.Connection.ParseAdd(value);
        }
        else if (name.Equals("Content-Type", StringComparison.OrdinalIgnoreCase))
        {
            request.Content.Headers.ContentType = System.Net.Http.Headers.MediaTypeHeaderValue.Parse(value);
        }
        else if (name.Equals("Date", StringComparison.OrdinalIgnoreCase))
        {
            request.Headers.Date = DateTimeOffset.Parse(value);
        }
        else if (name.Equals("Expect", StringComparison.OrdinalIgnoreCase))
        {
            request.Headers.Expect.ParseAdd(value);
        }
        else if (name.Equals("If-Modified-Since", StringComparison.OrdinalIgnoreCase))
        {
            request.Headers.IfModifiedSince = DateTimeOffset.Parse(value);
        }
        else if (name.Equals("Referer", StringComparison.OrdinalIgnoreCase))
        {
            request.Headers.Referrer = new Uri(value);
        }
        else if (name.Equals("User-Agent", StringComparison.OrdinalIgnoreCase))
        {
            request.Headers.UserAgent.ParseAdd(value);
        }
        else
        {
            request.Headers.Add(name, value);
        }
    }
}

/*
 * Hooks into the stages of the request pipeline inherited from the base module: it stamps version
 * and edition headers, authenticates and authorizes the caller, mapping a handler when none was
 * found, gates handlers on database availability, privileges and licensing, and turns failures
 * into error pages. State for one request travels through app.Context.Items: the metric created at
 * begin is finished at end, and the resolved user is stored during authorization. Almost every
 * hook first tests DatabaseMan.DatabaseUnavailable and, when it is set, skips configuration, user
 * and licence lookups in favour of anonymous or offline fallbacks. Exceptions raised by the
 * checks, such as an unknown user, become redirects or error pages once they reach ErrorAsync.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Gibraltar.Agent.Metrics;
using Privobex.Data;
using Privobex.Diagnostics;
using Privobex.Extensibility.UserDirectories;
using Privobex.Licensing;
using Privobex.ProGet.ClusterManagement;
using Privobex.ProGet.Data;
using Privobex.ProGet.Licensing;
using Privobex.ProGet.Web.Security;
using Privobex.ProGet.WebApplication.Pages;
using Privobex.ProGet.WebApplication.Pages.Administration.Database;
using Privobex.ProGet.WebApplication.Pages.Administration.Licensing;
using Privobex.ProGet.WebApplication.Pages.Errors;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Handlers;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.Extensions.Hosting;

#nullable enable
#pragma warning disable IDE0044
namespace Privobex.ProGet.WebApplication
{
    internal sealed class ProGetHttpModule : PrivobexHttpModule
    {
        private static readonly Version version = typeof(ProGetConfig).Assembly.GetName().Version;
        /// <summary>
        /// Static, so shared by every request and module instance; it maps a raw logon string to
        /// its parsed user name, and because GetOrAdd stores whatever the factory returns,
        /// unparseable logons are cached as null too. Nothing in this class removes entries.
        /// </summary>
        private static readonly ConcurrentDictionary<string, string?> logonUserCache = new();
        private readonly IHttpClientFactory httpClientFactory;
        /// <summary>
        /// One principal, built once, that every anonymous or database-offline path assigns, so
        /// those paths never build a new principal per request.
        /// </summary>
        private static readonly System.Security.Principal.IPrincipal UnknownPrincipal = MakePrincipal("Anonymous");

        public ProGetHttpModule(IHttpClientFactory httpClientFactory)
        {
            this.httpClientFactory = httpClientFactory;
        }

        public override int? MaximumConcurrentRequests
        {
            get
            {
                // Configuration is not read while the database is unavailable; null is returned
                // instead of a configured limit.
                if (DatabaseMan.DatabaseUnavailable)
                    return null;

                return ProGetConfig.Web.ConcurrentRequestLimit;
            }
        }
        protected override bool IntegratedAuthenticationEnabled => ProGetConfig.Web.IntegratedAuthenticationEnabled;

        protected override Task BeginRequestAsync(AhHttpApplication app)
        {
            // With the database offline, no licence can be read, so the edition is reported as
            // "unknown" and the metric and browser handling below are skipped.
            if (DatabaseMan.DatabaseUnavailable)
            {
                app.Response.AddHeader("X-ProGet-Version", version.ToString());
                app.Response.AddHeader("X-ProGet-Edition", "unknown");

                return Task.CompletedTask;
            }

            // The metric is created here so its stopwatch and StartTime cover the whole request;
            // EndRequestAsync reads it back from Items with the same key.
            if (Loupe.Enabled)
            {
                var httpRequest = app.Context.Request;
                app.Context.Items[RequestEventMetric.Key] = new RequestEventMetric(httpRequest.Url.AbsolutePath, httpRequest.UserAgent, httpRequest.UserHostAddress);
            }

            if (!string.IsNullOrEmpty(app.Request.UserAgent) && app.Request.UserAgent.Contains("Trident"))
            {
                // add X-UA-Compatible so IE renders using the latest available version instead of IE7
                app.Response.AddHeader("X-UA-Compatible", "IE=edge");
            }

            app.Response.AddHeader("X-ProGet-Version", version.ToString());
            // A null current licensing state or null key both reach formatLicenseType as null and
            // yield "unknown".
            app.Response.AddHeader("X-ProGet-Edition", formatLicenseType(LicensingInformation.Current?.LicenseKey));
            return Task.CompletedTask;

            // Maps the licence type to the header value. Examples: Standard with the enterprise
            // trial setting on gives "enterprise", otherwise "basic"; Enterprise gives
            // "enterprise" only when HighAvailability is set, otherwise "basic"; Free gives
            // "free"; any other type, or a null key, gives "unknown".
            static string formatLicenseType(ProGetLicenseKey? key)
            {
                return key?.LicenseType switch
                {
                    ProGetLicenseType.Free => "free",
                    ProGetLicenseType.Standard when ProGetConfig.Licensing.EnterpriseTrial => "enterprise",
                    ProGetLicenseType.Standard => "basic",
                    ProGetLicenseType.Enterprise when key!.HighAvailability => "enterprise",
                    ProGetLicenseType.Enterprise => "basic",
                    _ => "unknown"
                };
            }
        }
        /// <summary>
        /// Returns null, meaning no integrated user, for an empty logon or when the handler opts
        /// out; otherwise returns the cached parse result, which may itself be null.
        /// </summary>
        protected override string? GetIntegratedAuthenticationUserName(AhHttpApplication app, string? logonUser)
        {
            if (string.IsNullOrEmpty(logonUser))
                return null;

            // The opt-out attribute is accepted either on the handler type itself or, for a
            // delegating handler, on the type that declares its target method.
            if (app.Context?.Handler is IHttpAsyncHandler handler
                && (Attribute.IsDefined(handler.GetType(), typeof(Security.SkipIntegratedAuthenticationAttribute))
                    || (handler is IDelegatingHttpHandler dh
                        && Attribute.IsDefined(dh.Method?.DeclaringType!, typeof(Security.SkipIntegratedAuthenticationAttribute)))))
            {
                return null;
            }

            // The parse runs once per distinct logon string; later requests with the same string
            // reuse the stored name or stored null.
            return logonUserCache.GetOrAdd(logonUser, u => WebSecurity.TryParseLogonUser(u)?.Name);
        }
        /// <summary>
        /// Picks the principal for the request in priority order: forms authentication, then
        /// integrated authentication, then an anonymous principal for handlers that declare
        /// authentication is not required. It reads Context.Handler, so a handler must already be
        /// mapped when this runs.
        /// </summary>
        protected override Task AuthenticateRequestAsync(AhHttpApplication app)
        {
            if (DatabaseMan.DatabaseUnavailable)
            {
                app.Context.User = UnknownPrincipal;
                return Task.CompletedTask;
            }

            // Read before forms authentication so the integrated branches below see the logon user
            // as it was before that attempt.
            var originalLogonUser = app.Context.Items["ORIGINAL_LOGON_USER"]?.ToString();

            // A successful forms logon ends the method, so integrated authentication and the
            // anonymous fallback are never considered for that request.
            if (AttemptFormsAuthentication(app.Context))
            {
                return Task.CompletedTask;
            }
            else if (IntegratedAuthenticationEnabled)
            {
                // For a simple page when integrated authentication is the only sign-in method, no
                // logon user has arrived yet, and anonymous has at least one task, the response is
                // marked 401 (authentication required) while an anonymous principal is assigned.
                if (app.Context.Handler is SimplePageBase
                    && !ProGetConfig.Web.UsernamePasswordAuthenticationEnabled
                    && !ProGetConfig.Web.SAMLAuthenticationEnabled
                    && string.IsNullOrEmpty(originalLogonUser)
                    && UserContext.CurrentTaskChecker!.CanPerformAnyTask(UserDirectory.AnonymousUser))
                {
                    app.Context.User = UnknownPrincipal;
                    app.Context.Response.StatusCode = 401;
                    return Task.CompletedTask;
                }
                else
                {
                    // The log-in and log-out pages are excluded so they run without an integrated
                    // identity being assigned to the request.
                    if (app.Context.Handler is not LogInPage
                        && app.Context.Handler is not LogOutPage
                        && !string.IsNullOrEmpty(originalLogonUser))
                    {
                        var integratedUserName = this.GetIntegratedAuthenticationUserName(app, originalLogonUser);
                        if (integratedUserName != null)
                        {
                            // Only a non-null parsed name is used; a null result falls through to
                            // the anonymous-handler checks below.
                            app.Context.User = MakePrincipal(integratedUserName);
                            app.Context.Items["IntegratedAuthInclused"] = true;
                            return Task.CompletedTask;
                        }
                    }
                }
            }

            if (app.Context.Handler is IHttpAsyncHandler h)
            {
                // A handler implementing IAuthenticationRequired decides by its property alone;
                // the attribute is only consulted for handlers that do not implement the
                // interface.
                if (h is IAuthenticationRequired setting)
                {
                    if (!setting.AuthenticationRequired)
                        app.Context.User = UnknownPrincipal;
                }
                else if (Attribute.IsDefined(h.GetType(), typeof(AuthenticationNotRequiredAttribute)))
                {
                    app.Context.User = UnknownPrincipal;
                }
            }

            return Task.CompletedTask;
        }
        /// <summary>
        /// Resolves the directory user for the request and stores it under "ProGetUserInfo".
        /// Offline databases and paths exempted by SkipAuthentication always get the anonymous user
        /// without any lookup.
        /// </summary>
        protected override Task AuthorizeRequestAsync(AhHttpApplication app)
        {
            if (DatabaseMan.DatabaseUnavailable || SkipAuthentication(app.Context.Request))
            {
                app.Context.Items["ProGetUserInfo"] = UserDirectory.AnonymousUser;
                return Task.CompletedTask;
            }

            var principal = app.Context?.User?.Identity?.IsAuthenticated ?? false;

            IUserDirectoryUser user;
            // Unauthenticated principals and principals named like the anonymous directory user
            // both become the anonymous user without a cache lookup.
            if (!principal || app.Context!.User!.Identity!.Name == UserDirectory.AnonymousUser.Name)
                user = UserDirectory.AnonymousUser;
            else
                user = LoadUserFromCache(app) ?? (IntegratedAuthenticationEnabled && UserContext.CurrentTaskChecker!.CanPerformAnyTask(UserDirectory.AnonymousUser)
                    ? UserDirectory.AnonymousUser
                    : app.Context.User!.Identity!.Name!.Equals("Uninclused")
                    ? UserDirectory.AnonymousUser
                : throw new UserNotFoundException(app.Context.User!.Identity!.Name!));

            app.Context.Items["ProGetUserInfo"] = user;

            // The configured culture is applied to CurrentCulture for this request only when a
            // non-blank value is set; an unknown culture name makes the CultureInfo constructor
            // throw.
            if (!string.IsNullOrWhiteSpace(UserConfig.ThreadCulture))
            {
                System.Globalization.CultureInfo.CurrentCulture = new System.Globalization.CultureInfo(UserConfig.ThreadCulture);
            }

            return Task.CompletedTask;
        }
        protected override Task EndRequestAsync(AhHttpApplication app)
        {
            if (Loupe.Enabled)
            {
                // The pattern check skips requests whose metric was never created, such as
                // requests begun while the database was offline.
                if (app.Context.Items[RequestEventMetric.Key] is RequestEventMetric metric)
                {
                    // Status and error are copied just before writing, so the recorded values and
                    // the stopwatch Duration reflect the end of the request.
                    metric.StatusCode = app.Context.Response.StatusCode;
                    metric.Exception = app.Context.Error;
                    EventMetric.Write(metric);
                }
            }

            return base.EndRequestAsync(app);
        }
        /// <summary>
        /// Handles the request's error in stages: three exception types are redirected first, then
        /// the exception is logged unless it is a 401, 403 or 404 HttpException, and finally it is
        /// written as text or rendered through ErrorPage. The three redirect checks look at the
        /// exception as raised, before the TargetInvocationException unwrap below.
        /// </summary>
        protected override async Task ErrorAsync(AhHttpApplication app)
        {
            var exception = app.Context.Error;
            if (exception == null)
                return;

            if (exception is UserDirectoryLoadException udle)
            {
                app.Context.Response.Redirect(UserDirectoryErrorPage.BuildUrl(udle.Id, udle.Name));
                return;
            }

            if (exception is UserNotFoundException unfe)
            {
                app.Context.Response.Redirect(UserNotFoundErrorPage.BuildUrl(unfe.UserName));
                return;
            }

            if (exception is LicensingException)
            {
                app.Context.Response.Redirect(LicensingOverviewPage.BuildUrl());
                return;
            }

            // call "error down the chain" to unwrap error if it's a TargetInvocationException
            exception = (exception as TargetInvocationException)?.InnerException ?? exception;

            // don't log those HTTP errors that are generated by a user (i.e. not server issues like 500 or 501)
            if (exception is HttpException httpError)
            {
                switch (httpError.HttpCode)
                {
                    case 401: // unauthenticated
                    case 403: // unauthorized
                    case 404: // not found
                        break;
                    default:
                        LogHttpException(MessageLevel.Error, app, exception);
                        break;
                }
            }
            // log all other non-HTTP errors (500)
            else
            {
                LogHttpException(MessageLevel.Error, app, exception);
            }

            // Whether plain text is wanted is decided by the base module from the handler.
            if (ShouldWriteExceptionAsText(app.Context.Handler))
            {
                // don't allow this to "break" if the error is being thrown by the response stream
                try
                {
                    app.Response.Clear();
                }
                catch
                {
                    // If clearing the response throws, the method returns without clearing the
                    // error, leaving it for later handling.
                    return;
                }

                app.Context.Server.ClearError();
                WriteTextException(app.Context.Response, exception);
            }
            else
            {
                // Stays null when the database is offline and the exception is not a task denial;
                // in that case the error is neither cleared nor rendered here.
                WebError? error = null;

                // Task denials become a 403 page even while the database is offline, unlike the
                // cases below.
                if (exception is SecuredTaskDeniedException)
                {
                    error = new WebError(System.Net.HttpStatusCode.Forbidden, "Unauthorized Request", new Exception("You are not authorized for the requested task.", exception));
                }
                else if (!DatabaseMan.DatabaseUnavailable)
                {
                    // Examples: a SecurityException gives a 403 "Unauthorized Request" page; an
                    // HttpException with code 410 gives a 410 page with its own message; anything
                    // else gives a 500 "Server Error" page.
                    error = exception switch
                    {
                        System.Security.SecurityException
                            => new WebError(System.Net.HttpStatusCode.Forbidden, "Unauthorized Request", new Exception("You are not authorized for the requested task.", exception)),
                        HttpException httpEx
                            => new WebError((System.Net.HttpStatusCode)httpEx.HttpCode, httpEx.Message, exception),
                        _
                            => new WebError(System.Net.HttpStatusCode.InternalServerError, "Server Error", exception),
                    };
                }

                if (error != null)
                {
                    // The error is cleared before rendering so the pipeline treats the request as
                    // handled once the error page has been written.
                    app.Context.Server.ClearError();
                    try
                    {
                        // Clear what was already written so we don't get duplicate content & break the page
                        app.Response.Clear();
                        var handler = new ErrorPage(error);
                        await handler.ProcessRequestAsync(app.Context).ConfigureAwait(false);
                    }
                    catch // in case of a SerializationException, etc
                    {
                        // If rendering in place fails, the error is cached and the client is
                        // redirected to the error page, which can look it up by the returned key.
                        var key = WebError.AddToCache(error);
                        app.Response.Redirect(ErrorPage.BuildUrl(key));
                    }
                }
            }
        }
        /// <summary>
        /// Runs after a handler is chosen and can replace Context.Handler: a missing handler
        /// becomes a 404 page, an offline database swaps in a redirect or an offline handler, and
        /// failed privilege or licence checks swap in a redirect.
        /// </summary>
        protected override async Task PostMapRequestHandlerAsync(AhHttpApplication app)
        {
            var handler = app.Context.Handler;
            if (handler == null)
            {
                // The 404 page replaces the missing handler and the method returns early, so no
                // arguments, privileges or licence are checked for it.
                app.Context.Handler = new ErrorPage(new WebError(System.Net.HttpStatusCode.NotFound, "Not Found", new(
                    "There is no page or resource at the URL you requested: " + app.Request.Url.AbsolutePath)));

                Logger.Log(
                    MessageLevel.Debug,
                    "An \"HTTP 404 Not Found\" occurred in the web application",
                    "HTTP",
                    $"URL: {app.Context.Request.Url}\r\n" +
                    $"User: {AH.CoalesceString(app.Context.User?.Identity?.Name, "(unknown)")}\r\n" +
                    $"User Agent: {AH.CoalesceString(app.Context.Request.UserAgent, "(unknown)")}"
                );

                return;
            }

            // Simple pages are only allowed in frames from the same origin, through the
            // Content-Security-Policy frame-ancestors directive.
            if (handler is ProGetSimplePage)
            {
                app.Context.Response.AppendHeader("X-Frame-Origin", "SAMEORIGIN");
                app.Context.Response.AppendHeader("Content-Security-Policy", "frame-ancestors 'self'");
            }

            // if the handler is a resource handler, it's very likely being called asynchronously, which means checking for DatabaseUnavailable here would fool it into thinking it's not installed
            if (handler is not IHttpResourceHandler && DatabaseMan.DatabaseUnavailable && !Attribute.IsDefined(handler.GetType(), typeof(DatabaseNotRequiredAttribute)))
            {
                // Browser pages are redirected to the database-unavailable page, while every other
                // handler answers with a plain-text 500 from DatabaseOfflineApiHandler.
                if (handler is ProGetSimplePage)
                {
                    app.Context.Handler = new RedirectHandler(DatabaseUnavailablePage.BuildUrl());
                }
                else
                {
                    app.Context.Handler = new DatabaseOfflineApiHandler();
                }

                return;
            }

            // Records the mapped handler's type name on the metric so the request metric can be
            // grouped by handler.
            if (Loupe.Enabled)
            {
                if (app.Context.Items[RequestEventMetric.Key] is RequestEventMetric metric)
                    metric.Handler = handler?.GetType().FullName;
            }

            // Order matters here: arguments are bound before privileges are checked, and
            // privileges are checked before the licence. The licence check reads Context.Handler
            // afterwards, so a redirect set by the privilege check (which needs no licence) stays.
            HttpArgumentProvider.InitializeArguments(handler, app.Context);
            ValidatePrivileges(app, handler);
            await ValidateLicenseAndRedirectIfInvalidAsync(app);
        }

        private static IUserDirectoryUser? LoadUserFromCache(AhHttpApplication app) => WebSecurity.LoadCachedUser(app.Context);
        /// <summary>
        /// Runs the handler's own validator if it has one, otherwise attribute-based checks.
        /// Anonymous denials are turned into a log-in redirect, and any
        /// SecuredTaskValidationException into a redirect to its URL; a denial for a signed-in user
        /// is not caught here, so it propagates and ErrorAsync renders it as a 403 page.
        /// </summary>
        private static void ValidatePrivileges(AhHttpApplication app, IHttpAsyncHandler handler)
        {
            try
            {
                if (handler is IPrivilegesValidator validator)
                    validator.ValidatePrivileges();
                else
                    ValidateSecuredTasks(app, handler);
            }
            catch (SecuredTaskDeniedException) when (WebUserContext.IsAnonymous) // just send back to log in page if anon
            {
                // The redirect handler replaces Context.Handler, so the original handler does not
                // run for this request.
                app.Context.Handler = new RedirectHandler(LogInPage.BuildUrl(true)).GetHttpHandler(new(app.Context, null, null, null));
            }
            catch (SecuredTaskValidationException stve)
            {
                app.Context.Handler = new RedirectHandler(stve.RedirectUrl).GetHttpHandler(new(app.Context, null, null, null));
            }
        }
        /// <summary>
        /// Throws rather than returning a result. A delegating handler is checked against task
        /// attributes on its method, or on the declaring type when the method has none. A simple
        /// page with no task attributes path only needs any privilege, and other handlers are
        /// checked against their own type attributes with feed scope from their interfaces.
        /// </summary>
        private static void ValidateSecuredTasks(AhHttpApplication app, IHttpAsyncHandler handler)
        {
            // Exempted paths skip all attribute checks, matching the anonymous user that
            // AuthorizeRequestAsync assigns to them.
            if (SkipAuthentication(app.Context.Request))
                return;

            if (handler is IDelegatingHttpHandler delegator)
            {
                var method = delegator.Method;
                // A method marked this way gets no checks here at all.
                if (method.GetCustomAttribute<ForceManualTaskValidationAttribute>() != null)
                    return;

                var attrs = method.GetCustomAttributes<SecuredTaskRequiredAttribute>();
                if (!attrs.Any())
                    attrs = method.DeclaringType!.GetCustomAttributes<SecuredTaskRequiredAttribute>();

                // On the delegating path the feed group is always null and only a feedId from the
                // request can scope the check.
                int? feedId;
                int? feedGroupId = null;
                var context = app.Context;
                foreach (var a in attrs)
                {
                    // The query string wins over the form: "?feedId=5" gives 5 even if the form
                    // also posts a feedId; a missing or non-numeric value gives null. Each
                    // attribute must pass, so one failing task denies the request, and no
                    // attributes means nothing is denied.
                    feedId = AH.ParseInt(context.Request.QueryString["feedId"]) ?? AH.ParseInt(context.Request.Form["feedId"]);
                    if (!WebUserContext.IsAuthorizedForTask((ProGetSecuredTask)a.Task, feedId, feedGroupId))
                    {
                        if (WebUserContext.IsAnonymous)
                            throw new SecuredTaskValidationException(LogInPage.BuildUrl(true));
                        else
                            throw new SecuredTaskDeniedException(a.Task, WebUserContext.UserInfo!.Name);
                    }
                }
            }
            else if (handler is SimplePageBase && !WebUserContext.HasPrivileges())
            {
                // SimplePage pages always need at least one of the privileges
                if (WebUserContext.IsAnonymous)
                    throw new SecuredTaskValidationException(LogInPage.BuildUrl(true));
                else
                    throw new HttpException(403, "The current user \"" + WebUserContext.UserInfo!.Name + "\" does not have any privileges in the system.");
            }
            else
            {
                // Handlers that don't implement the scoping interfaces are checked with null feed
                // and feed group IDs.
                int? feedId = (handler as IScopedByFeed)?.FeedId;
                int? feedGroupId = (handler as IScopedByFeedGroup)?.FeedGroupId;

                var attributes = handler.GetType().GetCustomAttributes<SecuredTaskRequiredAttribute>();
                foreach (var a in attributes)
                {
                    if (!WebUserContext.IsAuthorizedForTask((ProGetSecuredTask)a.Task, feedId, feedGroupId))
                    {
                        if (WebUserContext.IsAnonymous)
                        {
                            throw new SecuredTaskValidationException(LogInPage.BuildUrl(true));
                        }
                        else
                        {
                            throw new SecuredTaskDeniedException(a.Task, WebUserContext.UserInfo!.Name);
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Exempts "/v2/" paths carrying a Bearer Authorization header, then defers to the URL list
        /// with the path lowercased. Example: "/V2/tags" with "Bearer abc" returns true here, while
        /// "/Resources/app.js" returns true only through the lowercased list check.
        /// </summary>
        private static bool SkipAuthentication(AhHttpRequest request)
        {
            var path = request.Url.AbsolutePath;
            if (path.StartsWith("/v2/", StringComparison.OrdinalIgnoreCase) && !string.IsNullOrEmpty(request.Headers["Authorization"]) && request.Headers["Authorization"]!.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            return SkipAuthentication(path.ToLower());
        }
        /// <summary>
        /// Expects a lowercase path, since the comparisons below are ordinal and case-sensitive.
        /// "/debug/integrated-auth..." is excluded from the debug exemption, so
        /// "/debug/integrated-auth/test" returns false while "/debug/info" returns true; "/v2/"
        /// matches only exactly.
        /// </summary>
        public static bool SkipAuthentication(string url)
        {
            return url.StartsWith("/resources/")
                || (url.StartsWith("/debug/") && !url.StartsWith("/debug/integrated-auth"))
                || url.StartsWith("/pages/")
                || url.StartsWith("/controls/")
                || url.Equals("/v2/") // the root end point for V2
                || url.StartsWith("/errors/")
                || url.StartsWith("/log-in")
                || url.StartsWith("/log-off")
                || url.StartsWith("/errors/user-not-found")
                || url.StartsWith("/errors/directory")
                || url.StartsWith("/saml-acs-callback");
        }
        /// <summary>
        /// Writes the message with URL, referrer, user, user agent, client IP and stack trace;
        /// missing referrer or user names are shown as "(not set)" or "(unknown)".
        /// </summary>
        public static void LogHttpException(MessageLevel level, AhHttpApplication app, Exception ex)
        {
            Logger.Log(level,
                "An error occurred in the web application: " + ex.Message, "Web",
                string.Format("URL: {0}\r\nReferrer: {1}\r\nUser: {2}\r\nUser Agent: {3}\r\nIP Address: {4}\r\nStack trace: {5}",
                    app.Context.Request.Url.ToString(),
                    app.Context.Request.UrlReferrer != null ? app.Context.Request.UrlReferrer.ToString() : "(not set)",
                    app.Context.User != null && app.Context.User.Identity != null && !string.IsNullOrEmpty(app.Context.User.Identity.Name) ? app.Context.User.Identity.Name : "(unknown)",
                    AH.CoalesceString(app.Context.Request.UserAgent, "(unknown)"),
                    app.Context.Request.GetClientIPAddress(),
                    ex.StackTrace
                ),
                ex
            );
        }
        /// <summary>
        /// Refreshes the web node ID every five minutes until the token is cancelled. Failures of a
        /// single refresh are swallowed so the loop keeps going, and cancellation during the delay
        /// ends the loop quietly.
        /// </summary>
        private static async Task RegisterWebNodeAsync(CancellationToken stopToken)
        {
            try
            {
                while (!stopToken.IsCancellationRequested)
                {
                    try
                    {
                        _ = await ClusterNodeConfiguration.GetOrUpdateWebId(forceUpdate: true).ConfigureAwait(false);
                    }
                    catch
                    {
                        // do nothing, we are only doing this opportunistically right now
                    }

                    await Task.Delay(TimeSpan.FromMinutes(5), stopToken).ConfigureAwait(false);
                }
            }
            catch (OperationCanceledException)
            {

            }
        }

        /// <summary>
        /// Runs after privilege checks. Invalid or expired keys and sandbox-prohibited handlers
        /// raise a LicensingException, which is caught below and replaced by a redirect to the
        /// licensing overview; an ActivationException raised when activation failed and the grace
        /// period has ended is thrown from this method.
        /// </summary>
        private static async Task ValidateLicenseAndRedirectIfInvalidAsync(AhHttpApplication app)
        {
            var url = app.Context.Request.Url.AbsolutePath;
            // These prefixes are compared case-insensitively and "/pages" and "/controls" have no
            // trailing slash, so for example "/PagesExtra" is also exempt.
            if (url.EndsWith("/favicon.ico", StringComparison.OrdinalIgnoreCase) || url.StartsWith("/resources/", StringComparison.OrdinalIgnoreCase) || url.StartsWith("/pages", StringComparison.OrdinalIgnoreCase) || url.StartsWith("/controls", StringComparison.OrdinalIgnoreCase))
                return;

            var handler = app.Context.Handler;
            // A handler replaced earlier, such as the log-in redirect from ValidatePrivileges, is
            // what is checked here.
            if (handler == null || DatabaseMan.DatabaseUnavailable)
                return;

            // A license is required unless the handler opts out through ILicenseable or the
            // attribute; the attribute wins even when ILicenseable says a license is required.
            bool requireLicense = (handler as ILicenseable)?.LicenseRequired ?? true;
            if (Attribute.IsDefined(handler.GetType(), typeof(LicenseNotRequiredAttribute)))
                requireLicense = false;

            try
            {
                var status = LicensingInformation.Current;
                // When no license is required, an invalid or expired key simply ends the check,
                // skipping activation and sandbox checks.
                if (!status.IsLicenseKeyValid || status.IsLicenseKeyExpired)
                {
                    // invalid or expired license
                    if (requireLicense)
                        throw new LicensingException(status.LicenseKeyStatusDescription!);

                    return;
                }

                if (!status.IsActivationCodeValid)
                {
                    // auto-activate if possible
                    try
                    {
                        // A failed auto-activation is only logged; the status is re-read
                        // afterwards either way.
                        await LicensingInformation.AutoActivateAsync().ConfigureAwait(false);
                    }
                    catch (Exception ex)
                    {
                        Logger.Log(MessageLevel.Error, "Unable to auto-activate license. Error was: " + ex.Message, "Activation", ex.StackTrace, ex);
                    }

                    status = LicensingInformation.Current;
                }

                // may still not be activated
                if (!status.IsActivationCodeValid && !status.InActivationGracePeriod && requireLicense)
                    throw new ActivationException(status.ActivationCodeStatusDescription!);

                // Sandbox restrictions apply only to handlers that require a license and carry the
                // prohibiting attribute.
                if (requireLicense)
                {
                    // check to make sure that the page is not prohibited for sandbox licenses
                    if ((status.LicenseKey?.LicenseType == ProGetLicenseType.Sandbox) && Attribute.IsDefined(handler.GetType(), typeof(SandboxProhibitedAttribute)))
                    {
                        throw new LicensingException("This is not available to sandbox licenses.");
                    }
                }
            }
            catch (LicensingException)
            {
                app.Context.Handler = new RedirectHandler(LicensingOverviewPage.BuildUrl()).GetHttpHandler(new(app.Context, null, null, null));
            }
        }

        /// <summary>
        /// CallerFilePath fills in the compile-time path of the calling source file, and the
        /// directory part is returned; a path with no directory yields an empty span.
        /// </summary>
        private static ReadOnlySpan<char> GetWebRoot([CallerFilePath] string? filePath = null)
        {
            return Path.GetDirectoryName(filePath);
        }

        /// <summary>
        /// Answers with status 500 and a plain-text message, used for non-page handlers while the
        /// database is offline.
        /// </summary>
        private sealed class DatabaseOfflineApiHandler : Privobex.Web.Handlers.SimpleHandler
        {
            protected override void ProcessRequest(AhHttpContext context)
            {
                context.Response.StatusCode = 500;
                // When no database error was recorded, the parentheses are left empty.
                context.Response.Write("Failed to Connect to the Database (" + DatabaseMan.DatabaseError?.Message + ")\n\nThere was an error connecting to the database on startup, which means it could be offline or an issue with the connection string. Visit the ProGet UI to attempt to reconnect.");
            }
        }

        [EventMetric("Privobex", "Web", "Request")]
        private sealed class RequestEventMetric
        {
            /// <summary>
            /// The type itself is used as the Items key, so the begin, map and end hooks all find
            /// the same metric.
            /// </summary>
            public static readonly Type Key = typeof(RequestEventMetric);
            /// <summary>
            /// Started at construction, so Duration is measured from begin-request until it is read
            /// when the metric is written.
            /// </summary>
            private readonly Stopwatch stopwatch = Stopwatch.StartNew();

            public RequestEventMetric(string url, string? userAgent, string ipAddress)
            {
                this.Url = url;
                this.UserAgent = userAgent;
                this.IPAddress = ipAddress;
            }

            [EventMetricValue("StartTime", SummaryFunction.Count, null, Caption = "Start Time")]
            public DateTimeOffset StartTime { get; } = DateTimeOffset.Now;
            [EventMetricValue("Url", SummaryFunction.Count, null, Caption = "URL")]
            public string Url { get; }
            [EventMetricValue("Handler", SummaryFunction.Count, null)]
            public string? Handler { get; set; }
            /// <summary>
            /// Duration is computed each time it is read, so the logged value depends on when
            /// EventMetric.Write reads it.
            /// </summary>
            [EventMetricValue("Duration", SummaryFunction.Average, "ms")]
            public TimeSpan Duration => this.stopwatch.Elapsed;
            [EventMetricValue("Exception", SummaryFunction.Count, null)]
            public Exception? Exception { get; set; }
            [EventMetricValue("StatusCode", SummaryFunction.Count, null, Caption = "HTTP Status Code")]
            public int StatusCode { get; set; }
            [EventMetricValue("UserAgent", SummaryFunction.Count, null, Caption = "User Agent")]
            public string? UserAgent { get; }
            [EventMetricValue("IPAddress", SummaryFunction.Count, null, Caption = "IP Address")]
            public string IPAddress { get; }
        }

        /// <summary>
        /// Each call returns a new handler map.
        /// </summary>
        [GeneratedPageFreeHandler]
        private static Privobex.Web.Handlers.Handler? CreatePageFreeHandler() => new PageFreeHandlerMap();
    }
}

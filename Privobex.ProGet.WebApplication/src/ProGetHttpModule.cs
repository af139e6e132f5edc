/*
 * Runs each stage of the web request pipeline and takes over the host's authentication,
 * authorization, error and handler-mapping stages. BeginRequest adds the version and edition
 * headers and, when Loupe is enabled, stores a RequestEventMetric in the request items.
 * PostMapRequestHandler fills that metric, binds arguments and then checks privileges and the
 * license. EndRequest writes the metric. Authentication sets the principal. Authorization turns it
 * into the user record stored under "ProGetUserInfo". An unreachable database short-circuits most
 * stages. Errors thrown by the earlier stages, such as UserNotFoundException or
 * LicensingException, are turned into redirects or error pages by ErrorAsync.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using Gibraltar.Agent.Metrics;
using Privobex.Diagnostics;
using Privobex.Extensibility.UserDirectories;
using Privobex.Licensing;
using Privobex.ProGet.ClusterManagement;
using Privobex.ProGet.Data;
using Privobex.ProGet.Licensing;
using Privobex.ProGet.Web.Security;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Handlers;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using RDir = Privobex.ProGet.WebApplication.Pages.Administration.Licensing.LicensingOverviewPage;

namespace Privobex.ProGet.WebApplication;

internal sealed class ProGetHttpModule : PrivobexHttpModule
{
    /// <summary>
    /// Taken from the assembly that holds ProGetConfig and sent in the version header on every
    /// request.
    /// </summary>
    private static readonly Version version = typeof(ProGetConfig).Assembly.GetName().Version;
    /// <summary>
    /// Maps a raw logon name to its parsed user name for the life of the process, with no eviction.
    /// Names that fail to parse are stored as null too, so each distinct logon string is parsed
    /// once.
    /// </summary>
    private static readonly ConcurrentDictionary<string, string> logonUserCache = new();

    private readonly IHttpClientFactory httpClientFactory;

    public ProGetHttpModule(IHttpClientFactory httpClientFactory)
    {
        this.httpClientFactory = httpClientFactory;
    }

    /// <summary>
    /// While the database is unavailable no limit is reported; otherwise the configured concurrency
    /// limit applies.
    /// </summary>
    public override int? MaximumConcurrentRequests => DatabaseMan.DatabaseUnavailable ? null : ProGetConfig.Web.ConcurrentRequestLimit;

    protected override bool IntegratedAuthenticationEnabled => ProGetConfig.Web.IntegratedAuthenticationEnabled;

    protected override Task BeginRequestAsync(AhHttpApplication app)
    {
        // The edition is reported as "unknown" here because no license lookup is attempted without
        // a database.
        if (DatabaseMan.DatabaseUnavailable)
        {
            // no database means that there aren't users, and we don't know how to upgrade or display pages, just send back a database is offline page
            app.Response.AddHeader("X-ProGet-Version", version.ToString());
            app.Response.AddHeader("X-ProGet-Edition", "unknown");
            return Task.CompletedTask;
        }

        // The metric goes in the request items keyed by its own type, so EndRequest and
        // PostMapRequestHandler can find it again.
        if (Loupe.Enabled)
        {
            // for instrumentation
            ((IDictionary<object, object>)app.Context.Items)[RequestEventMetric.Key] = new RequestEventMetric(app.Context.Request.Url.AbsolutePath, app.Context.Request.UserAgent, app.Context.Request.UserHostAddress);
        }

        // Trident identifies Internet Explorer; IE=edge asks it to use its newest document mode.
        if (!string.IsNullOrEmpty(app.Request.UserAgent) && app.Request.UserAgent.Contains("Trident"))
            app.Response.AddHeader("X-UA-Compatible", "IE=edge");

        app.Response.AddHeader("X-ProGet-Version", version.ToString());
        app.Response.AddHeader("X-ProGet-Edition", formatLicenseType(LicensingInformation.Current?.LicenseKey));

        return Task.CompletedTask;

        // Maps the license to the edition that is advertised. For example, a Basic key with the
        // enterprise trial setting on gives "enterprise". An Enterprise key without
        // HighAvailability gives "basic". A null key makes LicenseType null, which falls to the
        // "unknown" arm.
        static string formatLicenseType(ProGetLicenseKey? key) => key?.LicenseType switch
        {
            ProGetLicenseType.Free => "free",
            ProGetLicenseType.Basic when ProGetConfig.Licensing.EnterpriseTrial => "enterprise",
            ProGetLicenseType.Basic => "basic",
            ProGetLicenseType.Enterprise when key.HighAvailability => "enterprise",
            ProGetLicenseType.Enterprise => "basic",
            _ => "unknown"
        };
    }
    protected override string? GetIntegratedAuthenticationUserName(AhHttpApplication app, string logonUser)
    {
        if (string.IsNullOrEmpty(logonUser))
            return null;

        var handler = app.Context?.Handler;

        // Integrated authentication is skipped when the attribute is on the handler's own type,
        // or, for a delegating handler, on the type that declares its target method.
        if (handler != null
            && (Attribute.IsDefined(handler.GetType(), typeof(SkipIntegratedAuthenticationAttribute))
                || (handler is IDelegatingHttpHandler del && Attribute.IsDefined(del.Method?.DeclaringType!, typeof(SkipIntegratedAuthenticationAttribute))))
        )
            return null;

        // The cache is keyed by the raw logon string, so each lookup after the first skips
        // parsing.
        return logonUserCache.GetOrAdd(logonUser, u => WebSecurity.TryParseLogonUser(u)?.Name);
    }
    protected override Task AuthenticateRequestAsync(AhHttpApplication app)
    {
        if (DatabaseMan.DatabaseUnavailable)
        {
            // no database means that there aren't users, and we don't know how to upgrade or display pages, just send back a database is offline page
            app.Context.User = UnknownPrincipal;
            return Task.CompletedTask;
        }

        // The original logon name is read from the request items; if that entry is absent the
        // value is null and the integrated branches below do nothing.
        var logonUser = ((IDictionary<object, object>)app.Context.Items)["ORIGINAL_LOGON_USER"]?.ToString();
        // Forms authentication takes precedence; once it succeeds, integrated authentication is
        // never consulted for this request.
        var loggedInUser = AttemptFormsAuthentication(app.Context);
        if (loggedInUser)
            return Task.CompletedTask;

        var handler = app.Context.Handler;

        if (IntegratedAuthenticationEnabled)
        {
            // A UI page is refused with 401 instead of being served anonymously when integrated
            // authentication is the only login method, no logon name came with the request, and
            // the anonymous user may perform at least one task.
            if (handler is SimplePageBase
                && !ProGetConfig.Web.UsernamePasswordAuthenticationEnabled
                && !ProGetConfig.Web.SAMLAuthenticationEnabled
                && string.IsNullOrEmpty(logonUser)
                && UserContext.CurrentTaskChecker.CanPerformAnyTask(UserDirectory.AnonymousUser)
            )
            {
                app.Context.User = UnknownPrincipal;
                app.Context.Response.StatusCode = 401;
                return Task.CompletedTask;
            }

            // The log-in and log-out pages are excluded, so an integrated identity is never
            // applied while a user is signing in or out.
            if (handler is not Pages.LogInPage
                && handler is not Pages.LogOutPage
                && !string.IsNullOrEmpty(logonUser)
            )
            {
                var returnedLogonUser = GetIntegratedAuthenticationUserName(app, logonUser);

                if (returnedLogonUser != null)
                {
                    // On success the principal is set and the request items are flagged, so the
                    // checks below that fall back to the anonymous principal are skipped.
                    app.Context.User = MakePrincipal(returnedLogonUser);

                    ((IDictionary<object, object>)app.Context.Items)["IntegratedAuthInclused"] = true;
                    return Task.CompletedTask;
                }
            }
        }

        // A handler implementing IAuthenticationRequired decides for itself. The
        // AuthenticationNotRequired attribute is only consulted when that interface is absent.
        if (handler is IAuthenticationRequired authReq)
        {
            if (!authReq.AuthenticationRequired)
                app.Context.User = UnknownPrincipal;
        }
        else if (handler != null && Attribute.IsDefined(handler.GetType(), typeof(AuthenticationNotRequiredAttribute)))
        {
            app.Context.User = UnknownPrincipal;
        }

        return Task.CompletedTask;
    }
    protected override Task AuthorizeRequestAsync(AhHttpApplication app)
    {
        // RAPI resource requests aren't authenticated
        if (DatabaseMan.DatabaseUnavailable || SkipAuthentication(app.Context.Request))
        {
            ((IDictionary<object, object>)app.Context.Items)["ProGetUserInfo"] = UserDirectory.AnonymousUser;
            return Task.CompletedTask;
        }

        // An authenticated identity whose name equals the anonymous user's name is still treated
        // as not logged in.
        var loggedInUser = app.Context?.User?.Identity?.IsAuthenticated == true && app.Context.User.Identity.Name != UserDirectory.AnonymousUser.Name;

        IUserDirectoryUser userInfo;
        if (!loggedInUser)
            userInfo = UserDirectory.AnonymousUser;
        else
        {
            userInfo = LoadUserFromCache(app);
            if (userInfo == null)
            {
                // When the cached user record is missing, the request falls back to anonymous if
                // integrated auth is on and anonymous has any task. It also falls back for the
                // identity named "Uninclused", or for a domain-style name under forms auth. Any
                // other case throws.
                var defaultIsAnonymous = IntegratedAuthenticationEnabled && UserContext.CurrentTaskChecker.CanPerformAnyTask(UserDirectory.AnonymousUser);

                if (defaultIsAnonymous)
                    userInfo = UserDirectory.AnonymousUser;
                else if (app.Context!.User.Identity!.Name!.Equals("Uninclused"))
                    userInfo = UserDirectory.AnonymousUser;
                else
                {
                    if (!IntegratedAuthenticationEnabled && (app.Context.User.Identity?.Name?.Contains("\\") == true))
                    {
                        // users should never be using domain names with forms auth
                        userInfo = UserDirectory.AnonymousUser;
                    }
                    else
                    {
                        // ErrorAsync turns this exception into a redirect to the user-not-found
                        // page. That page's path is on the SkipAuthentication list, so the
                        // redirected request is authorized as anonymous instead of throwing again.
                        throw new UserNotFoundException(app.Context.User.Identity.Name);
                    }
                }
            }
        }

        ((IDictionary<object, object>)app.Context!.Items)["ProGetUserInfo"] = userInfo;
        return Task.CompletedTask;
    }
    protected override Task EndRequestAsync(AhHttpApplication app)
    {
        // Completes the metric created in BeginRequest with the final status and any error, then
        // writes it.
        if (Loupe.Enabled)
        {
            // for instrumentation
            if (((IDictionary<object, object>)app.Context.Items)[RequestEventMetric.Key] is RequestEventMetric metric)
            {
                metric.StatusCode = app.Context.Response.StatusCode;
                metric.Exception = app.Context.Error;
                EventMetric.Write(metric);
            }
        }

        return base.EndRequestAsync(app);
    }
    /// <summary>
    /// Picks the error response by exception type. Directory, missing-user and licensing failures
    /// become redirects to their pages. Other failures are logged and then shown as plain text, as
    /// an error page, or left to the host.
    /// </summary>
    protected override async Task ErrorAsync(AhHttpApplication app)
    {
        var ex = app.Context.Error;
        if (ex == null)
            return;

        switch (ex)
        {
            case UserDirectoryLoadException ue:
                app.Context.Response.Redirect(Pages.Errors.UserDirectoryErrorPage.BuildUrl(ue.Id, ue.Name));
                break;

            case UserNotFoundException und:
                app.Context.Response.Redirect(Pages.Errors.UserNotFoundErrorPage.BuildUrl(und.UserName));
                break;

            case LicensingException:
                app.Context.Response.Redirect(RDir.BuildUrl());
                break;

            default:
                // Only one level of TargetInvocationException is unwrapped, so the message and
                // stack trace logged are those of the exception raised inside the invoked method.
                ex = (ex as TargetInvocationException)?.InnerException ?? ex;

                LogHttpException(MessageLevel.Error, app, ex);

                // if a handler exists, and it has one of these interfaces, it "owns" the IHttpModule chain
                if (ShouldWriteExceptionAsText(app.Context.Handler))
                {
                    // If the response can't be cleared, the method returns without clearing the
                    // error, so the host's own error handling still sees it.
                    try
                    {
                        app.Response.Clear();
                    }
                    catch
                    {
                        return;
                    }

                    app.Context.Server.ClearError();

                    WriteTextException(app.Context.Response, ex);

                    return;
                }

                WebError? error = null;

                // A denied task always produces a 403 page, even when friendly error pages are
                // turned off.
                if (ex is SecuredTaskDeniedException)
                {
                    error = new WebError(System.Net.HttpStatusCode.Forbidden, "Unauthorized Request", new Exception("You are not authorized for the requested task.", ex));
                }
                else if (DisplayFriendlyErrorPage())
                {
                    // Security exceptions become 403, HttpException keeps its own status code and
                    // message, and everything else becomes 500.
                    error = ex switch
                    {
                        System.Security.SecurityException => new WebError(System.Net.HttpStatusCode.Forbidden, "Unauthorized Request", new Exception("You are not authorized for the requested task.", ex)),
                        HttpException he => new WebError((System.Net.HttpStatusCode)he.HttpCode, he.Message, ex),
                        _ => new WebError(System.Net.HttpStatusCode.InternalServerError, "Server Error", ex)
                    };
                }

                // With no WebError built, the error is left uncleared for the host to report.
                if (error != null)
                {
                    app.Context.Server.ClearError();

                    try
                    {
                        app.Response.Clear();
                        // The error page is rendered inline into the cleared response; if that
                        // fails, the error is cached and the client is redirected to the page with
                        // the cache id.
                        await new Pages.ErrorPage(error).ProcessRequestAsync(app.Context).ConfigureAwait(false);
                    }
                    catch
                    {
                        /* error at this point means there's a serious problem, so just redirect to the Error page so the ErrorPage boilerplate can remain buffered in the Client */
                        var id = WebError.AddToCache(error);
                        app.Response.Redirect(Pages.ErrorPage.BuildUrl(id));
                    }
                }

                break;
        }
    }
    protected override async Task PostMapRequestHandlerAsync(AhHttpApplication app)
    {
        var handler = app.Context.Handler;
        if (handler == null)
        {
            // No handler was mapped, so a 404 error page becomes the handler and the miss is
            // logged at debug level with the URL, user and user agent.
            app.Context.Handler = new Pages.ErrorPage(new WebError(System.Net.HttpStatusCode.NotFound, "Not Found", new Exception("There is no page or resource at the URL you requested: " + app.Request.Url.AbsolutePath)));
            Logger.Log(MessageLevel.Debug, "An \"HTTP 404 Not Found\" occurred in the web application", category: "HTTP", details: $"URL: {app.Context.Request.Url}\r\n" + $"User: {AH.CoalesceString(app.Context.User?.Identity?.Name, "(unknown)")}\r\n" + $"User Agent: {AH.CoalesceString(app.Context.Request.UserAgent, "(unknown)")}");
            return;
        }

        // During a database outage, UI pages are redirected to the database-unavailable page and
        // other handlers get a plain-text 500. Resource handlers and handlers marked
        // DatabaseNotRequired are not affected.
        if (!(handler is IHttpResourceHandler)
            && DatabaseMan.DatabaseUnavailable
            && !Attribute.IsDefined(handler.GetType(), typeof(DatabaseNotRequiredAttribute))
        )
        {
            if (handler is Pages.ProGetSimplePage)
                app.Context.Handler = new RedirectHandler(Pages.Administration.Database.DatabaseUnavailablePage.BuildUrl());
            else
                app.Context.Handler = new DatabaseOfflineApiHandler();

            return;
        }

        if (Loupe.Enabled)
        {
            // for instrumentation
            if (((IDictionary<object, object>)app.Context.Items)[RequestEventMetric.Key] is RequestEventMetric metric)
                metric.Handler = handler?.GetType().FullName;
        }

        // Arguments are bound first, then privileges are checked, then the license; either check
        // may replace the handler with a redirect.
        HttpArgumentProvider.InitializeArguments(handler, app.Context);

        ValidatePrivileges(app, handler);
        await ValidateLicenseAndRedirectIfInvalidAsync(app);
    }

    private static bool DisplayFriendlyErrorPage()
    {
        // For example, a CustomErrors value of "Off" (any casing) disables friendly pages. A null
        // value falls through ?? to false, so friendly pages stay on while the database is
        // reachable.
        return !(DatabaseMan.DatabaseUnavailable || (ProGetConfig.Web.CustomErrors?.Equals("off", StringComparison.OrdinalIgnoreCase) ?? false));
    }
    private static IUserDirectoryUser? LoadUserFromCache(AhHttpApplication app)
    {
        return WebSecurity.LoadCachedUser(app.Context);
    }
    /// <summary>
    /// A handler implementing IPrivilegesValidator checks itself; any other handler is checked
    /// against its SecuredTaskRequired attributes.
    /// </summary>
    private static void ValidatePrivileges(AhHttpApplication app, IHttpAsyncHandler handler)
    {
        try
        {
            if (handler is IPrivilegesValidator secHandler)
                secHandler.ValidatePrivileges();
            else
                ValidateSecuredTasks(app, handler);
        }
        catch (SecuredTaskDeniedException) when (WebUserContext.IsAnonymous)
        {
            // The filter only catches denials for anonymous users, sending them to log in. A
            // denial for a signed-in user propagates to ErrorAsync, which renders it as 403.
            app.Context.Handler = new RedirectHandler(Pages.LogInPage.BuildUrl(true), false).GetHttpHandler(new GetHandlerParams(app.Context));
        }
        catch (SecuredTaskValidationException ex)
        {
            app.Context.Handler = new RedirectHandler(ex.RedirectUrl, false).GetHttpHandler(new GetHandlerParams(app.Context));
        }
    }
    /// <summary>
    /// Throws SecuredTaskValidationException for anonymous users, so they are sent to log in.
    /// Throws SecuredTaskDeniedException, or HttpException 403, for signed-in users who lack the
    /// privilege.
    /// </summary>
    private static void ValidateSecuredTasks(AhHttpApplication app, IHttpAsyncHandler handler)
    {
        if (SkipAuthentication(app.Context.Request))
            return;

        if (handler is IDelegatingHttpHandler del)
        {
            // Methods marked ForceManualTaskValidation are skipped here. Otherwise method-level
            // SecuredTaskRequired attributes take precedence, and the class-level ones are used
            // only when the method has none.
            var method = del.Method;
            // for these, we'll already validate security tasks via the propValue validations
            if (method.GetCustomAttribute<ForceManualTaskValidationAttribute>() == null)
            {
                var securedTasks = method.GetCustomAttributes<SecuredTaskRequiredAttribute>();
                if (!securedTasks.Any())
                {
                    // try class-level
                    securedTasks = method.DeclaringType!.GetCustomAttributes<SecuredTaskRequiredAttribute>();
                }

                foreach (var t in securedTasks)
                {
                    // The feed id comes from the query string first and the form second. An
                    // unparsable or missing value gives null, and the check is then made without a
                    // feed scope.
                    var feedId = AH.ParseInt(app.Context.Request.QueryString["feedId"]) ?? AH.ParseInt(app.Context.Request.Form["feedId"]);

                    // Every listed task must pass; the first one that fails ends the loop with an
                    // exception.
                    if (!WebUserContext.IsAuthorizedForTask((ProGetSecuredTask)t.Task, feedId))
                    {
                        if (WebUserContext.IsAnonymous)
                            throw new SecuredTaskValidationException(Pages.LogInPage.BuildUrl(true));

                        throw new SecuredTaskDeniedException(t.Task, WebUserContext.UserInfo!.Name);
                    }
                }
            }
        }
        else if (handler is SimplePageBase && !WebUserContext.HasPrivileges())
        {
            if (WebUserContext.IsAnonymous)
                throw new SecuredTaskValidationException(Pages.LogInPage.BuildUrl(true));

            throw new HttpException(403, "The current user \"" + WebUserContext.UserInfo!.Name + "\" does not have any privileges in the system.");
        }
        else
        {
            // For other handlers, only IScopedByFeed handlers supply a feed id; the rest are
            // checked with null.
            var feedId = (handler as IScopedByFeed)?.FeedId;

            var securedTasks = handler.GetType().GetCustomAttributes<SecuredTaskRequiredAttribute>();
            foreach (var t in securedTasks)
            {
                if (!WebUserContext.IsAuthorizedForTask((ProGetSecuredTask)t.Task, feedId))
                {
                    if (WebUserContext.IsAnonymous)
                        throw new SecuredTaskValidationException(Pages.LogInPage.BuildUrl(true));

                    throw new SecuredTaskDeniedException(t.Task, WebUserContext.UserInfo!.Name);
                }
            }
        }
    }

    private static bool SkipAuthentication(AhHttpRequest request)
    {
        var absolutePath = request.Url.AbsolutePath;
        // A bearer-token request under /v2/ is exempt from the checks here. A /v2/ request without
        // one is exempt only when the path is exactly "/v2/".
        if (absolutePath.StartsWith("/v2/", StringComparison.OrdinalIgnoreCase) && !string.IsNullOrEmpty(request.Headers["Authorization"]) && request.Headers["Authorization"].StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase))
            return true;

        // The path is lowercased before matching, so "/Resources/app.css" becomes
        // "/resources/app.css" and matches the first prefix.
        return SkipAuthentication(absolutePath.ToLower());
    }

    public static bool SkipAuthentication(string url) => url.StartsWith("/resources/") || url.StartsWith("/debug/") || url.StartsWith("/pages/") || url.StartsWith("/controls/") || url.Equals("/v2/")
        || url.StartsWith("/errors/") || url.StartsWith("/log-in") || url.StartsWith("/log-off") || url.StartsWith("/errors/user-not-found") || url.StartsWith("/errors/directory") || url.StartsWith("/saml-acs-callback");

    public static void LogHttpException(MessageLevel level, AhHttpApplication app, Exception ex)
    {
        // The referrer and user fall back to "(not set)" and "(unknown)" when absent, so logging
        // never dereferences a missing value.
        Logger.Log(level, "An error occurred in the web application: " + ex.Message, "Web", string.Format("URL: {0}\r\nReferrer: {1}\r\nUser: {2}\r\nUser Agent: {3}\r\nStack trace: {4}", app.Context.Request.Url.ToString(), app.Context.Request.UrlReferrer != null ? app.Context.Request.UrlReferrer.ToString() : "(not set)", (app.Context.User != null && app.Context.User.Identity != null && !string.IsNullOrEmpty(app.Context.User.Identity.Name)) ? app.Context.User.Identity.Name : "(unknown)", AH.CoalesceString(app.Context.Request.UserAgent, "(unknown)"), ex.StackTrace), ex);
    }

    /// <summary>
    /// Refreshes this node's web id every five minutes until cancelled. Refresh failures are
    /// swallowed, but cancellation during the delay ends the loop by throwing from Task.Delay.
    /// </summary>
    private static async Task RegisterWebNodeAsync(CancellationToken stopToken)
    {
        while (!stopToken.IsCancellationRequested)
        {
            try
            {
                _ = await ClusterNodeConfiguration.GetOrUpdateWebId(true).ConfigureAwait(false);
            }
            catch
            {
                // ignored
            }

            await Task.Delay(TimeSpan.FromMinutes(5), stopToken).ConfigureAwait(false);
        }
    }
    /// <summary>
    /// Static files, /pages and /controls paths, requests with no handler, and database outages are
    /// all let through. Other requests are checked for a valid, unexpired key and then for a valid
    /// activation.
    /// </summary>
    private static async Task ValidateLicenseAndRedirectIfInvalidAsync(AhHttpApplication app)
    {
        var absolutePath = app.Context.Request.Url.AbsolutePath;

        // Always allow
        if (absolutePath.EndsWith("/favicon.ico", StringComparison.OrdinalIgnoreCase)
            || absolutePath.StartsWith("/resources/", StringComparison.OrdinalIgnoreCase)
            || absolutePath.StartsWith("/pages", StringComparison.OrdinalIgnoreCase)
            || absolutePath.StartsWith("/controls", StringComparison.OrdinalIgnoreCase)
        )
        {
            return;
        }

        // If it's null then the handler probably has a custom response
        // (e.g. RemoteHelperHandler).
        // These shouldn't require a license.
        var handler = app.Context.Handler;
        if (handler == null)
            return;

        if (DatabaseMan.DatabaseUnavailable)
            return;

        // A handler is licensed unless it reports LicenseRequired false or carries
        // LicenseNotRequired; the attribute overrides the interface.
        var checkLicense = (handler as ILicenseable)?.LicenseRequired ?? true;
        if (Attribute.IsDefined(handler.GetType(), typeof(LicenseNotRequiredAttribute)))
            checkLicense = false;

        try
        {
            var details = LicensingInformation.Current;

            // An invalid or expired key on an exempt handler returns at once, so activation is
            // neither checked nor attempted.
            if (!details.IsLicenseKeyValid || details.IsLicenseKeyExpired)
            {
                if (checkLicense)
                    throw new LicensingException(details.LicenseKeyStatusDescription!);
                else
                    return;
            }

            // Activation is attempted automatically; a failure is only logged, and the licensing
            // details are read again so the check below sees any change.
            if (!details.IsActivationCodeValid)
            {
                // try to auto-activate (e.g. if connecting to different database, including an upgrade).
                try
                {
                    await LicensingInformation.AutoActivateAsync();
                }
                catch (Exception ex)
                {
                    Logger.Log(MessageLevel.Error, "Unable to auto-activate license. Error was: " + ex.Message, "Activation", ex.StackTrace, ex);
                }

                // HACK: fix up details object.
                details = LicensingInformation.Current;
            }

            // A missing activation is tolerated during the grace period and for exempt handlers.
            if (!details.IsActivationCodeValid && !details.InActivationGracePeriod && checkLicense)
                throw new ActivationException(details.ActivationCodeStatusDescription!);
        }
        catch (LicensingException)
        {
            // A LicensingException becomes a redirect to the licensing overview page, replacing
            // the mapped handler.
            app.Context.Handler = new RedirectHandler(RDir.BuildUrl(), false)
                                      .GetHttpHandler(new GetHandlerParams(app.Context));
        }
    }

    /// <summary>
    /// Uses the build-time path of this source file from CallerFilePath and returns its directory.
    /// </summary>
    private static ReadOnlySpan<char> GetWebRoot([CallerFilePath] string filePath = null) => Path.GetDirectoryName(filePath.AsSpan());

    [GeneratedPageFreeHandler]
    private static Handler CreatePageFreeHandler() => new WebApplication_GeneratedPageFreeHandler();

    /// <summary>
    /// Shared principal named "Anonymous" for requests that proceed without a signed-in user.
    /// </summary>
    private static readonly IPrincipal UnknownPrincipal = MakePrincipal("Anonymous");

    /// <summary>
    /// Answers non-page requests during a database outage with a plain-text 500 that includes the
    /// connection error's message, or nothing when no error was recorded.
    /// </summary>
    private sealed class DatabaseOfflineApiHandler : Privobex.Web.Handlers.SimpleHandler
    {
        protected override void ProcessRequest(AhHttpContext context)
        {
            context.Response.StatusCode = 500;
            context.Response.Write("Failed to Connect to the Database (" + DatabaseMan.DatabaseError?.Message + ")\r\n\r\nThere was an error connecting to the database on startup, which means it could be offline or an issue with the connection string. Visit the ProGet UI to attempt to reconnect.");
        }
    }

    /// <summary>Metric for tracking request event data.</summary>
    [EventMetric("Privobex", "Web", "Request")]
    private sealed class RequestEventMetric
    {
        /// <summary>
        /// The type object serves as the request-items key, so it can't clash with any string key.
        /// </summary>
        public static readonly Type Key = typeof(RequestEventMetric);

        public RequestEventMetric(string url, string userAgent, string ipAddress)
        {
            this.Url = url;
            this.UserAgent = userAgent;
            this.IPAddress = ipAddress;
        }

        [EventMetricValue("StartTime", SummaryFunction.Count, Caption = "Start Time")]
        public DateTimeOffset StartTime { get; } = DateTimeOffset.Now;
        [EventMetricValue("Url", SummaryFunction.Count, Caption = "URL")]
        public string Url { get; }
        [EventMetricValue("Handler", SummaryFunction.Count)]
        public string Handler { get; set; }
        [EventMetricValue("Duration", SummaryFunction.Average, "ms")]
        public TimeSpan Duration => this.stopwatch.Elapsed;
        [EventMetricValue("Exception", SummaryFunction.Count)]
        public Exception Exception { get; set; }
        [EventMetricValue("StatusCode", SummaryFunction.Count, Caption = "HTTP Status Code")]
        public int StatusCode { get; set; }
        [EventMetricValue("UserAgent", SummaryFunction.Count, Caption = "User Agent")]
        public string UserAgent { get; }
        [EventMetricValue("IPAddress", SummaryFunction.Count, Caption = "IP Address")]
        public string IPAddress { get; }

        private readonly Stopwatch stopwatch = Stopwatch.StartNew();
    }
}

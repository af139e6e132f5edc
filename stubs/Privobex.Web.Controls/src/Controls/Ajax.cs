// Stand-in for the maker's web framework: static methods that pages and controls let the browser
// call ([AjaxMethod]), and links that call them.
using System.Globalization;
using System.Reflection;
using System.Text.Json;
using Privobex.Web.Handlers;
using Privobex.Web.PageFree;
using static Privobex.PrivobexLib.Util;

namespace Privobex.Web.Handlers
{
    /// <summary>
    /// Marks a static method the browser may call through <see cref="Ajax.GetUrl"/>.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class AjaxMethodAttribute : Attribute
    {
        public AjaxMethodAttribute() { }
        /// <summary>
        /// With <paramref name="validateAntiCsrfToken"/>, the method is called only from pages
        /// of the same site: a request whose Origin (else Referer) header is missing or names
        /// another host is refused with 403.
        /// </summary>
        public AjaxMethodAttribute(bool validateAntiCsrfToken) => this.ValidateAntiCsrfToken = validateAntiCsrfToken;

        public bool ValidateAntiCsrfToken { get; }
    }

    /// <summary>
    /// Calls of [AjaxMethod] methods. The URL is the current page's path with the method named in
    /// the query string; the page serving it invokes the method instead of rendering, when the
    /// method belongs to the page or to a control the page shows (see SimplePageBase). Arguments are read by parameter name from the form, else the query string;
    /// a parameter of type AhHttpContext gets the request context. A returned value is written as
    /// JSON.
    /// </summary>
    public static class Ajax
    {
        public const string MethodField = "__AhAjax";

        public static string GetUrl(Delegate method) => GetUrl(method.Method, []);

        internal static string GetUrl(MethodInfo method, IEnumerable<KeyValuePair<string, string?>> args)
        {
            if (!method.IsStatic || !method.IsDefined(typeof(AjaxMethodAttribute)))
                throw new ArgumentException(method.Name + " is not a static [AjaxMethod] method.");

            var path = AhHttpContext.Current?.Request.Path ?? "/";
            var name = method.DeclaringType!.FullName + ", " + method.DeclaringType.Assembly.GetName().Name + "::" + method.Name;
            return path + "?" + MethodField + "=" + Uri.EscapeDataString(name)
                + string.Concat(args.Where(a => a.Value != null).Select(a => "&" + Uri.EscapeDataString(a.Key) + "=" + Uri.EscapeDataString(a.Value!)));
        }

        /// <summary>
        /// The method the request names, or null when it names none.
        /// </summary>
        internal static MethodInfo? GetRequestedMethod(AhHttpContext context)
        {
            var name = context.Request.QueryString[MethodField];
            if (name == null)
                return null;

            // Callers add their own arguments with "?" (Ajax.GetUrl(M) + "?id=1"), which then sit in
            // this value: they are split off into the query string.
            var query = name.IndexOf('?');
            if (query >= 0)
            {
                context.Request.QueryString.Add(System.Web.HttpUtility.ParseQueryString(name[(query + 1)..]));
                name = name[..query];
            }

            var separator = name.LastIndexOf("::", StringComparison.Ordinal);
            var type = separator > 0 ? Type.GetType(name[..separator], false) : null;
            return type?.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)
                .FirstOrDefault(m => m.Name == name[(separator + 2)..] && m.IsDefined(typeof(AjaxMethodAttribute)))
                ?? throw new HttpException(404, "Unknown method " + name + ".");
        }

        /// <summary>
        /// True when <paramref name="method"/> is declared by <paramref name="type"/> (or a base of
        /// it), directly or in a nested type.
        /// </summary>
        internal static bool IsDeclaredBy(MethodInfo method, Type type)
        {
            for (var t = method.DeclaringType; t != null; t = t.DeclaringType)
            {
                if (t.IsAssignableFrom(type))
                    return true;
            }
            return false;
        }

        internal static async Task InvokeAsync(AhHttpContext context, MethodInfo method)
        {
            if (method.GetCustomAttribute<AjaxMethodAttribute>()!.ValidateAntiCsrfToken)
            {
                var source = context.Request.Headers["Origin"] ?? context.Request.UrlReferrer?.ToString();
                if (source == null || !Uri.TryCreate(source, UriKind.Absolute, out var sourceUri) || !string.Equals(sourceUri.Authority, context.Request.Url.Authority, StringComparison.OrdinalIgnoreCase))
                    throw new HttpException(403, "The request did not come from a page of this site.");
            }

            var args = method.GetParameters().Select(p => GetArgument(context, p)).ToArray();
            object? result;
            try
            {
                result = method.Invoke(null, args);
            }
            catch (TargetInvocationException ex) when (ex.InnerException != null)
            {
                System.Runtime.ExceptionServices.ExceptionDispatchInfo.Throw(ex.InnerException);
                throw;
            }

            if (result is Task task)
            {
                await task.ConfigureAwait(false);
                var resultProperty = task.GetType().GetProperty("Result");
                result = method.ReturnType.IsGenericType ? resultProperty?.GetValue(task) : null;
            }

            if (result != null)
            {
                context.Response.ContentType = "application/json";
                context.Response.Write(JavaScript.ToJson(result));
            }
        }

        private static object? GetArgument(AhHttpContext context, ParameterInfo parameter)
        {
            if (parameter.ParameterType == typeof(AhHttpContext))
                return context;

            var text = context.Request.Form[parameter.Name!] ?? context.Request.QueryString[parameter.Name!];
            if (text == null)
                return parameter.HasDefaultValue ? parameter.DefaultValue : null;

            var type = Nullable.GetUnderlyingType(parameter.ParameterType) ?? parameter.ParameterType;
            try
            {
                if (type == typeof(string))
                    return text;
                if (type.IsEnum)
                    return Enum.Parse(type, text, true);
                if (type.IsPrimitive || type == typeof(decimal) || type == typeof(DateTime))
                    return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
                return JsonSerializer.Deserialize(text, type);
            }
            catch (Exception ex) when (ex is FormatException or ArgumentException or OverflowException or JsonException)
            {
                throw new HttpException(400, $"Invalid value for the {parameter.Name} argument.", ex);
            }
        }
    }
}

namespace Privobex.Web.Controls
{
    /// <summary>
    /// A call of an [AjaxMethod] method with its arguments, made when a link is clicked.
    /// </summary>
    public sealed class ActionHandlerDirective
    {
        private ActionHandlerDirective(Delegate method, params object?[] args)
        {
            var parameters = method.Method.GetParameters();
            this.Url = Ajax.GetUrl(method.Method, parameters.Zip(args, (p, a) => new KeyValuePair<string, string?>(p.Name!, ToText(a))));
        }

        public string Url { get; }

        public static ActionHandlerDirective Create(Action method) => new(method);
        public static ActionHandlerDirective Create<T1>(Action<T1> method, T1 arg1) => new(method, arg1);
        public static ActionHandlerDirective Create<T1, T2>(Action<T1, T2> method, T1 arg1, T2 arg2) => new(method, arg1, arg2);
        public static ActionHandlerDirective Create<T1, T2, T3>(Action<T1, T2, T3> method, T1 arg1, T2 arg2, T3 arg3) => new(method, arg1, arg2, arg3);
        public static ActionHandlerDirective CreateAsync(Func<Task> method) => new(method);
        public static ActionHandlerDirective CreateAsync<T1>(Func<T1, Task> method, T1 arg1) => new(method, arg1);
        public static ActionHandlerDirective CreateAsync<T1, T2>(Func<T1, T2, Task> method, T1 arg1, T2 arg2) => new(method, arg1, arg2);
        public static ActionHandlerDirective CreateAsync<T1, T2, T3>(Func<T1, T2, T3, Task> method, T1 arg1, T2 arg2, T3 arg3) => new(method, arg1, arg2, arg3);

        private static string? ToText(object? value) => value switch
        {
            null => null,
            string s => s,
            bool b => b ? "true" : "false",
            Enum e => e.ToString(),
            IFormattable f when value.GetType().IsPrimitive || value is decimal || value is DateTime => f.ToString(null, CultureInfo.InvariantCulture),
            _ => JavaScript.ToJson(value)
        };
    }

    /// <summary>
    /// A link that calls an [AjaxMethod] method (after confirming ConfirmationMessage, if set),
    /// then reloads the page when RefreshOnClose or UpdateOnClose is set, or goes to
    /// RedirectToOnClose; a failed call shows its message.
    /// </summary>
    public class ActionHyperLink : SimpleHtml.A
    {
        public ActionHyperLink() : base("#") { }
        public ActionHyperLink(ActionHandlerDirective action, params object?[] content) : base("#", content) => this.Action = action;

        public ActionHandlerDirective Action { get; set; } = null!;
        /// <summary>
        /// The same as <see cref="Action"/>.
        /// </summary>
        public ActionHandlerDirective ActionHandler
        {
            get => this.Action;
            set => this.Action = value;
        }
        /// <summary>
        /// The URL to go to after a successful call.
        /// </summary>
        public string? RedirectToOnClose { get; set; }
        public string? ConfirmationMessage { get; set; }
        public bool RefreshOnClose { get; set; }
        /// <summary>
        /// The control the call changes; the page is then reloaded to show it.
        /// </summary>
        public SimplePageControl? UpdateOnClose { get; set; }

        protected override void WriteHtml(SlimHtmlTextWriter writer)
        {
            this.Attributes["onclick"] = GetScript(this.Action, this.ConfirmationMessage, this.RefreshOnClose || this.UpdateOnClose != null, this.RedirectToOnClose);
            base.WriteHtml(writer);
        }

        internal static string GetScript(ActionHandlerDirective action, string? confirmationMessage, bool reload, string? redirectUrl = null)
        {
            var after = redirectUrl != null ? "window.location=" + JavaScript.ToJson(redirectUrl) + ";" : reload ? "window.location.reload();" : string.Empty;
            var call = "fetch(" + JavaScript.ToJson(action.Url) + ",{method:'POST'}).then(function(r){if(!r.ok)return r.text().then(function(t){alert(t);});" + after + "});";
            return (confirmationMessage != null ? "if(confirm(" + JavaScript.ToJson(confirmationMessage) + ")){" + call + "}" : call) + "return false;";
        }
    }

    /// <summary>
    /// A button that calls an [AjaxMethod] method, as <see cref="ActionHyperLink"/> does.
    /// </summary>
    public class ActionButtonLink : ButtonLinks.ButtonLink
    {
        public ActionButtonLink(ActionHandlerDirective action, params object?[] content) : base("#", content) => this.Action = action;

        public ActionHandlerDirective Action { get; }
        public string? ConfirmationMessage { get; set; }
        public bool RefreshOnClose { get; set; }
        /// <summary>
        /// The control the call changes; the page is then reloaded to show it.
        /// </summary>
        public SimplePageControl? UpdateOnClose { get; set; }

        protected override void WriteHtml(SlimHtmlTextWriter writer)
        {
            this.Attributes["onclick"] = ActionHyperLink.GetScript(this.Action, this.ConfirmationMessage, this.RefreshOnClose || this.UpdateOnClose != null);
            base.WriteHtml(writer);
        }
    }
}

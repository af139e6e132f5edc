// Stand-in for the maker's web framework: the base of web pages, which builds a page's controls,
// handles forms posted back to it and writes the whole HTML document.
using System.Net;
using System.Reflection;
using System.Text;
using Privobex.Web.ClientResources;
using Privobex.Web.Controls;
using Privobex.Web.Handlers;

namespace Privobex.Web.PageFree;

/// <summary>
/// A page, served as a handler. A request runs InitializeAsync (the page builds its controls into
/// HeadContent and MainContent and initializes them), then, for a form posted back, hands the
/// posted values to the controls and the event to the control it targets, then renders the
/// document: doctype, head (title, client resources, head content) and body (notification bar,
/// navigation bar and current user unless the page is modal, the main content inside the
/// postback form, and the footer). A request naming an [AjaxMethod] method calls it instead (see
/// Ajax). A redirect, Response.End or CloseModalWindow stops it early.
/// </summary>
public abstract class SimplePageBase : IHttpAsyncHandler, Privobex.Diagnostics.ILogSink
{
    /// <summary>
    /// A page logs to the process-wide log.
    /// </summary>
    void Privobex.Diagnostics.ILogSink.Log(Privobex.Diagnostics.IMessage message) => Privobex.Diagnostics.Logger.Log(message);
    /// <summary>
    /// The URL of page T with the given query-string arguments (see HttpArgumentProvider).
    /// </summary>
    protected static string BuildUrl<T>(params KeyValuePair<string, object?>[] args) => Privobex.Web.HttpArgs.HttpArgumentProvider.BuildUrl<T>(args);

    /// <summary>
    /// Form fields a postback carries: the client ID of the control it targets, the event name
    /// and the event argument.
    /// </summary>
    public const string EventTargetField = "__AhEventTarget";
    public const string EventNameField = "__AhEventName";
    public const string EventArgumentField = "__AhEventArgument";
    /// <summary>
    /// Query string argument naming the element a partial render returns.
    /// </summary>
    public const string PartialRenderField = "__AhPartialRender";
    /// <summary>
    /// Query string arguments asking a control of the page for data (its ID, and the text typed).
    /// </summary>
    public const string ControlDataField = "__AhControlData";
    public const string ControlDataTermField = "term";
    /// <summary>
    /// The ID of the control a callback request is for (see ISimpleCallbackHandler); the event name
    /// and argument come in EventNameField and EventArgumentField.
    /// </summary>
    public const string CallbackField = "__AhCallback";

    private const string FooterTemplate = "<footer class=\"page-footer\"><span class=\"product-version\">$PRODUCT_VERSION$</span> <span class=\"build-info\">$RIGHT_SIDE_BUILD_INFO_SUFFIX$</span></footer>";

    // Defines AhValidation.TriggerPostBack for postback controls (unless a client library
    // already did): it fills the event fields and submits the page's form; and
    // AhWeb.PartialRender, which reloads one element of the page in place.
    private const string PostBackScript =
        "window.AhValidation=window.AhValidation||{};" +
        "if(!AhValidation.TriggerPostBack)AhValidation.TriggerPostBack=function(el,validate,eventName,eventArgument){" +
        "var f=document.getElementById('ah-form');" +
        "f.elements['" + EventTargetField + "'].value=el.id||el.getAttribute('name')||'';" +
        "f.elements['" + EventNameField + "'].value=eventName||'';" +
        "f.elements['" + EventArgumentField + "'].value=eventArgument||'';" +
        "f.submit();return false;};" +
        "window.AhWeb=window.AhWeb||{};" +
        "if(!AhWeb.PartialRender)AhWeb.PartialRender=function(el){" +
        "if(typeof el==='string')el=document.getElementById(el);var u=new URL(window.location.href);" +
        "u.searchParams.set('" + PartialRenderField + "',el.id);" +
        "fetch(u).then(function(r){return r.text();}).then(function(h){el.outerHTML=h;});};";

    private readonly SimplePageControl head = new();
    private readonly SimplePageControl main = new();
    private AhHttpContext? context;
    private string? title;
    private string? closeModalScript;

    protected SimplePageBase()
    {
        this.Title = this.GetType().GetCustomAttribute<PageTitleAttribute>()?.Title ?? string.Empty;
    }

    public AhHttpContext Context => this.context ?? AhHttpContext.Current!;
    public virtual string Title
    {
        get => this.title ?? string.Empty;
        set => this.title = value;
    }
    public bool IsModal => this.GetType().IsDefined(typeof(ModalPageAttribute), true);
    public virtual bool IsDarkModeEnabled => false;
    /// <summary>
    /// False when a validator of the page failed while handling the postback (validators run
    /// unless the posting button has CausesValidation turned off).
    /// </summary>
    public bool IsValid { get; private set; } = true;
    public bool IsPostBack => this.Context.Request.HttpMethod == "POST" && this.Context.Request.Form[EventTargetField] != null;
    public ClientResourceManager ClientResourceManager { get; } = new();
    public IList<ISimpleControl> HeadContent => this.head.Controls;
    public IList<ISimpleControl> MainContent => this.main.Controls;

    /// <summary>
    /// True when the request asks for one part of the page only (see AjaxContentRenderer).
    /// </summary>
    public bool IsPartialRender() => this.Context.Request.QueryString[PartialRenderField] != null;

    public static KeyValuePair<string, object?> Arg(string name, object? value) => new(name, value);

    /// <summary>
    /// The URL of the current page that asks the control with the given ID for its data (see
    /// IControlDataProvider); the text typed is added as the "term" argument.
    /// </summary>
    internal static string GetControlDataUrl(AhHttpContext context, string controlId)
    {
        var url = context.Request.RawUrl;
        return url + (url.Contains('?') ? "&" : "?") + ControlDataField + "=" + Uri.EscapeDataString(controlId);
    }

    public virtual async Task ProcessRequestAsync(AhHttpContext context)
    {
        this.context = context;
        var response = context.Response;
        var ajaxMethod = Ajax.GetRequestedMethod(context);
        if (ajaxMethod != null)
        {
            if (!Ajax.IsDeclaredBy(ajaxMethod, this.GetType()))
            {
                await this.InitializeAsync().ConfigureAwait(false);
                if (!this.GetAllControls().Any(c => Ajax.IsDeclaredBy(ajaxMethod, c.GetType())))
                    throw new HttpException(404, "The page has no method " + ajaxMethod.Name + ".");
            }
            await Ajax.InvokeAsync(context, ajaxMethod).ConfigureAwait(false);
            return;
        }

        await this.InitializeAsync().ConfigureAwait(false);
        if (response.IsEnded)
            return;

        var controls = this.GetAllControls().ToList();
        foreach (var c in controls)
            AssignClientId(c);

        var dataId = context.Request.QueryString[ControlDataField];
        if (dataId != null)
        {
            var provider = controls.FirstOrDefault(c => c.HasId && c.ID == dataId) as IControlDataProvider ?? throw new HttpException(404, "The page has no element " + dataId + ".");
            response.ContentType = "application/json";
            response.Write(await provider.GetDataJsonAsync(context, context.Request.QueryString[ControlDataTermField] ?? string.Empty).ConfigureAwait(false));
            return;
        }

        var callbackId = context.Request.QueryString[CallbackField];
        if (callbackId != null)
        {
            var handler = controls.FirstOrDefault(c => c.HasId && c.ID == callbackId) as ISimpleCallbackHandler ?? throw new HttpException(404, "The page has no element " + callbackId + ".");
            await handler.ProcessRequestAsync(context, context.Request.Form[EventNameField] ?? string.Empty, context.Request.Form[EventArgumentField] ?? string.Empty).ConfigureAwait(false);
            return;
        }

        if (this.IsPostBack)
        {
            await this.ProcessPostBackAsync(controls).ConfigureAwait(false);
            if (response.IsEnded)
                return;
        }

        if (this.closeModalScript == null)
        {
            await this.head.BeforeWriteTreeAsync().ConfigureAwait(false);
            await this.main.BeforeWriteTreeAsync().ConfigureAwait(false);
            if (response.IsEnded)
                return;
        }

        response.ContentType = "text/html; charset=utf-8";
        var html = new StringWriter();
        using (var writer = new SlimHtmlTextWriter(html))
        {
            var partialId = context.Request.QueryString[PartialRenderField];
            if (partialId != null && this.closeModalScript == null)
                ((ISimpleControl?)this.GetAllControls().FirstOrDefault(c => c.HasId && c.ID == partialId) ?? throw new HttpException(404, "The page has no element " + partialId + ".")).WriteHtml(writer);
            else if (this.closeModalScript != null)
                this.WriteCloseModalDocument(writer);
            else
                this.WriteDocument(writer);
        }
        response.Write(html.ToString());
    }

    public void IncludeClientResource(ClientResource resource) => this.ClientResourceManager.Include(resource);
    public void IncludeClientResources(params ClientResource[] resources)
    {
        foreach (var r in resources)
            this.IncludeClientResource(r);
    }

    public virtual ISimpleControl GetNotificationBar() => new SimplePageControl();
    public virtual ISimpleControl GetNavigationBar() => new SimplePageControl();
    public virtual ISimpleControl GetCurrentUserControl() => new SimplePageControl();

    /// <summary>
    /// Ends the request with a 302 redirect.
    /// </summary>
    public void RedirectAndCompleteRequest(string url) => this.Context.Response.Redirect(url);

    /// <summary>
    /// Closes the modal page instead of rendering it: the window that opened it (or, outside a
    /// dialog, the page itself) goes to <paramref name="redirectUrl"/>, or is reloaded when
    /// <paramref name="refreshParent"/> is set; <paramref name="message"/> is shown first when given.
    /// </summary>
    public void CloseModalWindow(bool refreshParent = false, string? redirectUrl = null, string? message = null) => this.closeModalScript = GetCloseModalScript(refreshParent, redirectUrl, message);
    public void CloseModalWindow(string redirectUrl) => this.CloseModalWindow(false, redirectUrl);

    /// <summary>
    /// The script that closes a modal page as CloseModalWindow describes.
    /// </summary>
    public static string GetCloseModalScript(bool refreshParent, string? redirectUrl, string? message)
    {
        var script = new StringBuilder("(function(){var framed=window.parent&&window.parent!==window;var t=framed?window.parent:window;");
        if (message != null)
            script.Append("alert(" + JsString(message) + ");");
        if (redirectUrl != null)
            script.Append("t.location.href=" + JsString(redirectUrl) + ";");
        else if (refreshParent)
            script.Append("if(framed)t.location.reload();else window.location.href=document.referrer||'/';");
        else
            script.Append("if(framed)t.postMessage('ah-close-modal','*');else if(history.length>1)history.back();else window.location.href='/';");
        script.Append("})();");
        return script.ToString();
    }

    /// <summary>
    /// Initializes the controls of the page; pages add their controls first.
    /// </summary>
    protected virtual async Task InitializeAsync()
    {
        await this.head.InitializeTreeAsync().ConfigureAwait(false);
        await this.main.InitializeTreeAsync().ConfigureAwait(false);
    }
    /// <summary>
    /// Includes the client resources every page needs.
    /// </summary>
    protected virtual void IncludePageClientResources()
    {
    }
    /// <summary>
    /// Includes the resources that sit beside the page's own type (its .js and .css).
    /// </summary>
    protected virtual void AddSideBySideResources()
    {
    }
    protected virtual string GetProductVersionText() => this.GetType().Assembly.GetName().Version?.ToString() ?? string.Empty;
    /// <summary>
    /// An object whose properties fill the $NAME$ fields of the page footer.
    /// </summary>
    protected virtual object? GetAdditionalFauxMasterPageReplacements() => null;
    /// <summary>
    /// The frame the page is drawn in (a modal page never gets the site's header and footer).
    /// </summary>
    protected virtual FauxMasterPage FauxMasterPage => FauxMasterPages.SitePage;

    private async Task ProcessPostBackAsync(List<SimplePageControl> controls)
    {
        var form = this.Context.Request.Form;
        var visible = controls.Where(IsShown).ToList();

        foreach (var p in visible.OfType<ISimplePostProcessor>())
            p.ProcessPost(form);

        foreach (var p in visible.OfType<ISimplePostControl>())
        {
            var values = p.Key != null ? form.GetValues(p.Key) : null;
            if (values != null)
                p.SetValues(values);
        }

        var targetId = form[EventTargetField];
        var target = visible.FirstOrDefault(c => c.HasId && c.ID == targetId) as ISimpleEventProcessor;
        if (target is not Controls.ButtonLinks.PostBackButtonLink { CausesValidation: false })
        {
            foreach (var v in visible.OfType<ISimpleValidator>())
            {
                if (!(await v.ValidateAsync().ConfigureAwait(false)).IsValid)
                    this.IsValid = false;
            }
        }
        if (target != null)
            await target.ProcessEventAsync(form[EventNameField] ?? string.Empty, form[EventArgumentField] ?? string.Empty).ConfigureAwait(false);
    }

    private void WriteDocument(SlimHtmlTextWriter writer)
    {
        this.IncludePageClientResources();
        this.AddSideBySideResources();
        foreach (var c in this.GetAllControls().Where(IsShown))
        {
            foreach (var r in c.GetOwnClientResources())
                this.IncludeClientResource(r);
        }

        writer.Write("<!DOCTYPE html>\n");
        writer.WriteStartTag("html");
        writer.WriteAttribute("lang", "en");
        if (this.IsDarkModeEnabled)
            writer.WriteAttribute("class", "dark-mode");
        writer.WriteStartTag("head");
        writer.Write("<meta charset=\"utf-8\" />");
        writer.WriteStartTag("title");
        writer.WriteEncodedText(this.Title);
        writer.WriteEndTag();
        foreach (var r in this.ClientResourceManager.Resources)
            r.WriteHtml(writer);
        ((ISimpleControl)this.head).WriteHtml(writer);
        writer.Write("<script type=\"text/javascript\">" + PostBackScript + "</script>");
        writer.WriteEndTag();

        writer.WriteStartTag("body");
        writer.WriteAttribute("class", this.IsModal ? "modal-page" : null);
        if (!this.IsModal && this.FauxMasterPage.ShowChrome)
        {
            this.GetNotificationBar().WriteHtml(writer);
            writer.WriteStartTag("header");
            writer.WriteAttribute("class", "page-header");
            this.GetNavigationBar().WriteHtml(writer);
            writer.WriteStartTag("span");
            writer.WriteAttribute("class", "current-user");
            this.GetCurrentUserControl().WriteHtml(writer);
            writer.WriteEndTag();
            writer.WriteEndTag();
        }

        writer.WriteStartTag("form");
        writer.WriteAttribute("id", "ah-form");
        writer.WriteAttribute("method", "post");
        writer.WriteAttribute("action", this.Context.Request.RawUrl);
        writer.WriteAttribute("enctype", "multipart/form-data");
        foreach (var field in new[] { EventTargetField, EventNameField, EventArgumentField })
        {
            writer.WriteStartTag("input");
            writer.WriteAttribute("type", "hidden");
            writer.WriteAttribute("name", field);
            writer.WriteAttribute("value", string.Empty);
            writer.WriteEndTag();
        }
        writer.WriteStartTag("main");
        ((ISimpleControl)this.main).WriteHtml(writer);
        writer.WriteEndTag();
        writer.WriteEndTag();

        if (!this.IsModal && this.FauxMasterPage.ShowChrome)
            writer.Write(this.FillFooter());

        writer.WriteEndTag();
        writer.WriteEndTag();
    }
    private void WriteCloseModalDocument(SlimHtmlTextWriter writer)
    {
        writer.Write("<!DOCTYPE html>\n");
        writer.WriteStartTag("html");
        writer.WriteStartTag("head");
        writer.WriteStartTag("title");
        writer.WriteEncodedText(this.Title);
        writer.WriteEndTag();
        writer.WriteEndTag();
        writer.WriteStartTag("body");
        writer.Write("<script type=\"text/javascript\">" + this.closeModalScript + "</script>");
        writer.WriteEndTag();
        writer.WriteEndTag();
    }
    private string FillFooter()
    {
        var values = new Dictionary<string, string?>(StringComparer.Ordinal)
        {
            ["PRODUCT_VERSION"] = this.GetProductVersionText()
        };
        var additional = this.GetAdditionalFauxMasterPageReplacements();
        if (additional != null)
        {
            foreach (var p in additional.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance))
                values[p.Name] = p.GetValue(additional)?.ToString();
        }

        var footer = FooterTemplate;
        foreach (var v in values)
            footer = footer.Replace("$" + v.Key + "$", WebUtility.HtmlEncode(v.Value ?? string.Empty));

        return System.Text.RegularExpressions.Regex.Replace(footer, @"\$[A-Z_]+\$", string.Empty);
    }

    private IEnumerable<SimplePageControl> GetAllControls() => Descendants(this.head).Concat(Descendants(this.main));
    private static IEnumerable<SimplePageControl> Descendants(SimplePageControl root)
    {
        foreach (var c in root.Controls.OfType<SimplePageControl>())
        {
            yield return c;
            foreach (var d in Descendants(c))
                yield return d;
        }
    }
    private static bool IsShown(SimplePageControl control)
    {
        for (var c = control; c != null; c = c.Parent)
        {
            if (!c.Visible)
                return false;
        }
        return true;
    }
    private static void AssignClientId(SimplePageControl control)
    {
        if (control.IsIdRequired)
            _ = control.ID;
        if (control is ISimplePostControl post && post.Key == null && control.ID != null)
            post.Key = control.ID;
    }
    private static string JsString(string value) => System.Text.Json.JsonSerializer.Serialize(value);
}

/*
 * Renders a client-side component as its HTML template, followed by an inline script that runs
 * once the DOM is ready. The template and the script file are both found from the component type's
 * resource path. The script either calls EntryPoint with JSON arguments or binds a new view model
 * to this element, which it finds by ID.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Web;
using Privobex.Web;
using Privobex.Web.ClientResources;
using Privobex.Web.Controls;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Controls;

/// <summary>
/// Container for rendering KnockoutJS components
/// </summary>
internal class KnockoutContainer : Element, IMandatoryClientIdPolicyContainer
{
    private readonly List<ClientResource> additionalDependencies = new List<ClientResource>();
    private readonly Type componentType;

    public ICollection<ClientResource> AdditionalDependencies => this.additionalDependencies;
    /// <summary>
    /// Uses the page's own type as the component type. A null page reaches the other constructor as
    /// null and throws ArgumentNullException.
    /// </summary>
    public KnockoutContainer(SimplePageBase page)
        : this(page?.GetType())
    {
    }
    public KnockoutContainer(Type componentType)
        : base("uninclused")
    {
        if (componentType == null)
            throw new ArgumentNullException(nameof(componentType));

        this.componentType = componentType;
        // The default is the type name plus a suffix. For example, a type named FeedsPage gives
        // FeedsPageViewModel.
        this.ViewModelName = componentType.Name + "ViewModel";
    }
    public string EntryPoint { get; set; }
    public string ViewModelName { get; set; }
    public object InputArguments { get; set; }
    public Func<KnockoutContainer, object> GetInputArguments { get; set; }

    /// <summary>
    /// An ID is always required because the binding script looks this element up with
    /// getElementById.
    /// </summary>
    bool? IMandatoryClientIdPolicyContainer.IsIdRequired => true;

    /// <summary>
    /// The inline script uses jQuery's $ and Knockout's ko. These are yielded first, then any extra
    /// dependencies, then the component's own .js file.
    /// </summary>
    protected override IEnumerable<ClientResource> GetClientResources()
    {
        yield return PrivobexLibWebCR.jquery;
        yield return PrivobexLibWebCR.knockout;

        foreach (var res in this.additionalDependencies)
            yield return res;

        var rPath = this.componentType.GetResourcePath();
        yield return new JavascriptResource(rPath + ".js");
    }
    protected override void WriteHtml(SlimHtmlTextWriter writer)
    {
        if (!this.Visible)
            return;

        var res = new ClientResource(this.componentType.Assembly, this.componentType.GetResourcePath() + ".html");
        using (var stream = res.Open(this.Page.ClientResourceManager))
        using (var reader = new StreamReader(stream, PrivobexLib.UTF8Encoding))
            reader.CopyTo(writer);

        writer.Write("<script type=\"text/javascript\">");
        writer.Write("$(function(){");
        if (!string.IsNullOrEmpty(this.EntryPoint))
        {
            writer.Write(this.EntryPoint);
            writer.Write('(');
            // When GetInputArguments is set, it is called at render time and takes precedence over
            // InputArguments.
            JavaScript.WriteJson(writer, this.GetInputArguments != null ? this.GetInputArguments(this) : this.InputArguments);
            writer.Write(");");
        }
        else if (!string.IsNullOrEmpty(this.ViewModelName))
        {
            // Reached only when EntryPoint is empty. If ViewModelName is empty as well, the script
            // is just an empty ready handler.
            writer.Write("ko.applyBindings(new " + this.ViewModelName + "(");
            JavaScript.WriteJson(writer, this.GetInputArguments != null ? this.GetInputArguments(this) : this.InputArguments);
            writer.Write("), document.getElementById(" + HttpUtility.JavaScriptStringEncode(this.ID, addDoubleQuotes: true) + "));");
        }
        writer.Write("});");
        writer.Write("</script>");
    }
}

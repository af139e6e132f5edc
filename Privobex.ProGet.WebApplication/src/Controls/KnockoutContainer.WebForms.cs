/*
 * Renders a div containing an HTML template stored as an embedded resource named after TControl,
 * followed by a script that starts the client side once the DOM is ready. OnPreRender registers
 * Knockout and a script whose path is derived from TControl's namespace. Render lets the base
 * class write the div, which pulls the template in through RenderContents. It then appends a ready
 * handler that calls either EntryPoint or a Knockout view model bound to the div, passing the
 * input arguments as JSON.
 */
using System;
using System.Reflection;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using Privobex.Web.ClientResources;
using Privobex.Web.Controls;

namespace Privobex.ProGet.WebApplication.Controls
{
    internal sealed class KnockoutContainer<TControl> : WebControl
        where TControl : Control
    {
        public KnockoutContainer()
            : base(HtmlTextWriterTag.Div)
        {
            this.EnableViewState = false;
            // Default view model name: for a TControl named Foo this is FooViewModel.
            this.ViewModelName = typeof(TControl).Name + "ViewModel";
        }

        public string EntryPoint { get; set; }
        public string ViewModelName { get; set; }
        public object InputArguments { get; set; }
        /// <summary>
        /// When set, this takes precedence over InputArguments and is called during Render.
        /// </summary>
        public Func<object> GetInputArguments { get; set; }

        protected override void OnPreRender(EventArgs e)
        {
            // The ID is fixed here so the ClientID used by getElementById in Render matches the
            // rendered div.
            this.EnsureID();

            this.IncludeClientResourceInPage(PrivobexLibWebCR.knockout);

            // TControl's full name must begin with ProGetHttpModule's namespace plus a dot. For
            // example, with namespace A.B and control A.B.Controls.Foo, the path is
            // /Controls/Foo.js.
            var path = "/" + typeof(TControl).FullName.Substring(typeof(ProGetHttpModule).Namespace.Length + 1).Replace('.', '/') + ".js";
            this.IncludeClientResourceInPage(new JavascriptResource(path));

            base.OnPreRender(e);
        }
        protected override void RenderContents(HtmlTextWriter writer)
        {
            // The template resource is named TControl's full name plus .html, and it is copied one
            // line at a time.
            using (var stream = typeof(TControl).Assembly.GetManifestResourceStream(typeof(TControl).FullName + ".html"))
            using (var streamReader = new System.IO.StreamReader(stream))
            {
                var line = streamReader.ReadLine();
                while (line != null)
                {
                    writer.WriteLine(line);
                    line = streamReader.ReadLine();
                }
            }
        }
        protected override void Render(HtmlTextWriter writer)
        {
            // An invisible control writes nothing, including no script.
            if (!this.Visible)
                return;

            base.Render(writer);
            writer.Write("<script type=\"text/javascript\">");
            writer.Write("$(function(){");

            // EntryPoint wins over ViewModelName. If both are empty, the ready handler is empty.
            if (!string.IsNullOrEmpty(this.EntryPoint))
            {
                writer.Write(this.EntryPoint);
                writer.Write('(');
                Privobex.PrivobexLib.Util.JavaScript.WriteJson(writer, this.GetInputArguments != null ? this.GetInputArguments() : this.InputArguments);
                writer.Write(");");
            }
            else if (!string.IsNullOrEmpty(this.ViewModelName))
            {
                writer.Write("ko.applyBindings(new {0}(", this.ViewModelName);
                Privobex.PrivobexLib.Util.JavaScript.WriteJson(writer, this.GetInputArguments != null ? this.GetInputArguments() : this.InputArguments);
                // The ClientID is encoded as a quoted JavaScript string literal.
                writer.Write("), document.getElementById({0}));", HttpUtility.JavaScriptStringEncode(this.ClientID, true));
            }

            writer.Write("});");
            writer.Write("</script>");
        }
    }
}

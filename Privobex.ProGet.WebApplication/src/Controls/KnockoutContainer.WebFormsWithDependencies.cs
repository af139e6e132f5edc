/*
 * Hosts a Knockout view in a div. Before rendering, it registers a JavaScript file that sits
 * beside TControl's source path and depends on knockout plus any added dependencies. Rendering
 * copies the embedded HTML template named after TControl into the div, then writes a
 * document-ready script. That script either calls EntryPoint with the JSON arguments or binds a
 * new view model to the div by its client ID.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using Privobex.PrivobexLib.Util;
using Privobex.Serialization;
using Privobex.Web.ClientResources;
using Privobex.Web.Controls;

namespace Privobex.ProGet.WebApplication.Controls
{
    internal sealed class KnockoutContainer<TControl> : WebControl where TControl : Control
    {
        private List<ClientResource> dependencies;

        public KnockoutContainer() : base(HtmlTextWriterTag.Div)
        {
            // Nothing is kept in view state, so the arguments are serialized into the page again
            // on every render.
            this.EnableViewState = false;
            // For a TControl named Foo the default view model is "FooViewModel".
            this.ViewModelName = typeof(TControl).Name + "ViewModel";
            this.dependencies = new List<ClientResource>();
        }
        
        public string EntryPoint { get; set; }
        public string ViewModelName { get; set; }
        public object InputArguments { get; set; }
        public Func<object> GetInputArguments { get; set; }
        public ICollection<ClientResource> AdditionalDependencies { get { return this.dependencies; } }
        
        protected override void OnPreRender(EventArgs e)
        {
            // Takes the control's resource path and swaps ".cs" for ".js", so "Controls/Foo.cs"
            // becomes "Controls/Foo.js".
            var cacheJS = typeof(TControl).GetResourcePath().Replace(".cs", "") + ".js";
            // Knockout is listed first, then AdditionalDependencies in the order they were added.
            var jsResource = new JavaScriptResource(
                cacheJS,
                new ClientResource[] { PrivobexLibWebCR.knockout }.Concat(this.dependencies).ToArray()
            );

            // Fixes the ID before render so the getElementById call in the script finds this div.
            this.EnsureID();
            this.IncludeClientResourceInPage(jsResource);
            base.OnPreRender(e);
        }

        protected override void RenderContents(HtmlTextWriter writer)
        {
            // The template resource name is the full type name plus ".html", for example
            // "Ns.Foo.html". If no such resource exists the stream is null and the StreamReader
            // constructor throws.
            using (var stream = typeof(TControl).Assembly.GetManifestResourceStream(typeof(TControl).FullName + ".html"))
            using (var reader = new StreamReader(stream))
            {
                // Copies line by line, so each line ends with the writer's own newline.
                var line = reader.ReadLine();
                while (line != null)
                {
                    writer.WriteLine(line);
                    line = reader.ReadLine();
                }
            }
        }
        protected override void Render(HtmlTextWriter writer)
        {
            // A hidden container writes nothing, including no script.
            if (!this.Visible)
                return;

            base.Render(writer);

            writer.Write("<script type=\"text/javascript\">");
            writer.Write("$(function(){");

            // EntryPoint takes priority over ViewModelName, and a GetInputArguments delegate takes
            // priority over InputArguments. With neither name set, an empty ready handler is still
            // written.
            if (!string.IsNullOrEmpty(this.EntryPoint))
            {
                writer.Write(this.EntryPoint);
                writer.Write('(');
                JavaScript.WriteJson(writer, (this.GetInputArguments != null ? this.GetInputArguments() : this.InputArguments));
                writer.Write(");");
            }
            else if (!string.IsNullOrEmpty(this.ViewModelName))
            {
                writer.Write("ko.applyBindings(new {0}(", this.ViewModelName);
                JavaScript.WriteJson(writer, (this.GetInputArguments != null ? this.GetInputArguments() : this.InputArguments));
                // Passing true to JavaScriptStringEncode adds the surrounding quotes, so the ID
                // arrives as a JavaScript string literal.
                writer.Write("), document.getElementById({0}));", HttpUtility.JavaScriptStringEncode(this.ClientID, true));
            }

            writer.Write("});");
            writer.Write("</script>");
        }
    }
}

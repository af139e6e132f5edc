/*
 * Web Forms control that hosts a Knockout view for TControl. It registers the matching script
 * file, writes the HTML template embedded in TControl's assembly inside its div, then emits a
 * startup script that either calls EntryPoint or binds a new view model to that div. OnPreRender
 * must run before Render, because it fixes the client ID and queues the script the startup call
 * relies on. Arguments are serialised to JSON at render time.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using Privobex.PrivobexLib.Util;
using Privobex.ProGet.WebApplication.Pages;
using Privobex.Web.ClientResources;
using Privobex.Web.Controls;

namespace Privobex.ProGet.WebApplication.Controls
{
    internal sealed class KnockoutContainer<TControl> : WebControl where TControl : Control
    {
        public KnockoutContainer()
            : base(HtmlTextWriterTag.Div)
        {
            // View state is off, so the control depends on its properties being set again on each
            // request.
            this.EnableViewState = false;
            // Default view model name; for example, a TControl named Foo gives FooViewModel.
            this.ViewModelName = typeof(TControl).Name + "ViewModel";
            this.AdditionalDependencies = new List<IClientResource>();
        }

        public string EntryPoint { get; set; }
        public string ViewModelName { get; set; }
        public object InputArguments { get; set; }
        /// <summary>
        /// When set, this takes precedence over InputArguments and is invoked during Render, so it
        /// sees values set later in the page life cycle.
        /// </summary>
        public Func<object> GetInputArguments { get; set; }
        public ICollection<IClientResource> AdditionalDependencies { get; private set; }

        protected override void OnPreRender(EventArgs e)
        {
            // The script path is TControl's full name with the ProGetHttpModule namespace and the
            // following dot removed, dots turned into slashes, then .js and a release.build query
            // string; namespace A.B and type A.B.Controls.Foo give Controls/Foo.js.
            var cr = new MappedJavascriptResource
            {
                ResourcePath = typeof(TControl).FullName.Substring(typeof(ProGetHttpModule).Namespace.Length + 1).Replace('.', '/') + ".js?" + ProGetPageBase.ProGetRelease + "." + ProGetPageBase.ProGetBuild,
                CompatibleVersions = {
                     PrivobexLibCR.Versions.jq171,
                     PrivobexLibCR.Versions.jq161
                 },
                Dependencies = {
                     PrivobexLibCR.knockout.knockout_js
                 }
            };
            foreach (var script in this.AdditionalDependencies)
            {
                cr.Dependencies.Add(script);
            }

            // Fixes the client ID now so the getElementById call written in Render finds this div.
            this.EnsureID();
            this.IncludeClientResourceInPage(cr);

            base.OnPreRender(e);
        }
        protected override void RenderContents(HtmlTextWriter writer)
        {
            // The template is the embedded resource named after TControl's full name plus .html,
            // copied line by line into the div.
            using (var s = typeof(TControl).Assembly.GetManifestResourceStream(typeof(TControl).FullName + ".html"))
            using (var sr = new StreamReader(s))
            {
                var line = sr.ReadLine();
                while (line != null)
                {
                    writer.WriteLine(line);
                    line = sr.ReadLine();
                }
            }
        }
        protected override void Render(HtmlTextWriter writer)
        {
            if (!this.Visible)
                return;

            base.Render(writer);

            writer.Write("<script type=\"text/javascript\">");
            writer.Write("$(function(){");

            // EntryPoint wins over ViewModelName; if both are empty, the script writes an empty
            // ready handler.
            if (!string.IsNullOrEmpty(this.EntryPoint))
            {
                writer.Write(this.EntryPoint);
                writer.Write("(");
                JavaScript.WriteJson(writer, this.GetInputArguments != null ? this.GetInputArguments() : this.InputArguments);
                writer.Write(");");
            }
            else if (!string.IsNullOrEmpty(this.ViewModelName))
            {
                writer.Write("ko.applyBindings(new {0}(", this.ViewModelName);
                JavaScript.WriteJson(writer, this.GetInputArguments != null ? this.GetInputArguments() : this.InputArguments);
                // The client ID is JavaScript-string encoded with quotes added, so the
                // getElementById argument is a valid string literal.
                writer.Write("), document.getElementById({0}));", HttpUtility.JavaScriptStringEncode(this.ClientID, addDoubleQuotes: true));
            }

            writer.Write("});");
            writer.Write("</script>");
        }
    }
}

/*
 * Renders a client-side component made of an embedded HTML template and a script. The template and
 * script are found from the component type's resource path. After the template, an inline script
 * runs on DOM ready and either calls a named entry-point function or applies Knockout bindings to
 * a new view model scoped to this element. Either way, it passes the input arguments serialized as
 * JSON. The element's ID is always required because the script looks the element up by ID.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Web;
using Privobex.PrivobexLib.Util;
using Privobex.Serialization;
using Privobex.Web;
using Privobex.Web.ClientResources;
using Privobex.Web.Controls;
using Privobex.Web.PageFree;
using Newtonsoft.Json;

namespace Privobex.ProGet.WebApplication.Controls
{
    internal class KnockoutContainer : Element, IMandatoryClientIdPolicyContainer
    {
        private Type componentType;

        [SuppressMessage("Style", "IDE0290:Use primary constructor", Justification = "<Pending>")]
        public KnockoutContainer(SimplePageBase page) : this(page?.GetType())
        {
        }
        public KnockoutContainer(Type componentType) : base("uninclused")
        {
            if (componentType == null)
                throw new ArgumentNullException(nameof(componentType));

            this.componentType = componentType;
            // The default view model name is derived from the type name, e.g. a type named
            // FeedsPage gives "FeedsPageViewModel".
            this.ViewModelName = componentType.Name + "ViewModel";
        }

        public ICollection<ClientResource> AdditionalDependencies { get; } = new List<ClientResource>();
        public string EntryPoint { get; set; }
        public string ViewModelName { get; set; }
        public object InputArguments { get; set; }
        /// <summary>
        /// When set, this callback is used instead of InputArguments, and it is evaluated during
        /// rendering with this container as its argument.
        /// </summary>
        public Func<KnockoutContainer, object> GetInputArguments { get; set; }
        bool? IMandatoryClientIdPolicyContainer.IsIdRequired => true;

        /// <summary>
        /// jQuery and Knockout come first, then any extra dependencies, and finally the component's
        /// own script, so the script can rely on the earlier ones.
        /// </summary>
        protected override IEnumerable<ClientResource> GetClientResources()
        {
            yield return Web.ClientResources.PrivobexLibWebCR.jquery;
            yield return Web.ClientResources.PrivobexLibWebCR.knockout;

            foreach (var cr in this.AdditionalDependencies)
                yield return cr;

            var baseName = WebAppExtensions.GetResourcePath(componentType);
            yield return new JavascriptResource(baseName + ".js");
        }
        protected override void WriteHtml(SlimHtmlTextWriter writer)
        {
            if (!this.Visible)
                return;

            // The template is read from the component type's assembly, at the same base path as
            // the script but with ".html".
            var htmlResource = new ClientResource(componentType.Assembly, WebAppExtensions.GetResourcePath(componentType) + ".html");
            using (var stream = htmlResource.Open(this.Page.ClientResourceManager))
            using (var reader = new StreamReader(stream, PrivobexLib.UTF8Encoding))
            {
                reader.CopyTo(writer);
            }

            writer.Write(@"<script type=""text/javascript"">");
            writer.Write("$(function(){");
            // EntryPoint takes precedence over ViewModelName. If both are empty, the script
            // contains only an empty ready handler.
            if (!string.IsNullOrEmpty(this.EntryPoint))
            {
                writer.Write(this.EntryPoint);
                writer.Write('(');
                JavaScript.WriteJson(writer, this.GetInputArguments != null ? this.GetInputArguments(this) : this.InputArguments);
                writer.Write(");");
            }
            else if (!string.IsNullOrEmpty(this.ViewModelName))
            {
                writer.Write("ko.applyBindings(new " + this.ViewModelName + "(");
                JavaScript.WriteJson(writer, this.GetInputArguments != null ? this.GetInputArguments(this) : this.InputArguments);
                // The ID is emitted as a quoted, JavaScript-escaped string literal, so bindings
                // apply only inside this container.
                writer.Write("), document.getElementById(" + HttpUtility.JavaScriptStringEncode(this.ID, addDoubleQuotes: true) + "));");
            }
            writer.Write("});");
            writer.Write("</script>");
        }

    }
}

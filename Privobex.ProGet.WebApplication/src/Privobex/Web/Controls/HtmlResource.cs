/*
 * Streams an HTML file, stored as a client resource next to a component type, straight into the
 * page. The file is found in the type's assembly at the type's resource path plus ".html", read as
 * UTF-8 and copied to the writer unaltered.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using Privobex.ProGet.WebApplication;
using Privobex.Web.ClientResources;

namespace Privobex.Web.Controls
{
    public sealed class HtmlResource : SimplePageControl
    {
        private readonly Type componentType;

        public HtmlResource(Type componentType)
        {
            if (componentType == null)
                throw new ArgumentNullException(nameof(componentType));

            this.componentType = componentType;
        }
        /// <summary>
        /// A null component yields a null type, which the other constructor rejects with
        /// ArgumentNullException.
        /// </summary>
        public HtmlResource(object component) : this(component?.GetType()) { }

        protected override void WriteHtml(SlimHtmlTextWriter writer)
        {
            var resource = new ClientResource(this.componentType.Assembly, this.componentType.GetResourcePath() + ".html");
            using (var stream = resource.Open(this.Page.ClientResourceManager))
            using (var reader = new StreamReader(stream, PrivobexLib.UTF8Encoding))
                reader.CopyTo(writer);
        }
    }
}

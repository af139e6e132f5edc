/*
 * Renders a clickable box built on ButtonLink whose inner markup is an HTML-encoded Title heading
 * above an HTML-encoded SubTitle div.
 */
using System;
using System.Web;
using System.Web.UI;
using Privobex.Web.Controls.ButtonLinks;

namespace Privobex.ProGet.WebApplication.Controls
{
    internal sealed class HyperLinkBox : ButtonLink
    {
        public string Title { get; set; }
        public string SubTitle { get; set; }
        public HyperLinkBox()
            : base()
        {
            this.Attributes["class"] = "hyperlink-box";
        }

        /// <summary>
        /// The innerStrategy argument is not used, so the two encoded strings are the only inner
        /// content written here.
        /// </summary>
        protected override void WriteInner(HtmlTextWriter writer, Action<HtmlTextWriter> innerStrategy)
        {
            writer.WriteLine("<h2>{0}</h2>", HttpUtility.HtmlEncode(this.Title));
            writer.WriteLine("<div class=\"subH2\">{0}</div>", HttpUtility.HtmlEncode(this.SubTitle));
        }
    }
}

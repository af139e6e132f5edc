using System.Web.UI;
using System.Web.UI.WebControls;
using Privobex.Web.ClientResources;
using Privobex.Web.Controls;

namespace Privobex.ProGet.WebApplication.Controls
{
    /// <summary>
    /// Adds nothing to FileUpload; rendering passes straight through to the base control.
    /// </summary>
    internal sealed class StyledFileUpload : FileUpload
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="StyledFileUpload"/> class.
        /// </summary>
        public StyledFileUpload()
        {
        }

        /// <summary>
        /// Renders this control to the specified HTML writer.
        /// </summary>
        /// <param name="writer">The <see cref="T:System.Web.UI.HtmlTextWriter"/> that represents the output stream to render HTML content to the client.</param>
        protected override void Render(HtmlTextWriter writer)
        {
            base.Render(writer);
        }
    }
}

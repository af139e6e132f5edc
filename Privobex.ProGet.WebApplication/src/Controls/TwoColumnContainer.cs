using System.Web.UI;
using Privobex.Web.Controls;
using Privobex.Web.Controls.SimpleHtml;

namespace Privobex.ProGet.WebApplication.Controls
{
    /// <summary>
    /// Renders a container control with two columns laid out (via CSS).
    /// </summary>
    internal sealed class TwoColumnContainer : Div
    {
        private Div left;
        private Div right;

        /// <summary>
        /// Initializes a new instance of the <see cref="TwoColumnContainer"/> class.
        /// </summary>
        /// <param name="leftContent">An object that represents the content to display in the left column.</param>
        /// <param name="rightContent">An object that represents the content to display in the right column.</param>
        public TwoColumnContainer(object leftContent, object rightContent)
        {
            this.Class = "two-column-container";

            // Null content yields an empty column instead of passing null to Div.
            this.left = leftContent == null ? new Div() : new Div(leftContent);
            this.left.Class = "left";

            this.right = rightContent == null ? new Div() : new Div(rightContent);
            this.right.Class = "right";

            this.Controls.Add(
                this.left,
                this.right,
                new Div { Style = "clear:both;" }
            );
        }
        public TwoColumnContainer()
            :this(null, null)
        {
        }

        /// <summary>
        /// Gets the controls that should be contained on the left-hand side of the control.
        /// </summary>
        public ControlCollection LeftContent
        {
            // Returns the left column's own collection, so controls added here render in that
            // column.
            get { return this.left.Controls; }
        }
        /// <summary>
        /// Gets the controls that should be contained on the right-hand side of the control.
        /// </summary>
        public ControlCollection RightContent
        {
            get { return this.right.Controls; }
        }
    }
}

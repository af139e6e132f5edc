/*
 * Wraps content in a two-column-container div with a left div, a right div and a clearing div, in
 * that order. Callers fill the columns through LeftContent and RightContent, which expose the
 * inner divs' control collections.
 */
using System.Web.UI;
using Privobex.Web.Controls;
using Privobex.Web.Controls.SimpleHtml;

namespace Privobex.ProGet.WebApplication.Controls
{
    internal sealed class SHIM____TwoColumnContainer : Div
    {
        private Div left;
        private Div right;

        public SHIM____TwoColumnContainer(object leftContent, object rightContent)
        {
            this.Class = "two-column-container";
            // Null content gives an empty column div instead of passing null to the Div
            // constructor; the right column is built the same way.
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
        public SHIM____TwoColumnContainer()
            : this(null, null)
        {
        }

        public ControlCollection LeftContent => this.left.Controls;
        public ControlCollection RightContent => this.right.Controls;
    }
}

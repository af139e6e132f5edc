/*
 * Renders a wrapped link in full when the current user may perform the given task. Otherwise it
 * renders a plain anchor that keeps the link's other attributes and child content but drops href
 * and onclick, so the link cannot be followed. The wrapped link is added as a child control in the
 * constructor, and ID and IsIdRequired pass straight through to it.
 */
using System;
using System.Linq;
using System.Web;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.SimpleHtml;

namespace Privobex.Web.Controls
{
    public sealed class SecuredLinkWrapper : SimplePageControl, IMandatoryClientIdPolicyContainer
    {
        private readonly A wrappedLink;
        private readonly ScopedTask task;

        public SecuredLinkWrapper(A wrappedLink, ScopedTask task)
        {
            this.wrappedLink = wrappedLink;
            this.task = task;
            this.Controls.Add(this.wrappedLink);
        }

        public string ID
        {
            get { return ((IMandatoryClientIdPolicyContainer)this.wrappedLink).ID; }
            set { ((IMandatoryClientIdPolicyContainer)this.wrappedLink).ID = value; }
        }
        public bool? IsIdRequired => this.wrappedLink.IsIdRequired;

        protected override void WriteHtml(SlimHtmlTextWriter writer)
        {
            // The permission check runs at render time, so the same wrapper renders differently
            // for different users.
            if (UserContext.Current.CanPerformTask(this.task))
            {
                ((ISimpleControl)this.wrappedLink).WriteHtml(writer);
            }
            else
            {
                writer.WriteStartTag("a");
                foreach (var attribute in this.wrappedLink.Attributes)
                {
                    // The match ignores case, so attributes written as HREF or OnClick are dropped
                    // too.
                    if (!string.Equals(attribute.Key, "onclick", StringComparison.OrdinalIgnoreCase)
                        && !string.Equals(attribute.Key, "href", StringComparison.OrdinalIgnoreCase))
                    {
                        writer.WriteAttribute(attribute.Key, attribute.Value);
                    }
                }

                // Children are written only when present, so a link with no children produces an
                // empty anchor with no line break.
                if (this.wrappedLink.Controls.Count > 0)
                {
                    writer.WriteLine();

                    foreach (var child in this.wrappedLink.Controls.OfType<ISimpleControl>())
                    {
                        child.WriteHtml(writer);
                    }
                }

                writer.WriteEndTag();
            }
        }
    }
}

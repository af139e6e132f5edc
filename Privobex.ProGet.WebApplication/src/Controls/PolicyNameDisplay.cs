/*
 * Renders a policy name as a span prefixed with an icon chosen at render time. Global policies get
 * a globe, feed policies get the matching feed's type icon, and all other policies get a generic
 * policy icon.
 */
using Privobex.ProGet.Policies;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.SimpleHtml;

namespace Privobex.ProGet.WebApplication.Controls
{
    public class PolicyNameDisplay : Span
    {
        public PolicyNameDisplay(PolicyMan.Policy policy)
        {
            this.Policy = policy;
        }

        public PolicyMan.Policy Policy { get; }

        protected override void WriteHtml(SlimHtmlTextWriter writer)
        {
            this.Classes.Add("policy-name");

            if (this.Policy.IsGlobal())
            {
                this.Controls.Add(new Img("/Resources/Images/Policies/globe.svg"));
            }
            else if (this.Policy.IsFeed())
            {
                // The feed is looked up by the policy's name; if none is found, FeedIcon receives
                // a null feed type.
                this.Controls.Add(new FeedIcon(FeedCache.GetFeed(this.Policy.Name)?.FeedType_Name));
            }
            else
            {
                this.Controls.Add(new Img("/Resources/Images/Policies/policy.svg"));
            }

            this.Controls.Add(" " + this.Policy.Name);

            base.WriteHtml(writer);
        }
    }
}

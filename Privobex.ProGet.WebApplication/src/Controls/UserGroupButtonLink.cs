/*
 * Makes a modal-opening button link styled purple with a default-hovered look, and every
 * constructor calls AddClasses to apply that styling. The group-name constructor links to the
 * create or edit page for that group and uses the group name as the link text.
 */
#nullable enable

using Privobex.ProGet.WebApplication.Pages.Administration.Security.Users;
using Privobex.Web.Controls.ButtonLinks;

namespace Privobex.ProGet.WebApplication.Controls
{
    internal sealed class UserGroupButtonLink : OpenModalButtonLink
    {
        public UserGroupButtonLink()
        {
            AddClasses();
        }

        public UserGroupButtonLink(string href, string text) : base(href, text)
        {
            this.AddClasses();
        }

        public UserGroupButtonLink(string groupName) : base(CreateOrEditGroupPage.BuildUrl(groupName), groupName)
        {
            this.AddClasses();
        }

        private void AddClasses()
        {
            // Removes the "blue" class so it does not conflict with the purple class added next.
            this.Classes.Remove("blue");
            this.Classes.Add("purple");
            this.Classes.Add("default-hovered");
        }
    }
}

/*
 * A modal-opening button link restyled for user groups: every constructor swaps the "blue" class
 * for "purple" and adds "default-hovered".
 */
using Privobex.ProGet.WebApplication.Pages.Administration.Security.Users;
using Privobex.Web.Controls.ButtonLinks;

namespace Privobex.ProGet.WebApplication.Controls
{
    internal sealed class UserGroupButtonLink : OpenModalButtonLink
    {
        public UserGroupButtonLink()
        {
            this.AddClasses();
        }

        public UserGroupButtonLink(string href, string text) : base(href, text)
        {
            this.AddClasses();
        }

        /// <summary>
        /// Links to the create-or-edit page for the named group and uses the name as the link text.
        /// </summary>
        public UserGroupButtonLink(string groupName) : base(CreateOrEditGroupPage.BuildUrl(groupName), groupName)
        {
            this.AddClasses();
        }
        private void AddClasses()
        {
            this.Classes.Remove("blue");
            this.Classes.Add("purple");
            this.Classes.Add("default-hovered");
        }
    }

}

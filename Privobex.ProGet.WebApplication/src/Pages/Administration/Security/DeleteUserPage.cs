/*
 * Shows a modal dialog for deleting the user named by the userName URL argument. The dialog
 * compares that name with the signed-in identity's name, builds both an error box and a
 * confirmation box, and uses the Visible flags to show only one of them. When the names match,
 * only the error box shows, and neither the delete button nor the close button appears. Otherwise
 * the confirm link posts back, deletes the user through a stored procedure and closes the dialog.
 */
using Privobex.ProGet.WebApplication.Controls;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.ClientResources;
using Privobex.Icons;
using System;
using System.Collections.Generic;
using System.Web;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using PrivobexDB = Privobex.ProGet.WebApplication.Data;
using ARGS = Privobex.ProGet.WebApplication.Pages.Administration.Security.DeleteUserPageHttpArgs; 

namespace Privobex.ProGet.WebApplication.Pages.Administration.Security
{
    [Privobex.Web.PageFree.CanonicalUrl( "/administration/security/delete-user" )]
    internal sealed class DeleteUserPage : ProGetModalPageBase
    {
		public override ResourceVersion TargetClientScriptVersion => PrivobexLibCR.Versions.jq171;
        public override IEnumerable<Type> GetArgumentTypes() { return new Type[] { typeof( ARGS.UserName ) }; }
        public static String BuildUrl( String userName ) { return DeleteUserPage.BuildBaseUrl<DeleteUserPage>( "userName", userName ); }

        public DeleteUserPage()
        {
            this.Title = "Delete User";
        }

        protected override void CreateChildControls()
        {
            this.AdditionalHeadContent.Add( new StyleBlock("#BodyContainer .main-content { padding-top: 10px; } .info-box { margin-bottom: 20px; } a.button { margin-right: 20px; }") );
            // String.Equals(string) is an ordinal, case-sensitive comparison. For example, when
            // signed in as "admin", userName=admin gives true and userName=Admin gives false.
            var isMyUsername = this.Arguments.GetArgument<ARGS.UserName>().Value.Equals( this.User.Identity.Name );

            // Hidden when the name is the current user's, so the page renders no link that could
            // post back the delete.
            var deleteLink = new PostBackButtonLink()
            {
                InnerText = "Yes, Delete User",
                Icon = PrivobexLibIcons.F3Silk.Tick,
                Visible = !isMyUsername
            };
            deleteLink.Click += ( s, e ) =>
            {
                // The name is read from the arguments again rather than captured. The dialog
                // closes only after the delete call returns.
                PrivobexDB.StoredProcs.Users_DeleteUser( this.Arguments.GetArgument<ARGS.UserName>().Value ).ExecuteNonQuery();
                this.CloseModalWindow();
            };

            this.MainContent.Add(
                new InfoBox() {
                    BoxType =InfoBox.InfoBoxTypes.Error,
                    Controls = {
                        new HtmlGenericControl() {
                            // The user name is HTML-encoded before it goes into InnerHtml. Both
                            // {0} slots are filled from the same encoded value.
                            TagName = "p",
                            InnerHtml = String.Format( "You can't delete <b>{0}</b> because you <em>are</em> <b>{0}</b>. It also would raise some interesting existential issues too big for this small dialog.", HttpUtility.HtmlEncode( this.Arguments.GetArgument<ARGS.UserName>().Value ) )
                        }
                    },
                    Visible = isMyUsername
                },
                new InfoBox() {
                    BoxType =InfoBox.InfoBoxTypes.Warning,
                    Controls = {
                        new HtmlGenericControl() {
                            // The same encoding applies here. This box is the one shown whenever
                            // the error box above is hidden.
                            TagName = "p",
                            InnerHtml = String.Format( "Are you sure you want to delete <b>{0}</b>? <br /><br /> This cannot be undone.", HttpUtility.HtmlEncode( this.Arguments.GetArgument<ARGS.UserName>().Value ) )
                        }
                    },
                    Visible = !isMyUsername
                },
                deleteLink,
                new CloseModalButtonLink() { Visible = !isMyUsername }
            );
        }
    }
}

/*
 * Lists every user returned by the database as a box with the user name, the display name and edit
 * and delete buttons, followed by a button that opens the create-user dialog. Boxes are kept in a
 * dictionary keyed by user name. The edit and delete links pass that name as their partial-render
 * data, and PartialRender writes only the matching box. Creating a user reloads the whole page
 * instead, because no box exists yet for the new name.
 */
using Privobex.ProGet.WebApplication.Controls;
using Privobex.Web;
using Privobex.Web.ClientResources;
using Privobex.Web.Controls;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Icons;
using System;
using System.Collections.Generic;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Data;


namespace Privobex.ProGet.WebApplication.Pages.Administration.Security
{
    [Privobex.Web.PageFree.CanonicalUrl( "/administration/security" )]
    internal sealed class SecurityOverviewPage : ProGetPageBase
    {
        public const string PageTitle = "Manage Users and Security";
        public const string PageDescription = "Control who has access to administer this instance of ProGet.";

		public override ResourceVersion TargetClientScriptVersion => PrivobexLibCR.Versions.jq171;
        public override IEnumerable<Type> GetArgumentTypes() { return Type.EmptyTypes; }
        public static String BuildUrl() { return SecurityOverviewPage.BuildBaseUrl<SecurityOverviewPage>(); }

        public override ApplicationNavigationLinkRefs ApplicationNavigationLink
        {
            get
            {
                return ApplicationNavigationLinkRefs.Administration;
            }
        }

        /// <summary>
        /// Keyed by the text of the User_Name column. CreateChildControls fills it and
        /// PartialRender looks names up in it.
        /// </summary>
        private Dictionary<String, UserBox> userboxes = new Dictionary<string, UserBox>();

        public SecurityOverviewPage()
        {
            this.Title = "Users & Security";
        }

        protected override void CreateChildControls()
        {
            this.MainContent.Add( new PageHeading() { Title = this.Title, Description = PageDescription } );
            // Rows are read by column name, so the result needs User_Name and Display_Name
            // columns. A DBNull value becomes an empty string through ToString.
            var rawUsers = Data.StoredProcs.Users_GetUsers().ExecuteDataTable();
            
            foreach ( DataRow user in rawUsers.Rows )
            {
                // Dictionary.Add throws on a name that is already present, so two rows with the
                // same User_Name would stop the page. The box is then added to the page from the
                // dictionary, which keeps the page and the lookup in step.
                this.userboxes.Add( user["User_Name"].ToString(), new UserBox() { UserName = user["User_Name"].ToString(), DisplayName = user["Display_Name"].ToString() } );
                this.MainContent.Add( this.userboxes[user["User_Name"].ToString()] );
            }

            this.MainContent.Add( new AddUserButton() );
        }

        /// <summary>
        /// A name with no box, meaning one the stored procedure did not return on this request,
        /// writes nothing.
        /// </summary>
        protected override void PartialRender( System.Web.UI.HtmlTextWriter writer, String data )
        {
            if ( userboxes.ContainsKey( data ) ) userboxes[data].RenderControl( writer );
        }

        private sealed class UserBox : Control
        {
            public String UserName { get; set; }
            public String DisplayName { get; set; }

            public UserBox()
            {
				// At PreRender this registers the client script on the page and calls EnsureID.
				// That assigns the ClientID written as the div id, giving a partial render a fixed
				// element to replace.
				PreRender += ( s, e ) => {
					( (IClientResourceManagerHost)this.Page ).IncludeScript( PrivobexLibCR.inedojq.inedojq_frameddialog );
					this.EnsureID();  
				};
            }

            protected override void CreateChildControls()
            {
                // Both dialogs re-render this box when they close, keyed by UserName, which must
                // be set before child controls are created.
                this.Controls.Add(
                  new OpenModalButtonLink() {
                      InnerText = "edit", 
                      Icon = PrivobexLibIcons.F3Silk.Application_edit, 
                      Href = CreateOrEditUserPage.BuildUrl( this.UserName ), 
                      UpdateOnClose = new PartialRenderDirective() { Data = this.UserName, Target = this } 
                  },
                  new OpenModalButtonLink()
                  {
                      InnerText = "delete",
                      Icon = PrivobexLibIcons.F3Silk.Application_delete,
                      Href = DeleteUserPage.BuildUrl( this.UserName ),
                      UpdateOnClose = new PartialRenderDirective() { Data = this.UserName, Target = this },
                      ModalHeight = 225,
                      ModalWidth = 400,
					  Resizable = false
                  }
              );
            }

            protected override void Render( HtmlTextWriter writer )
            {
                // Every value taken from the user record is HTML-encoded. The child buttons render
                // inside the buttons div, and the Indent changes only shape the output text.
                writer.WriteLine( "<div class=\"user-box\" id=\"{0}\">", this.ClientID );
                    writer.Indent++;
                    writer.WriteLine( "<img class=\"icon\" src=\"{0}\" alt=\"{1}\" />", IconImage.GetIconImageUrl( PrivobexLibIcons.Virtuallnk.User_Home_Male_1, IconDimensions.d128x128 ), HttpUtility.HtmlEncode( this.UserName ) );
                    writer.WriteLine( "<div class=\"user-name\">{0}</div>", HttpUtility.HtmlEncode( this.UserName ) );
                    writer.WriteLine( "<div class=\"display-name\">{0}</div>", HttpUtility.HtmlEncode( this.DisplayName ) );
                    writer.WriteLine( "<div class=\"buttons\">" );
                    writer.Indent++;
                        this.RenderChildren( writer );
                        writer.Indent--;
                    writer.WriteLine("</div>");
                    
                    writer.Indent--;
                writer.WriteLine("</div>");
            }
        }


        /// <summary>
        /// Replaces the button's normal child rendering with a 128x128 icon image followed by the
        /// encoded text. The alt text is the same encoded label.
        /// </summary>
        private sealed class AddUserButton : OpenModalButtonLink
        {
            public AddUserButton()
            {
                this.Icon = PrivobexLibIcons.Virtuallnk.Symbol_Add;
                this.InnerText = "Create New User";
                this.Class = "add-user";
                // BuildUrl gets null here, where the edit links pass a user name. RefreshOnClose
                // reloads the page after the dialog closes so the new user's box appears.
                base.Href = CreateOrEditUserPage.BuildUrl( null );
                this.RefreshOnClose = true;
            }

            protected override void RenderChildren( HtmlTextWriter writer )
            {
                writer.Write( "<img src=\"{0}\" alt=\"{1}\" />", IconImage.GetIconImageUrl( this.Icon, IconDimensions.d128x128 ), HttpUtility.HtmlEncode( this.InnerText ) );
                writer.Write( HttpUtility.HtmlEncode( this.InnerText ) );
            }
        }
    }
}

/*
 * Lists every connector stored in the database as a box showing its name, URL and filter rules,
 * with buttons that open edit and delete dialogs, followed by a button that creates a new
 * connector. CreateChildControls loads connectors and their filters in one stored-procedure call
 * and groups each connector's filters under its box. Each box is recorded in a dictionary keyed by
 * the connector id as text. The edit and delete links carry that same key as their partial-render
 * data, and PartialRender uses it to write only the matching box, while the create button reloads
 * the whole page.
 */
using Privobex.ProGet.WebApplication.Data;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.ClientResources;
using Privobex.Web;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.Security;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.Icons;

namespace Privobex.ProGet.WebApplication.Pages.Administration.Connectors
{
    [Privobex.Web.PageFree.CanonicalUrl( "/administration/connectors" )]
    internal sealed class ConnectorsOverviewPage : ProGetPageBase
    {
        public const string PageTitle = "Manage Connectors";
        public const string PageDescription = "Connectors allow searches against this instance of ProGet to return packages from other NuGet feeds.";

		public override ResourceVersion TargetClientScriptVersion => PrivobexLibCR.Versions.jq171;
        public override IEnumerable<Type> GetArgumentTypes() {  return Type.EmptyTypes; }
        public static String BuildUrl() { return ConnectorsOverviewPage.BuildBaseUrl<ConnectorsOverviewPage>(); }

        public override ApplicationNavigationLinkRefs ApplicationNavigationLink
        {
            get
            {
                return ApplicationNavigationLinkRefs.Administration;
            }
        }

        /// <summary>
        /// Maps the connector id, formatted with Int32.ToString(), to its box, so Connector_Id 7 is
        /// stored under "7". CreateChildControls fills it and PartialRender reads it, so both sides
        /// must format the id the same way.
        /// </summary>
        private Dictionary<String, ConnectorBox> connectorBoxes = new Dictionary<string, ConnectorBox>();

        public ConnectorsOverviewPage()
        {
            this.Title = ConnectorsOverviewPage.PageTitle;
        }


        /// <summary>
        /// Writes only the box whose key equals data. An unknown key, such as an id whose box was
        /// not built on this request, writes nothing rather than throwing.
        /// </summary>
        protected override void PartialRender( System.Web.UI.HtmlTextWriter writer, String data )
        {
            if ( connectorBoxes.ContainsKey( data ) ) connectorBoxes[data].RenderControl( writer );
        }

        protected override void CreateChildControls()
        {
            this.MainContent.Add( new PageHeading() { Title = this.Title, Description = PageDescription } );
            // Both result sets come back from one call, and the two names label the returned
            // tables in order so they can be read by name below.
            var rawConnectors = Data.StoredProcs.Connectors_GetConnectors().ExecuteDataSet( "Connectors", "ConnectorFilters" );
            
            foreach ( var connector in rawConnectors.Tables["Connectors"].AsStrongTyped<Data.TableDefs.Connectors.Row>() )
            {
                ConnectorBox newConnectorBox = new ConnectorBox() { 
					ConnectorName = connector.Connector_Name, 
					ConnectorUrl = connector.Connector_Url, 
					ConnectorId = connector.Connector_Id
				};
                // Scans the whole filter table once per connector and keeps only the rows with the
                // same Connector_Id, so a filter whose connector row is absent is never shown.
                newConnectorBox.ConnectorFilters.AddRange( rawConnectors.Tables["ConnectorFilters"].AsStrongTyped<Data.TableDefs.ConnectorFilters.Row>().Where( f => f.Connector_Id == connector.Connector_Id ) );
                // Dictionary.Add throws on a repeated key, so two connector rows with the same id
                // would stop the page from being built.
                this.connectorBoxes.Add( connector.Connector_Id.ToString(), newConnectorBox );
                this.MainContent.Add( newConnectorBox );
            }

            // A new connector has no box yet that a partial render could target, so RefreshOnClose
            // reloads the page instead. BuildUrl gets null here, where the edit links pass an id.
            this.MainContent.Add( new OpenModalButtonLink() { 
				Icon = PrivobexLibIcons.F3Silk.Add, 
				InnerText = "Create New Connector", 
				Href = CreateOrEditConnectorPage.BuildUrl( null ), 
				RefreshOnClose = true 
			} );
        }


        /// <summary>
        /// Renders one connector as a div holding its name, its URL, a table of filter rules and
        /// its edit and delete buttons. The properties must be set before child controls are
        /// created, because the table and the buttons are built from them.
        /// </summary>
        private class ConnectorBox : Control
        {
            public ConnectorBox()
            {
                this.ConnectorFilters = new List<TableDefs.ConnectorFilters.Row>();
				// At PreRender this registers the client script on the hosting page and calls
				// EnsureID, so the ClientID written as the div id in Render is assigned. The cast
				// throws InvalidCastException if the page does not implement
				// IClientResourceManagerHost.
				PreRender += ( s, e ) => {
					( (IClientResourceManagerHost)this.Page ).IncludeScript( PrivobexLibCR.inedojq.inedojq_frameddialog );
					this.EnsureID();  
				};
            }

            public Int32 ConnectorId { get; set; }
            public String ConnectorName { get; set; }
            public String ConnectorUrl { get; set; }
            public List<TableDefs.ConnectorFilters.Row> ConnectorFilters { get; private set; }

            protected override void CreateChildControls()
            {
                var filterTable = new StyledTable().AddHeaderRow().AddHeaderCell( "Connector Filters" );
                foreach ( var filter in this.ConnectorFilters )
                {
                    // Only Allow_Indicator "Y" reads as allow; any other value, including "y",
                    // reads as disallow. A Rule_Text of exactly "*" means every package. For
                    // example, "N" with "Foo.*" gives " disallow all versions of packages matching
                    // "Foo.*"", with the rule text HTML-encoded.
                    string permissionText = " " + ( filter.Allow_Indicator.Equals("Y") ? "allow" : "disallow" );
                    if ( filter.Rule_Text == "*" ) permissionText += " all versions of all packages";
                    else permissionText += " all versions of packages matching \"" + HttpUtility.HtmlEncode( filter.Rule_Text ) + "\"";

                    // The icon is chosen by the same "Y" test as the wording, so the icon and the
                    // text agree.
                    filterTable.AddRow().AddCell( new IconImage() { Icon = filter.Allow_Indicator.Equals( "Y" ) ? PrivobexLibIcons.F3Silk.Transmit_go : PrivobexLibIcons.F3Silk.Transmit_delete, IconDimensions = IconDimensions.d16x16 }, new LiteralControl( permissionText ) );
                }

                // Both dialogs re-render only this box when they close, using the connector id
                // text that the page's dictionary is keyed by.
                this.Controls.Add(
                    filterTable,
                    new OpenModalButtonLink()
                    {
                        Icon = PrivobexLibIcons.F3Silk.Application_edit,
                        InnerText = "Edit Connector",
                        Href = CreateOrEditConnectorPage.BuildUrl( this.ConnectorId ),
                        UpdateOnClose = new PartialRenderDirective() { Target = this, Data = this.ConnectorId.ToString() }
                    },
                    new OpenModalButtonLink()
                    {
                        Icon = PrivobexLibIcons.F3Silk.Delete,
                        InnerText = "Delete Connector",
                        Href = DeleteConnectorPage.BuildUrl( this.ConnectorId ),
                        UpdateOnClose = new PartialRenderDirective() { Target = this, Data = this.ConnectorId.ToString() },
						ModalHeight = 275,
						ModalWidth = 400,
						Resizable = false
                    }
                );
            }

            protected override void Render( HtmlTextWriter writer )
            {
                // The id attribute is the ClientID assured in PreRender, which gives a partial
                // render a fixed element to replace. The name and URL are HTML-encoded, and the
                // URL fills both the href and the link text.
                writer.WriteLine( "<div id=\"{0}\" class=\"connector-box\" style=\"background-image: url('{1}');background-position:bottom left; background-repeat:no-repeat;\">", this.ClientID, IconImage.GetIconImageUrl( PrivobexLibIcons.Virtuallnk.Connection, IconDimensions.d128x128 ) );
                writer.Indent++;
                    writer.WriteLine("<h1>{0}</h1>", HttpUtility.HtmlEncode(this.ConnectorName));
                    writer.WriteLine("<div class=\"subH1\"><a target=\"_blank\" href=\"{0}\">{0}</a></div>", HttpUtility.HtmlEncode(this.ConnectorUrl));
                    this.RenderChildren(writer);
                writer.Indent--;
                writer.Write("</div>");
            }
        }
    }
}

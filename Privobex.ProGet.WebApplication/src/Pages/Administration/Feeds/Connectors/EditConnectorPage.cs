/*
 * Edit form for the connector named by the ConnectorId query argument. The connector and its
 * filters are loaded lazily in a single query. The form fills the base class's fields after the
 * base builds them. Saving uses the same stored procedure as creation, with this connector's id
 * and feed.
 */
using System;
using System.Data;
using System.Linq;
using Privobex.Data;
using Privobex.ProGet.Data;
using Privobex.ProGet.Data.Domains;
using Privobex.ProGet.WebApplication.Pages.Administration.Feeds;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Web;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Administration.Feeds.Connectors
{
    [CanonicalUrl("/administration/feeds/connectors/edit-connector")]
    [SecuredTaskRequired(SecuredTask.Admin_ManageConnectors)]
    [ModalPage]
    internal sealed class EditConnectorPage : CreateOrEditConnectorPageBase, Security.IScopedByFeed
    {
        private Lazy<DataSet> connectorSet;

        public EditConnectorPage()
        {
            // Lazy, so the query runs at most once per page instance, whether the feed scope
            // check, the form fill or the save needs it first. The two result tables are given the
            // names that Connector and ConnectorFilters look up.
            this.connectorSet = new Lazy<DataSet>(() => StoredProcs.Connectors_GetConnector(this.ConnectorId).ExecuteDataSet(nameof(Data.Tables.Connectors_Extended), nameof(Data.Tables.ConnectorFilters)));
        }

        [HttpArgs.QueryStringArgument]
        public int ConnectorId { get; set; }
        /// <summary>
        /// Null when no connector matches, which leaves the feed scope unset.
        /// </summary>
        int? Security.IScopedByFeed.FeedId => this.Connector?.Feed_Id;
        private Data.Tables.Connectors_Extended Connector => this.connectorSet.Value.Tables[nameof(Data.Tables.Connectors_Extended)].AsStrongTyped<Data.Tables.Connectors_Extended>().FirstOrDefault();
        private System.Collections.Generic.IEnumerable<Data.Tables.ConnectorFilters> ConnectorFilters => this.connectorSet.Value.Tables[nameof(Data.Tables.ConnectorFilters)].AsStrongTyped<Data.Tables.ConnectorFilters>();

        public static string BuildUrl(int connectorId) => BuildBaseUrl<EditConnectorPage>(Arg(nameof(ConnectorId), connectorId));

        protected override void CreateChildControls()
        {
            // The base call must come first, because the text boxes filled below do not exist
            // before it.
            base.CreateChildControls();

            // An unknown id fails here with an ArgumentException instead of showing an empty form.
            var c = this.Connector ?? throw new ArgumentException(this.ConnectorId + " is not a valid connector.");

            this.txtConnectorName.Text = c.Connector_Name;
            this.txtConnectorUrl.Text = c.Connector_Url;
            this.Title = "Edit " + this.txtConnectorName.Text;

            // Rebuilds the text in the format the Save handler parses: deny rules get a leading
            // "!", and each rule ends with a newline. For example, a denied "jQuery.Templates"
            // becomes "!jQuery.Templates".
            this.txtConnectorFilters.Text = string.Empty;
            foreach (var f in this.ConnectorFilters)
            {
                if (f.Allow_Indicator == YN.No)
                    this.txtConnectorFilters.Text += "!";
                this.txtConnectorFilters.Text += f.Rule_Text;
                this.txtConnectorFilters.Text += Environment.NewLine;
            }

            this.txtTimeout.Text = c.Timeout_Period.ToString();
            this.txtUserName.Text = c.Connector_User_Name;
            // SetPasswordText inverts the bytes of c.Connector_Password in place, so that row's
            // array holds plain UTF-8 afterwards.
            this.SetPasswordText(c.Connector_Password);
        }

        protected override void SaveChanges(string xml)
        {
            StoredProcs.Connectors_CreateOrUpdateConnector(
                this.ConnectorId,
                this.txtConnectorName.Text,
                this.txtConnectorUrl.Text,
                xml,
                this.Connector.Feed_Id,
                this.txtUserName.Text,
                this.GetPasswordBytes(),
                int.Parse(this.txtTimeout.Text)
            ).Execute();

            // Reads Connector from the cached DataSet, so the feed name is the one loaded before
            // the update.
            Packages.PackageContext.Invalidate(this.Connector.Feed_Name);
        }
    }
}

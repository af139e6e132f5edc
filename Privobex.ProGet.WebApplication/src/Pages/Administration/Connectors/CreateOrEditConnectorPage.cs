/*
 * Shows a modal form for creating a connector or editing one, with fields for its name, its feed
 * URL and a multi-line list of filter rules. In edit mode the connector and its filter rows are
 * loaded, and each rule is written back as one line, with "!" marking a deny rule. On save the
 * lines become an XML fragment of filter elements, which is passed with the name and URL to one
 * stored procedure that creates or updates the connector. The package context is then invalidated
 * and the modal closed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Privobex.ProGet.WebApplication.Data;
using Privobex.ProGet.WebApplication.Data.TableDefs;
using Privobex.ProGet.WebApplication.Packages;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.FormFields;
using Privobex.Web.Controls.SimpleHtml;
using System.Text.RegularExpressions;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Administration.Connectors
{
    [CanonicalUrl("/administration/connectors/connector")]
    internal sealed class CreateOrEditConnectorPage : ProGetModalPageBase
    {
        public override Privobex.Web.ClientResources.ResourceVersion TargetClientScriptVersion
        {
            get { return Privobex.Web.ClientResources.PrivobexLibCR.Versions.jq171; }
        }
        /// <summary>
        /// Declares ConnectorId as an optional argument, so the same page serves both creating and
        /// editing.
        /// </summary>
        public override IEnumerable<Type> GetArgumentTypes()
        {
            return new[] { typeof(ARGS.OPTIONAL.ConnectorId) };
        }

        /// <summary>
        /// A null ID leaves the argument off the URL, which opens the page in create mode.
        /// </summary>
        public static string BuildUrl(int? connectorId)
        {
            if(connectorId != null)
                return BuildBaseUrl<CreateOrEditConnectorPage>("connectorId", connectorId.ToString());

            return BuildBaseUrl<CreateOrEditConnectorPage>();
        }

        public int ConnectorId
        {
            get { return this.Arguments.GetArgument<ARGS.OPTIONAL.ConnectorId>().Value; }
        }
        /// <summary>
        /// An ID of zero or less counts as create, and Connector_Id is then sent as null so the
        /// stored procedure inserts a new connector.
        /// </summary>
        public bool IsEdit
        {
            get { return this.ConnectorId > 0; }
        }

        protected override void CreateChildControls()
        {
            var txtConnectorName = new ValidatingTextBox()
            {
                Required = true
            };

            var txtConnectorUrl = new ValidatingTextBox()
            {
                Required = true,
            };

            // New connectors start with the single rule "*", which allows every package; in edit
            // mode this text is replaced by the saved rules.
            var txtConnectorFilters = new ValidatingTextBox()
            {
                Required = true,
                TextMode = System.Web.UI.WebControls.TextBoxMode.MultiLine,
                Rows = 6,
                Text = "*",
            };

            var saveButton = new PostBackButtonLink
            {
                InnerText = "Save Changes",
                Icon = Privobex.Icons.PrivobexLibIcons.F3Silk.Disk
            };
            saveButton.Click += delegate
            {
                var connectorFilterBuilder = new StringBuilder();
                var connectorFilterId = 1;
                connectorFilterBuilder.Append("<ConnectorFilters>");
                // Splitting on \r?\n accepts both CRLF and LF line ends, and blank lines are
                // skipped so Filter_Sequence runs without gaps from 1. Example: the lines
                // "jQuery*" and "!jQuery.Templates" give sequence 1 with Allow_Indicator Y and
                // Rule_Text jQuery*, then sequence 2 with N and jQuery.Templates.
                foreach (var filter in Regex.Split(txtConnectorFilters.Text, "\r?\n"))
                {
                    if (!string.IsNullOrWhiteSpace(filter))
                    {
                        // The "!" test runs on the untrimmed line, so a line that begins with
                        // spaces is stored as an allow rule. The rule text is XML-escaped because
                        // it is placed inside an attribute value.
                        connectorFilterBuilder.AppendFormat("<ConnectorFilter {0}=\"{1}\" {2}=\"{3}\" {4}=\"{5}\" />", "Filter_Sequence", (connectorFilterId++).ToString(), "Allow_Indicator", filter.StartsWith("!") ? "N" : "Y", "Rule_Text", System.Security.SecurityElement.Escape(filter.StartsWith("!") ? filter.Substring(1).Trim() : filter.Trim()));
                    }
                }
                connectorFilterBuilder.Append("</ConnectorFilters>");

                StoredProcs.Connectors_CreateOrUpdateConnector(
                    Connector_Id: this.IsEdit ? (int?)this.ConnectorId : null,
                    Connector_Name: txtConnectorName.Text,
                    Connector_Url: txtConnectorUrl.Text,
                    ConnectorFilterData: connectorFilterBuilder.ToString()
                ).ExecuteNonQuery();

                // This runs only after the write returns; if ExecuteNonQuery throws, the context
                // is not invalidated and the modal stays open.
                PackageContext.Invalidate();
                this.CloseModalWindow();
            };

            if (this.IsEdit)
            {
                // Throws ArgumentException when the ID has no connector row, instead of showing an
                // empty form.
                var ds = StoredProcs.Connectors_GetConnector(this.ConnectorId).ExecuteDataSet("Connectors", "ConnectorFilters");
                var connector = ds.Tables["Connectors"].AsStrongTyped<Connectors.Row>().FirstOrDefault();
                if (connector == null)
                    throw new ArgumentException(this.ConnectorId + " is not a valid connector");

                txtConnectorName.Text = connector.Connector_Name;
                txtConnectorUrl.Text = connector.Connector_Url;
                this.Title = "Edit " + txtConnectorName.Text;

                var connectorFilters = ds.Tables["ConnectorFilters"].AsStrongTyped<ConnectorFilters.Row>();
                txtConnectorFilters.Text = string.Empty;
                // Each rule is followed by a newline, the last one included; the blank-line check
                // drops that trailing empty line again on save.
                foreach (var connectorFilter in connectorFilters)
                {
                    if (connectorFilter.Allow_Indicator.Equals("N"))
                        txtConnectorFilters.Text += "!";
                    txtConnectorFilters.Text += connectorFilter.Rule_Text;
                    txtConnectorFilters.Text += System.Environment.NewLine;
                }
            }
            else
            {
                this.Title = "Create New Connector";
            }

            this.MainContent.Add(
                new FormFieldGroup
                {
                    FormFieldSets = 
                    {
                        new StyledTwoColumnFormFieldSet
                        {
                            Description = new FormFieldSetDescription
                            {
                                Heading = "Connector Information",
                                Text = "The name is used to uniquely identify a connector within the system; the URL should point to a valid feed."
                            },
                            FormFields =
                            {
                                new StyledFormField
                                {
                                    LabelText = "Connector Name:",
                                    Controls = { txtConnectorName }
                                },
                                new StyledFormField
                                {
                                    LabelText = "Connector URL:",
                                    Controls = { txtConnectorUrl }
                                },
                            }
                        },
                        new StyledTwoColumnFormFieldSet
                        {
                            Description = new FormFieldSetDescription
                            {
                                Heading = "Connector Filters",
                                Html = "A filter describes which packages are allowed to be retrieved, and should be listed one per line. Examples: <blockquote><pre>\nJQuery*\n!jQuery.Templates\nMicrosoft.*\n</pre></blockquote>",
                            },
                            FormFields =
                            {
                                new StyledFormField
                                {
                                    // Rules entered here are matched by RemotePackageSource, which
                                    // ignores case, treats "*" as a wildcard and lets a bare "*"
                                    // allow everything or, after "!", block the connector.
                                    LabelText = "Connector Filters:",
                                    Controls = { txtConnectorFilters }
                                },
                            }
                        },
                    }
                },
                saveButton,
                new CloseModalButtonLink()
            );
        }
    }
}

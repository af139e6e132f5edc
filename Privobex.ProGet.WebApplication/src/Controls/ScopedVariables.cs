/*
 * Shows the variables for one scope, given by any mix of environment, server, project and release,
 * as a list headed by an edit link. The variables can be passed in. Otherwise the constructor
 * loads them, so the query runs when the control is created, not when it renders.
 */
using System.Collections.Generic;
using System.Linq;
using System.Web.UI;
using Privobex.ProGet.Data;
using Privobex.ProGet.Data.Tables;
using Privobex.ProGet.WebApplication.Pages.Administration.Variables;
using Privobex.Web.Controls;
using Privobex.Web.Controls.SimpleHtml;

namespace Privobex.ProGet.WebApplication.Controls
{
    internal sealed class ScopedVariables : Div
    {
        public ScopedVariables(int? environmentId = null, int? serverId = null, int? projectId = null, string releaseNumber = null, IEnumerable<Variables_Extended> variables = null)
        {
            this.Class = "variables";
            this.EnvironmentId = environmentId;
            this.ServerId = serverId;
            this.ProjectId = projectId;
            // The properties must be set before the query below, which reads them rather than the
            // arguments; the release number first goes through NullIf against string.Empty.
            this.ReleaseNumber = Privobex.PrivobexLib.Util.NullIf(releaseNumber, string.Empty);
            this.Variables = variables ?? StoredProcs.Variables_GetVariables(EnvironmentId, ServerId, ProjectId, ReleaseNumber).Execute();
        }

        public int? EnvironmentId { get; private set; }
        public int? ServerId { get; private set; }
        public int? ProjectId { get; private set; }
        public string ReleaseNumber { get; private set; }
        public IEnumerable<Variables_Extended> Variables { get; private set; }

        protected override void CreateChildControls()
        {
            // The edit link opens the variables editor for the same scope in an 800 by 600 modal
            // and refreshes this control on close.
            this.Controls.Add(
                new H2(
                    "Variables " ,
                    new ModalHyperLink
                    {
                        CssClass = "small-edit-button",
                        AlternateText = "Edit Variables",
                        NavigateUrl = EditVariablesPage.BuildUrl(EnvironmentId, ServerId, ProjectId, ReleaseNumber),
                        UpdateOnClose = this,
                        ModalWidth = 800,
                        ModalHeight = 600
                    }
                )
            );

            // With no variables the list still renders, holding a single italic message.
            if (Variables.Any())
                this.Controls.Add(new Ol(this.Variables.Select(var => new Li(var.Variable_Name + " = " + var.Variable_Value))));
            else
                this.Controls.Add(new Ol(new Li(new I("No variables are defined."))));
        }
    }
}

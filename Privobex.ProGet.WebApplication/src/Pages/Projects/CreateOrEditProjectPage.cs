/*
 * Renders a modal form that creates a project when no ProjectId is given and edits that project
 * otherwise, prefilling from the project, feed and policy rows returned by
 * DB.Projects_GetProjectInfo. Each input control is built first and captured by the Save postback
 * lambda, which reads them back when the form is posted. Save turns the type and URL into
 * configuration XML, joins the selected feed and policy ids into comma-separated text, and passes
 * everything with ProjectId to DB.Projects_CreateOrUpdateProject. The inputs are read-only, and
 * Save is secured, on the DeleteProject task rather than the ManageProject task the page requires.
 * The Delete button is shown only for an existing project.
 */
using Privobex.ProGet.Data;
using Privobex.ProGet.Data.Tables;
using Privobex.ProGet.Licensing;
using Privobex.ProGet.Policies;
using Privobex.ProGet.Projects;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Projects;

[ModalPage]
[PageTitle("Create Project")]
[CanonicalUrl("/projects/edit")]
[SecuredTaskRequired(ProGetSecuredTask.ManageProject)]
internal sealed class CreateOrEditProjectPage : ProGetSimplePage
{
    [QueryStringArgument(IsOptional = true)]
    public int? ProjectId { get; set; }

    public static string BuildUrl(int? projectId = null) => HttpArgumentProvider.BuildUrl<CreateOrEditProjectPage>(SimplePageBase.Arg(nameof(ProjectId), projectId));

    protected override void CreateChildControls()
    {
        (var project, var feeds, var policies) = DB.Projects_GetProjectInfo(this.ProjectId);

        // For a new project both project and config are null, so every field starts empty and Save
        // builds a fresh configuration.
        var config = project?.GetConfiguration();
        if (project != null)
            this.Title = $"Edit {project.Project_Name} Project";

        // Editability hinges on the DeleteProject task, the same task that secures the Save link
        // below.
        var isReadOnly = WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.DeleteProject) == false;

        var txtProjectName = new AhTextInput
        {
            MaxLength = 200,
            Value = project?.Project_Name,
            Required = true,
            ReadOnly = isReadOnly,
        };

        var txtProjectType = new AhTextInput
        {
            MaxLength = 100,
            Value = config?.Type,
            ReadOnly = isReadOnly,
        };

        var txtProjectDescription = new AhTextArea
        {
            ID = "txtInstruction",
            Value = project?.Project_Description,
            ReadOnly = isReadOnly,
        };

        var txtProjectUrl = new AhTextInput
        {
            MaxLength = 200,
            Value = config?.Url,
            ReadOnly = isReadOnly,
        };

        // The first list offers every feed name, and the second preselects the feeds already
        // linked to the project; when feeds is null the comparison yields null, not true, so
        // nothing is preselected.
        var ctlFeeds = new TagTextBox2(
            FeedCache.GetFeeds(false).Select(f => f.Feed_Name),
            FeedCache.GetFeeds(false).Where(f => feeds?.Select(a => a.Feed_Id).Contains(f.Feed_Id) == true).Select(f => f.Feed_Name)
        );

        // Checked means the project has no explicit policies of its own, so an existing project
        // with none, or a new one, starts checked.
        var chkPolicies = new AhCheckboxInput("Use policies associated with feeds (recommended)")
        {
            Checked = policies.Count == 0
        };

        // Only non-global policies are offered. Every stored Policy_Id must exist in
        // PolicyMan.AllPolicies, since First throws when no match is found.
        var txtPolicies = new TagTextBox(
            PolicyMan.AllPolicies.Where(p => !p.IsGlobal()).Select(p => p.Name),
            policies.Select(p => PolicyMan.AllPolicies.First(pm => pm.Id == p.Policy_Id).Name)
        )
        {
            Placeholder = "select policies..."
        };

        // The notice appears only on non-Enterprise editions.
        this.MainContent.AhAdd(
            new InfoBlock("Feed- and policy-scoping may by set, but they will be ignored on ProGet Basic edition.")
            {
                Visible = !LicensingInformation.IsEnterpriseEdition
            },
            new SlimFormField("Name:", txtProjectName)
            {
                Category = "General"
            },
            new SlimFormField("Description:", txtProjectDescription)
            {
                HelpText = "Project descriptions use MarkDown syntax"
            },
            new SlimFormField("Feed(s):", ctlFeeds)
            {
                HelpText = "When a project is associated with one or more feeds, those feed's policies will be used to determine compliance. It will also restrict access to the Project based on who has access  to the Feed."
            },
            new SlimFormField("Type:", txtProjectType)
            {
                Category = "SBOM Metadata"
            },
            new SlimFormField("URL:", txtProjectUrl)
            {
                Category = "SBOM Metadata"
            },
            new SlimFormField(
                "Policies:",
                chkPolicies,
                new Hideable(txtPolicies) { Hideable.HideIfChecked(chkPolicies) }
            )
            {
                Category = "Advanced"
            },
            new ActionButtonContainer(
                new LeftAlignedButtonContainer(
                    new ButtonLink(DeleteProjectPage.BuildUrl(project?.Project_Id ?? 0), "Delete Project...")
                    {
                        Color = ButtonColor.Red,
                        Solid = true,
                        Visible = project != null && WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.DeleteProject)
                    }
                ),
                new PostBackButtonLink(
                    "Save",
                    () =>
                    {
                        // This assigns the captured variable, so a new project gets a
                        // configuration object here.
                        if (config == null)
                            config = new ProjectConfiguration();

                        // Values are trimmed and blank input is stored as null, so "  app "
                        // becomes "app" and "   " becomes null.
                        config.Type = txtProjectType.Value?.Trim().NullIf(string.Empty);
                        config.Url = txtProjectUrl.Value?.Trim().NullIf(string.Empty);

                        var name = txtProjectName.Value;
                        // Unlike type and URL, the description is not trimmed; only an exactly
                        // empty string becomes null.
                        var description = txtProjectDescription.Value.NullIf(string.Empty);
                        var configXml = config.ToPersistedObjectXml();
                        // The existing owner is carried over unchanged; a new project passes null.
                        var owner = project?.Project_Owner.NullIf(string.Empty);

                        // An empty string means the project uses its feeds' policies. Otherwise
                        // each selected name maps to its id and unknown names are dropped: with
                        // tags "A" and "B" at ids 3 and 7, this gives "3,7".
                        var policyText = chkPolicies.Checked ? "" : string.Join(",", txtPolicies.SelectedTags.Select(p => PolicyMan.AllPolicies.FirstOrDefault(pm => pm.Name == p)?.Id).Where(p => p != null));

                        // Each tag is resolved through FeedCache.GetFeed, so feeds {"npm" id 2,
                        // "nuget" id 5} produce "2,5".
                        var feedText = string.Join(",", ctlFeeds.SelectedTags.Select(t => FeedCache.GetFeed(t).Feed_Id));

                        // A null ProjectId creates a new project, and a value updates that
                        // project.
                        DB.Projects_CreateOrUpdateProject(
                            name,
                            description,
                            owner,
                            configXml,
                            policyText,
                            feedText,
                            this.ProjectId
                        );

                        // Closes the modal and passes true back to the opener.
                        this.CloseModalWindow(true);
                    }
                ).ToSecuredLink(ProGetSecuredTask.DeleteProject),
                new CloseModalButtonLink()
            )
        );

    }
}

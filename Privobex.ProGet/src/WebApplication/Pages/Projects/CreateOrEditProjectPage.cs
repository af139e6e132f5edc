/*
 * Creates or edits a project in a modal window. The project is loaded with its feeds and policies,
 * and each form control is prefilled from them; Type and Url come from a ProjectConfiguration read
 * from the project. Feeds and policies are shown by name and mapped back to ids on Save. A single
 * create-or-update call then writes every field, and the modal closes and refreshes the parent
 * page.
 */
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using Privobex.ProGet.Data;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Licensing;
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
using static Privobex.AH;
using static Privobex.ProGet.Policies.PolicyMan;

namespace Privobex.ProGet.WebApplication.Pages.Projects;

/// <summary>
/// Viewing needs only ViewProjects; the fixed title is replaced further down when an existing
/// project is loaded.
/// </summary>
[ModalPage]
[PageTitle("Create Project")]
[CanonicalUrl("/projects/edit")]
[SecuredTaskRequired(ProGetSecuredTask.ViewProjects)]
internal sealed class CreateOrEditProjectPage : ProjectPageBase
{
    /// <summary>
    /// Null means a new project. The value is passed as the last argument of
    /// Projects_CreateOrUpdateProject on Save, so a set id updates that project.
    /// </summary>
    [QueryStringArgument(IsOptional = true)]
    public override int? ProjectId { get; set; }

    /// <summary>
    /// Called without an id, this builds the URL of the empty create form.
    /// </summary>
    public static string BuildUrl(int? projectId = null) => HttpArgumentProvider.BuildUrl<CreateOrEditProjectPage>(Arg("ProjectId", projectId));

    protected override void CreateChildControls()
    {
        // With no ProjectId the page creates a project; project and config may then be null.
        var (project, feeds, policies) = DB.Projects_GetProjectInfo(this.ProjectId);
        // Type and Url are read through config?. below, so a new project shows both fields empty.
        var config = ProjectConfiguration.FromData(project);

        // A project named "Web" gives the title "Edit Web Project"; a new project keeps "Create
        // Project".
        if (project != null)
            this.Title = "Edit " + project.Project_Name + " Project";

        // Users with only ViewProjects see read-only fields, and the Save link is secured with
        // ManageProjects as well.
        bool canEdit = WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.ManageProjects);

        var txtProjectName = new AhTextInput
        {
            MaxLength = 200,
            Value = project?.Project_Name,
            Required = true,
            ReadOnly = !canEdit
        };

        var txtProjectType = new AhTextInput
        {
            MaxLength = 100,
            Value = config?.Type,
            ReadOnly = !canEdit
        };

        var txtProjectDescription = new AhTextArea
        {
            ID = "txtInstruction",
            Value = project?.Project_Description,
            ReadOnly = !canEdit
        };

        var txtProjectUrl = new AhTextInput
        {
            MaxLength = 200,
            Value = config?.Url,
            Placeholder = "e.g. https://buildmaster.local/applications/myapp",
            ReadOnly = !canEdit
        };

        // Only feed names are shown; saving maps each selected name back to its id through
        // FeedCache.
        var ctlFeeds = new TagTextBox2(
            FeedCache.GetFeeds(false).Select(f => f.Feed_Name),
            FeedCache.GetFeeds(false).Where(f => feeds != null && feeds.Select(a => a.Feed_Id).Contains(f.Feed_Id)).Select(f => f.Feed_Name)
        );

        // An empty policy list means "use feed policies", so the box starts checked exactly when
        // no policies are stored.
        var chkPolicies = new AhCheckboxInput("Use policies associated with feeds (recommended)")
        {
            Checked = policies.Count == 0
        };
        // Global policies aren't offered because the selectable list only holds policies that can
        // be attached to a project.
        var txtPolicies = new TagTextBox(
                AllPolicies.Where(p => !p.IsGlobal()).Select(p => p.Name),
                policies.Select(p => AllPolicies.First(pm => pm.Id == p.Policy_Id).Name)
            )
        {
            Placeholder = "select policies..."
        };

        // "(none)" posts an empty value, which ParseInt turns into no group.
        var options = new List<object> {
            new Option("(none)", string.Empty)
        };
        // Groups are listed by name with the id as the posted value, so group "Alpha" with id 3
        // becomes Option("Alpha", "3"), and ParseInt turns "3" back into 3 on Save.
        options.AddRange(DB.FeedGroups_GetGroups()
            .OrderBy(g => g.FeedGroup_Name)
            .Select(g => new Option(g.FeedGroup_Name, g.FeedGroup_Id.ToString())));
        // For a new project the selected value is null.
        var ddlFeedGroupId = new Select(options.ToArray())
        {
            SelectedValue = project?.FeedGroup_Id.ToString()
        };

        // The edition notice is shown only outside Enterprise edition. The Group field is hidden
        // when "(none)" is the only option, which happens when no groups exist.
        this.MainContent.Add(
            new InfoBlock("""
                          Feed- and policy-scoping may by set, but they will be ignored on ProGet Basic edition.
                          """)
            {
                Visible = !LicensingInformation.IsEnterpriseEdition
            },
            new SlimFormField("Name:", txtProjectName) { Category = "General" },
            new SlimFormField("Group:", ddlFeedGroupId) { Category = "General", Visible = ddlFeedGroupId.Items.Count > 1 },
            new SlimFormField("Description:", txtProjectDescription)
            {
                HelpText = "Project descriptions use MarkDown syntax"
            },
            new SlimFormField("Feed(s):", ctlFeeds)
            {
                HelpText = "When a project is associated with one or more feeds, those feed's policies will be used to determine compliance. It will also restrict access to the Project based on who has access  to the Feed."
            },
            new SlimFormField("Type:", txtProjectType) { Category = "SBOM Metadata" },
            new SlimFormField("Project URL:", txtProjectUrl) { Category = "SBOM Metadata" },
            new SlimFormField("Policies:",
                chkPolicies,
                new Hideable(txtPolicies)
                {
                    Hideable.HideIfChecked(chkPolicies)
                }
            )
            {
                // The Delete button gets id 0 for a new project, but it is visible only when a
                // project exists and the user has ManageProjects.
                Category = "Advanced"
            },
            new ActionButtonContainer(
                new LeftAlignedButtonContainer(
                    new ButtonLink(DeleteProjectPage.BuildUrl(project?.Project_Id ?? 0), "Delete Project...")
                    {
                        Color = ButtonColor.Red,
                        Solid = true,
                        Visible = project != null && WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.ManageProjects)
                    }
                ),
                new PostBackButtonLink("Save", () =>
                {
                    // A new project starts from an empty configuration so Type and Url can still
                    // be stored.
                    config ??= new ProjectConfiguration();

                    // Blank or whitespace-only input is saved as null, not as an empty string.
                    config.Type = NullIf(txtProjectType.Value?.Trim(), string.Empty);
                    config.Url = NullIf(txtProjectUrl.Value?.Trim(), string.Empty);

                    // The owner is carried over from the loaded project, so a new project has
                    // none. A checked policy box stores an empty list. Otherwise each tag name
                    // maps to its policy id and unknown names are dropped, so tags A (id 4) and B
                    // (id 7) give "4,7". Feed tags map to ids through FeedCache the same way.
                    DB.Projects_CreateOrUpdateProject(
                        txtProjectName.Value,
                        NullIf(txtProjectDescription.Value, string.Empty),
                        NullIf(project?.Project_Owner, string.Empty),
                        config.ToPersistedObjectXml(),
                        ParseInt(ddlFeedGroupId.SelectedValue),
                        chkPolicies.Checked ? "" : string.Join(",", txtPolicies.SelectedTags.Select(p => AllPolicies.FirstOrDefault(pm => pm.Name == p)?.Id).Where(p => p.HasValue)),
                        string.Join(',', ctlFeeds.SelectedTags.Select(t => FeedCache.GetFeed(t).Feed_Id)),
                        this.ProjectId);
                    // Closing and refreshing runs only after the save call returns.
                    this.CloseModalWindow(refreshParent: true);
                }).ToSecuredLink(ProGetSecuredTask.ManageProjects),
                new CloseModalButtonLink()
            )
        );
    }
}

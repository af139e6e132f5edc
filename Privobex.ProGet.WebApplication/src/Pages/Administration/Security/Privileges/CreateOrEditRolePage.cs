/*
 * Renders a modal form that creates a task, or edits an existing one when RoleId is given, as a
 * name, a description and a set of checked permission attributes. GroupedTaskCheckBoxList builds
 * one checkbox per entry from Security_GetTasks and groups the checkboxes under headings taken
 * from the part of each name before the first underscore. On save, the checked ids are passed as a
 * comma-separated list to Security_CreateOrUpdateRole. A page script is initialised with the ids
 * of the name input and both info boxes and with the list of built-in task names.
 */
using System.Collections.Generic;
using System.Linq;
using static Privobex.PrivobexLib.Util;
using Privobex.ProGet.Data;
using Privobex.ProGet.Data.Tables;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.ClientResources;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Administration.Security.Privileges
{
    [PageTitle("Create Task")]
    [SecuredTaskRequired(ProGetSecuredTask.ManagePrivileges)]
    [ModalPage(MinimumWidth = 800, MinimumHeight = 600)]
    [CanonicalUrl("/administration/security/privileges/roles/edit")]
    internal sealed class CreateOrEditRolePage : ProGetSimplePage
    {
        [QueryStringArgument(IsOptional = true)]
        public int? RoleId { get; set; }

        public static string BuildUrl(int? roleId = null) => HttpArgumentProvider.BuildUrl<CreateOrEditRolePage>(Arg(nameof(RoleId), roleId));

        protected override void CreateChildControls()
        {
            // IsIdRequired makes sure an id is rendered, because the id is written into the script
            // call below.
            var txtRoleName = new AhTextInput { Required = true, MaxLength = 50, IsIdRequired = true };
            var txtRoleDesc = new AhTextArea();
            var ctlTasks = new GroupedTaskCheckBoxList();

            // In edit mode, Single throws unless exactly one role comes back for the id. The
            // loaded name and description fill the inputs, and the role's task ids are checked.
            if (this.RoleId != null)
            {
                var roles = DB.Security_GetRoles(this.RoleId);
                var tasks = DB.Security_GetRoleTasks(this.RoleId);

                var role = roles.Single();
                txtRoleName.Value = role.Role_Name;
                txtRoleDesc.Value = role.Role_Description;
                ctlTasks.SelectTasks(tasks.Select(t => t.Task_Id));
            }

            // This runs after loading, so in edit mode the title uses the stored name, for example
            // "Edit Manage Feed Task".
            this.Title = this.RoleId != null ? "Edit " + txtRoleName.Value + " Task" : "Create New Task";

            string[] builtIns = { "Administer", "Publish Packages", "View & Download Packages", "Manage Feed", "Promote Packages", "Manage Projects" };
            var ctlBuiltInInfobox = new InfoBox(InfoBoxType.Information, new B(), " is a built-in task. You can modify it, but note that future updates may change your ", "description or add additional attributes as features are added; so, as always, make sure to read the ", "upgrade notes before upgrading.") { IsIdRequired = true };
            var ctlScopable = new InfoBox(InfoBoxType.Information, "FYI: this task cannot be applied to a specific feed because one of the checked attributes is only applicable at the system level.") { IsIdRequired = true };

            this.HeadContent.Add(new RenderJQueryDocReadyDelegator(w =>
            {
                // The ids and names are embedded in a call to CreateOrEditRolePage_Init. The
                // built-in names are serialised as a JSON array.
                w.Write($"{nameof(CreateOrEditRolePage)}_Init('{txtRoleName.ID}', '{ctlBuiltInInfobox.ID}', {JavaScript.ToJson(builtIns)}, '{ctlScopable.ID}')");
            }));

            this.MainContent.Add(
                ctlBuiltInInfobox,
                new SlimFormField("Name:", txtRoleName),
                new SlimFormField("Description:", txtRoleDesc),
                ctlTasks,
                ctlScopable,
                new ActionButtonContainer(
                    new PostBackButtonLink((RoleId != null) ? "Save Task" : "Create Task", () =>
                    {
                        if (!this.IsValid)
                            return;

                        // A null RoleId here means create, and an existing id means update. The
                        // third argument comes from SelectedItemsCsv, for example "3,7".
                        DB.Security_CreateOrUpdateRole(this.RoleId, txtRoleName.Value, txtRoleDesc.Value, ctlTasks.SelectedItemsCsv);

                        WebApplication.Security.WebUserContext.ClearCache();

                        this.CloseModalWindow(true);
                    }),
                    new CloseModalButtonLink()
                )
            );
        }

        protected override void AddSideBySideResources()
        {
            this.IncludeClientResource(new StylesheetResource("/pages/administration/security/privileges/createoreditrolepage.cs.css"));
            this.IncludeClientResource(new JavascriptResource("/pages/administration/security/privileges/createoreditrolepage.cs.js"));
        }

        private sealed class GroupedTaskCheckBoxList : Div
        {
            /// <summary>
            /// Joins the ids of the checked boxes, in the order the boxes were added, to give a
            /// string such as "2,5,9". It is empty when nothing is checked.
            /// </summary>
            public string SelectedItemsCsv => string.Join(",", this.taskCheckBoxes.Where(p => p.Key.Checked).Select(p => p.Value.Id.ToString()));

            private Dictionary<AhCheckboxInput, TaskInfo> taskCheckBoxes = new Dictionary<AhCheckboxInput, TaskInfo>();

            public GroupedTaskCheckBoxList()
            {
                this.Class = "role-task-container";

                // Sorting by the full name keeps entries with the same prefix together. The loop
                // below depends on this, because it starts a new section only when the heading
                // changes.
                var tasks = from t in DB.Security_GetTasks()
                            orderby t.Task_Name
                            select new TaskInfo(t);

                string previousHeading = null;
                Div container = null;
                foreach (var task in tasks)
                {
                    // The first entry always opens a section, because previousHeading starts as
                    // null. That is why container is never null when a checkbox is added below.
                    if (previousHeading != task.Heading)
                    {
                        container = new Div { Class = "task-list" };
                        container.Controls.Add(new H2(task.Heading));
                        this.Controls.Add(container);
                    }
                    previousHeading = task.Heading;

                    var checkbox = new AhCheckboxInput { LabelText = task.Name };
                    if (task.FeedScopable)
                    {
                        // Feed-scopable entries are marked on both the checkbox and its label, so
                        // each one can be told apart in the markup.
                        checkbox.Attributes.Add("data-feed-scopable", "true");
                        checkbox.LabelAttributes.Add("class", "feed-scopable");
                    }
                    this.taskCheckBoxes.Add(checkbox, task);

                    container.Controls.Add(new Span(checkbox));
                }
            }

            /// <summary>
            /// Every checkbox is compared with every id, so taskIds is enumerated once per
            /// checkbox. Ids with no matching checkbox are ignored, and existing checks are never
            /// cleared.
            /// </summary>
            public void SelectTasks(IEnumerable<int> taskIds)
            {
                foreach (var t in this.taskCheckBoxes)
                {
                    foreach (var i in taskIds)
                    {
                        if (t.Value.Id == i)
                            t.Key.Checked = true;
                    }
                }
            }

            private struct TaskInfo
            {
                private Tasks task;

                public TaskInfo(Tasks task)
                {
                    this.task = task;

                    // Split with a limit of 2 keeps any later underscores in the name. For
                    // example, "Feeds_ViewPackages" gives the heading "Feeds" and the name "View
                    // Packages". Every task name must contain an underscore, because parts[1] is
                    // read.
                    string[] parts = task.Task_Name.Split('_', 2);
                    this.Heading = CreateOrEditRolePage.GroupedTaskCheckBoxList.TaskInfo.FormatHeading(parts[0]);
                    this.Name = CreateOrEditRolePage.GroupedTaskCheckBoxList.TaskInfo.FormatPascalCaseWithReplacements(parts[1]);
                }

                public int Id => this.task.Task_Id;
                public string Heading;
                public string Name;
                public bool FeedScopable => this.task.Feed_Scopeable_Indicator;

                /// <summary>
                /// Every occurrence of "Admin" is expanded before the spacing step, so the prefix
                /// "Admin" becomes the heading "Administration".
                /// </summary>
                private static string FormatHeading(string value) => FormatPascalCaseWithReplacements(value.Replace("Admin", "Administration"));

                private static string FormatPascalCaseWithReplacements(string value)
                {
                    // A space is inserted before each capital letter that does not start a word,
                    // and then a few word forms are fixed. For example, "ReIndexOrPurge" becomes
                    // "Re Index Or Purge" and then "Re-Index or Purge".
                    return System.Text.RegularExpressions.Regex.Replace(value, @"(\B[A-Z])", " $1")
                        .Replace("Re ", "Re-")
                        .Replace("Pro Get", "ProGet")
                        .Replace(" Or ", " or ");
                }
            }
        }
    }
}

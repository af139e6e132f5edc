/*
 * Modal page that lists the feed packages whose deployment steps use a given script, with the step
 * numbers in each. It reads the script and its deployment steps with one stored-procedure call.
 * Each link opens the package page in the parent window, outside the modal.
 */
using System.Linq;
using System.Web.UI.WebControls;
using Privobex.Data;
using Privobex.Diagnostics;
using Privobex.Documentation;
using Privobex.ProGet.Data;
using Privobex.ProGet.Data.StoredProcedures;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.Handlers;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.ProGet.WebApplication.Security;
using Privobex.ProGet.WebApplication.Pages.NuGet.Packages.Details;

namespace Privobex.ProGet.WebApplication.Pages.Administration.Scripts
{
    [SecuredTaskRequired(SecuredTask.Admin_ViewScripts)]
    [ModalPage]
    [CanonicalUrl("/scripts/script/usage")]
    internal sealed class ScriptUsagePage : ProGetPageBase
    {
        [QueryStringArgument]
        public int ScriptId { get; set; }

        public static string BuildUrl(int scriptId)
        {
            return BuildBaseUrl<ScriptUsagePage>(Arg("ScriptId", scriptId));
        }

        protected override void CreateChildControls()
        {
            var data = StoredProcs.Scripts_GetScript(ScriptId).Execute();

            // Enumerable.First throws if no script matches ScriptId.
            var script = data.Scripts_Extended.First();

            this.Title = string.Format("{0} Usage", script.Script_Name);

            // The stored Usage_Count, not the number of step rows, decides between the list and
            // the "not in use" message.
            if (script.Usage_Count > 0)
            {
                // Steps are grouped by feed and package name, the step numbers in each group are
                // sorted ascending, and the groups are ordered by feed, then package.
                var grouped = from s in data.DeploymentSteps_Extended
                              group s by new { s.Feed_Name, s.Package_Name } into g
                              select new
                              {
                                  Feed_Name = g.Key.Feed_Name,
                                  Package_Name = g.Key.Package_Name,
                                  UsageSteps = (from p in g select p.DeploymentStep_Sequence).OrderBy(p => p).ToList()
                              }
                              into s
                              orderby s.Feed_Name, s.Package_Name
                              select s;

                MainContent.Add(
                    new Ul(
                        from s in grouped
                        select new Li(
                            new A(string.Format("{0}: {1}", s.Feed_Name, s.Package_Name)) { Href = DetailsPageBase.BuildUrl(s.Feed_Name, s.Package_Name, null), Target = "_parent" },
                            s.UsageSteps.Count == 1 ? string.Format(" (step {0})", s.UsageSteps[0]) : string.Format(" (steps {0})", string.Join<int>(", ", s.UsageSteps))
                        )
                    )
                );
            }
            else
            {
                MainContent.Add(new P("This script is not currently in use."));
            }

            MainContent.Add(
                new ActionButtonContainer(
                    new CloseModalButtonLink
                    {
                    }
                )
            );
        }
    }
}

/*
 * Builds a modal that lists every feed and package whose deployment steps use one script, along
 * with the step numbers for each. CreateChildControls loads the script and its steps through one
 * stored procedure. It then groups and sorts the steps and renders links to each package's details
 * page, followed by a close button. ScriptId must be set from the query string before that runs.
 */
using System.Linq;
using Privobex.ProGet.Data;
using Privobex.Web;
using Privobex.Web.ClientResources;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Scripts
{
    [ModalPage]
    [CanonicalUrl("/scripts/script/usage")]
    internal sealed class ScriptUsagePage : ProGetPageBase
    {
        public override ResourceVersion TargetClientResourceVersion => PrivobexLibCR.Versions.jq171;

        [QueryStringArgument]
        public int ScriptId { get; set; }

        public static string BuildUrl(int scriptId)
        {
            return BuildBaseUrl<ScriptUsagePage>(
                Arg(nameof(ScriptId), scriptId)
            );
        }

        protected override void CreateChildControls()
        {
            var scriptInfo = StoredProcs.Scripts_GetScript(this.ScriptId).Execute();

            // First throws if the procedure returns no script row, so an unknown ScriptId fails
            // here instead of rendering an empty page.
            var script = scriptInfo.Scripts_Extended.First();
            this.Title = string.Format("{0} Usage", script.Script_Name);

            if (script.Usage_Count > 0)
            {
                // Yields one entry per feed and package pair, with that pair's step sequences
                // sorted; for example, steps 4 and 1 on the same package become the list 1, 4.
                var usages = scriptInfo.DeploymentSteps_Extended
                    .GroupBy(s => new { s.Feed_Name, s.Package_Name })
                    .Select(s => new
                    {
                        s.Key.Feed_Name,
                        s.Key.Package_Name,
                        UsageSteps = s.Select(p => p.DeploymentStep_Sequence).OrderBy(p => p).ToList()
                    })
                    .OrderBy(s => s.Feed_Name)
                    .ThenBy(s => s.Package_Name);

                // Target _parent makes each link navigate the page that hosts the modal rather
                // than the modal itself. A single step shows as " (step 3)" and several as "
                // (steps 1, 4)".
                this.MainContent.Add(
                    new Ul(
                        from s in usages
                        select new Li(
                            new A(string.Format("{0}: {1}", s.Feed_Name, s.Package_Name))
                            {
                                Href = Feeds.PackageDetailsPage.BuildUrl(s.Feed_Name, s.Package_Name, null, false),
                                Target = "_parent"
                            },
                            s.UsageSteps.Count == 1 ? string.Format(" (step {0})", s.UsageSteps[0]) : string.Format(" (steps {0})", string.Join(", ", s.UsageSteps))
                        )
                    )
                );
            }
            else
            {
                this.MainContent.Add(
                    new P("This script is not currently in use.")
                );
            }

            this.MainContent.Add(
                new Controls.ActionButtonContainer(
                    new CloseModalButtonLink()
                )
            );
        }
    }
}

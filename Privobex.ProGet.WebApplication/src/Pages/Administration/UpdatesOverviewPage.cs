/*
 * Shows whether a newer release is available, using update data stored in the configuration and
 * the state of the UpdateChecker scheduled task. Opening the page pushes the update notification's
 * hide time 45 minutes ahead and drops its cached flag. It then checks, in order: whether the task
 * exists, whether it has run, whether the last run failed, and whether the update data is
 * readable. A failed run only adds a warning; each other problem ends the page with a message.
 * Otherwise, the latest version from the data is compared with this assembly's version, and a
 * newer one offers a button to skip it.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Xml.Linq;
using Privobex.ProGet.Data;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.ProGet.WebApplication.Pages.Executions;
using Privobex.Security;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Administration;

[PageTitle("ProGet Updates")]
[CanonicalUrl("/administration/updates")]
[SecuredTaskRequired(ProGetSecuredTask.ManageSystemSettings)]
internal sealed class UpdatesOverviewPage : ProGetSimplePage
{
    /// <summary>
    /// This is the target of the redirect after Skip this Version. When it is absent, the redirect
    /// goes to the site root.
    /// </summary>
    [QueryStringArgument(IsOptional = true)]
    public string ReturnUrl { get; set; }

    public static string BuildUrl(string returnUrl = null) => HttpArgumentProvider.BuildUrl<UpdatesOverviewPage>(Arg(nameof(ReturnUrl), returnUrl));

    protected override async System.Threading.Tasks.Task CreateChildControlsAsync()
    {
        // Every visit sets HideUntil to 45 minutes after the current UTC time.
        ProGetConfig.Updates.HideUntil = DateTime.UtcNow.AddMinutes(45);

        // Removing the cached entry means that whatever reads this key must compute it again
        // instead of reusing a value cached before HideUntil changed.
        this.Context.Cache.Remove("ShowUpdateNotification");

        var content = new Div();

        AhControls.Add(this.MainContent,
            new SimpleAdministrationBanner(this.Title),
            new ContentContainer(content)
        );

        var scheduledTasks = await DB.ScheduledTasks_GetScheduledTasksAsync();

        // Only the first task with this type code is used.
        var upgradeTask = scheduledTasks.FirstOrDefault(t => t.ScheduledTaskType_Code == "UpdateChecker");
        if (upgradeTask == null)
        {
            content.Controls.Add(
                new InfoBox(InfoBoxType.Warning, new P("There is no UpdateChecker task configured. Update information is not available."))
            );

            return;
        }

        if (!upgradeTask.LastExecution_Id.HasValue)
        {
            content.Controls.Add(
                new InfoBox(InfoBoxType.Info, new P("An update check has never been run. Go to the ", 
                    new A("Scheduled Jobs") { Href = ScheduledJobs.ScheduledJobsOverviewPage.BuildUrl() }, 
                    " page to configure or run the UpdateChecker task."))
            );
            return;
        }

        var execution = await DB.Executions_GetExecutionAsync(upgradeTask.LastExecution_Id.Value);
        // The ?. treats a missing execution record like one that did not end with code "E". This
        // warning does not return, so the version check still runs.
        if (execution?.ExecutionStatus_Code == "E")
        {
            content.Controls.Add(
                new InfoBox(InfoBoxType.Warning,
                    new P("The most recent update check failed. Information on this page may be out of date."),
                    new ActionButtonContainer{
                        Children = { 
                            new ButtonLink {
                                InnerText = "View Log",
                                Href = ExecutionDetailsPage.BuildUrl(execution.Execution_Id)
                            }
                        }
                    }
                )
            );
        }

        // GetUpdateInfo returns null both for empty data and for data it cannot decode, so both
        // cases show the same error.
        var info = GetUpdateInfo();
        if (info == null)
        {
            content.Controls.Add(
                InfoBox.Error(
                    new P("Update information is unavailable or invalid. Visit ", new A("privobex.com/proget/versions") { Href = "http://privobex.com/proget/versions?utm_source=proget&utm_medium=product&utm_campaign=proget5", Target = "_blank" }, " for a list of the latest versions.")
                )
            );

            return;
        }

        // The data's currentVersion attribute holds the latest available version, while
        // currentVersion on the next line is this assembly's own version.
        var latestVersion = Version.Parse((string)info.Root.Attribute("currentVersion"));
        var currentVersion = typeof(ProGetConfig).Assembly.GetName().Version;

        // An installed version equal to or newer than the latest counts as up to date.
        if (currentVersion >= latestVersion)
        {
            content.Controls.Add(InfoBox.Success("Your installation of ProGet is up to date!"));
        }
        else
        {
            content.Controls.Add(
                InfoBox.Info(
                    new P("You have version ", new B(currentVersion.ToString(3)), ", and the latest available version is ", new B(latestVersion), ".",
                        new ActionButtonContainer{
                            Children = {
                                new ButtonLink("https://my.privobex.com/proget/update?from=" + currentVersion.ToString(3), "See What's New") { Target = "_blank" }
                            }
                        }
                    )
                )
            );

            var btnSkip = new PostBackButtonLink{
                InnerText = "Skip this Version",
                Visible = TryParseVersion(ProGetConfig.Updates.SkipVersion) != latestVersion,
                Click = () => {
                    // The version is stored with three components, for example 6.1.2, which
                    // TryParseVersion reads back for the Visible test above.
                    ProGetConfig.Updates.SkipVersion = latestVersion.ToString(3);
                    this.Context.Response.Redirect(this.ReturnUrl ?? "/");
                }
            };

            AhControls.Add(content.Controls,
                new P("There is a newer version available. Visit ", new A("privobex.com/proget/download") { Href = "http://privobex.com/proget/download?utm_source=proget&utm_medium=product&utm_campaign=proget5", Target = "_blank" }, " to download."),
                new ActionButtonContainer(btnSkip)
            );
        }
    }

    /// <summary>
    /// Decodes the stored setting as Base64, decompresses it with GZip and loads the result as XML.
    /// Any exception along the way returns null, the same result as a blank setting.
    /// </summary>
    private static XDocument GetUpdateInfo()
    {
        var s = ProGetConfig.Updates.LatestUpdates;
        if (string.IsNullOrWhiteSpace(s))
            return null;

        try
        {
            var bytes = Convert.FromBase64String(s);

            using (var ms = new MemoryStream(bytes, false))
            using (var gz = new GZipStream(ms, CompressionMode.Decompress))
            {
                return XDocument.Load(gz);
            }
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Returns null for blank input. Version.TryParse also leaves v null when parsing fails, so bad
    /// text gives null rather than an exception.
    /// </summary>
    private static Version TryParseVersion(string s)
    {
        if (string.IsNullOrWhiteSpace(s))
            return null;

        Version v;
        Version.TryParse(s, out v);
        return v;
    }
}

/*
 * Pulls chosen versions of a Maven artifact from remote repositories into a feed in the
 * background, and shows its progress in a modal page. BeginPull stores a PullArtifactStatus in the
 * HTTP cache under a new task id, with an expiry one hour ahead, then starts PullArtifactAsync
 * without awaiting it. The page reads that id from the query string and hands the client script an
 * initial status plus an Ajax URL that polls GetStatus. The background task and the polling
 * requests share only the status object: per-version states sit in a concurrent dictionary, beside
 * the overall state and error text.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Runtime.Caching;
using System.Text;
using System.Threading.Tasks;
using Privobex.ExecutionEngine.Executer;
using Privobex.IO;
using Privobex.ProGet.Feeds.Maven;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.ClientResources;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.Handlers;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Maven.Artifacts;

[PageTitle("Pull Maven Artifact")]
[ModalPage(MinimumHeight = 480, MinimumWidth = 640)]
[SecuredTaskRequired(ProGetSecuredTask.ManagePackages)]
[CanonicalUrl("/maven-artifacts/pull/status")]
internal sealed class PullMavenArtifactStatusPage : ProGetSimplePage
{
    [QueryStringArgument]
    public string TaskId { get; set; }

    public static string BuildUrl(string taskId) => HttpArgumentProvider.BuildUrl<PullMavenArtifactStatusPage>(Arg(nameof(TaskId), taskId));

    public static string BeginPull(MavenFeed feed, string repositoryUrl, string groupId, string artifactId, IEnumerable<string> versions)
    {
        // The "N" format gives 32 hex digits with no hyphens, so the id needs no escaping when it
        // is appended to the refresh URL.
        var taskId = Guid.NewGuid().ToString("N");
        var status = new PullArtifactStatus(feed, repositoryUrl, groupId, artifactId, versions);

        // Once the entry expires or is evicted, polls get the "Unknown artifact pull task" answer,
        // even if the pull is still running.
        AhHttpContext.Current.Cache.Add(taskId, status, DateTime.UtcNow.AddHours(1));
        // The task is discarded rather than awaited, so BeginPull returns the id at once and the
        // pull outlives the request that started it.
        _ = Task.Run(async () =>
        {
            try
            {
                await PullArtifactAsync(status).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                // This only catches failures outside the per-connector handlers in
                // PullArtifactAsync, such as a throw while choosing connectors or filtering
                // versions.
                status.ErrorMessage = ex.Message;
                status.OverallStatus = InfoBlockType.Error;
            }
        });

        return taskId;
    }

    protected override void CreateChildControls()
    {
        var controls = this.MainContent;

        AhControls.Add(controls,
            new KnockoutContainer(this)
            {
                EntryPoint = "PullMavenArtifactStatusPage.Init",
                InputArguments = new
                {
                    refreshUrl = Ajax.GetUrl(new Func<string, object>(GetStatus)) + "?taskId=" + this.TaskId,
                    initial = GetStatus(this.TaskId)
                }
            },
            new ActionButtonContainer(
                new CloseModalButtonLink()
                {
                    InnerText = "Close",
                    TriggerRefresh = true
                }
            )
        );
    }

    protected override void AddSideBySideResources()
    {
        this.IncludeClientResource(new JavascriptResource("/pages/maven/artifacts/pullmavenartifactstatuspage.cs.js"));
    }

    [AjaxMethod]
    private static object GetStatus(string taskId)
    {
        // The pattern fails both for a missing key and for a cache value of another type, and
        // either case falls through to the error answer.
        if (AhHttpContext.Current.Cache[taskId] is PullArtifactStatus status)
        {
            return new
            {
                overallStatus = status.OverallStatus.ToString().ToLowerInvariant(),
                errorMessage = status.ErrorMessage,
                versions = status.GetVersionStatuses().Select(v => new { version = v.Key, status = v.Value.ToString().ToLowerInvariant() })
            };
        }
        else
        {
            return new
            {
                overallStatus = InfoBlockType.Error.ToString().ToLowerInvariant(),
                errorMessage = "Unknown artifact pull task.",
                versions = Array.Empty<object>()
            };
        }
    }

    /// <summary>
    /// Runs detached from any request; it reports only through the shared status object, and any
    /// exception it throws is recorded there by BeginPull.
    /// </summary>
    private static async Task PullArtifactAsync(PullArtifactStatus status)
    {
        IEnumerable<MavenConnector> connectors;
        if (string.IsNullOrWhiteSpace(status.RepositoryUrl))
        {
            // When no repository URL was given, every connector of the feed is queried and tried.
            connectors = status.Feed.Connectors;
        }
        else
        {
            // URLs are compared case-insensitively. If no feed connector matches, a standalone
            // connector is built from the given URL, so a pull can come from a repository the feed
            // has no connector for.
            var connector = status.Feed.Connectors.FirstOrDefault(c => string.Equals(c.ConnectorUrl, status.RepositoryUrl, StringComparison.OrdinalIgnoreCase));
            if (connector != null)
            {
                connectors = [connector];
            }
            else
            {
                connectors = [new MavenConnector(status.RepositoryUrl)];
            }
        }

        // This stays null if there are no connectors or if every connector's version listing
        // throws, because the empty catch below skips that connector.
        MavenArtifactVersions allVersions = null;
        foreach (var connector in connectors)
        {
            try
            {
                var connectorVersions = await connector.GetAllArtifactVersionsAsync(status.GroupId, status.ArtifactId).ConfigureAwait(false);
                allVersions = MavenArtifactVersions.Union(allVersions, connectorVersions);
            }
            catch
            {
            }
        }

        if (allVersions == null)
        {
            status.ErrorMessage = "No versions of the artifact could be found in any of the specified repositories.";
            status.OverallStatus = InfoBlockType.Error;
            return;
        }

        var versionsToPull = allVersions.Versions.ToList();
        // An empty version list means "pull everything found". Otherwise requested versions are
        // parsed and intersected by MavenVersion equality. For example, a request of 1.0 and 2.0
        // against found 1.0 and 1.1 pulls only 1.0, and 2.0 is dropped without an error.
        if (status.Versions.Count > 0)
        {
            versionsToPull = [.. versionsToPull.Intersect(status.Versions.Select(v => MavenVersion.Parse(v)))];
        }

        if (versionsToPull.Count == 0)
        {
            status.ErrorMessage = "No matching versions of the artifact could be found in any of the specified repositories.";
            status.OverallStatus = InfoBlockType.Error;
            return;
        }

        foreach (var version in versionsToPull)
        {
            // Every version is listed as Working before any download starts, so the client sees
            // the full queue from the first poll.
            status.SetVersionStatus(version.OriginalString, InfoBlockType.Working);
        }

        var errorBuffer = new StringBuilder();

        // do versions sequentially; that way we can ignore 404 errors, and not mess with multi-threaded bandwidth stuff
        foreach (var version in versionsToPull)
        {
            status.SetVersionStatus(version.OriginalString, InfoBlockType.Question);

            Exception exception = null;

            // Connectors are tried in order until one delivers both files. If the JAR fails after
            // the POM installed, the next connector installs the POM again.
            foreach (var connector in connectors)
            {
                try
                {
                    // service expects POM stream to be seekable
                    using (var pomStream = await connector.OpenFileAsync(status.GroupId, status.ArtifactId, version.OriginalString, ".pom").ConfigureAwait(false))
                    using (var tempStream = TemporaryStream.Create(10_000))
                    {
                        await pomStream.CopyToAsync(tempStream);
                        // The copy leaves the position at the end; without the rewind, the install
                        // would read an empty stream.
                        tempStream.Position = 0;

                        await status.Feed.InstallPackageAsync(status.GroupId, status.ArtifactId, version.OriginalString, ".pom", tempStream);
                    }

                    using (var jarStream = await connector.OpenFileAsync(status.GroupId, status.ArtifactId, version.OriginalString, ".jar").ConfigureAwait(false))
                    using (var tempStream = TemporaryStream.Create(100_000))
                    {
                        await jarStream.CopyToAsync(tempStream).ConfigureAwait(false);
                        tempStream.Position = 0;

                        await status.Feed.InstallPackageAsync(status.GroupId, status.ArtifactId, version.OriginalString, ".jar", tempStream);
                    }

                    status.SetVersionStatus(version.OriginalString, InfoBlockType.Success);
                    // This clears a failure left by an earlier connector, so a version that a
                    // later connector served is not reported as failed.
                    exception = null;
                    break;
                }
                catch (Exception ex)
                {
                    exception = ex;
                }
            }

            // Only a version that failed on every connector reaches here, and its message comes
            // from the last connector tried.
            if (exception != null)
            {
                status.SetVersionStatus(version.OriginalString, InfoBlockType.Error);
                errorBuffer.AppendLine("Error installing " + version.OriginalString + ": " + exception.Message);
            }
        }

        // One failed version makes the whole pull an Error, even if the others succeeded, and
        // ErrorMessage holds one line for each failed version.
        if (errorBuffer.Length > 0)
        {
            status.ErrorMessage = errorBuffer.ToString();
            status.OverallStatus = InfoBlockType.Error;
        }
        else
        {
            status.OverallStatus = InfoBlockType.Success;
        }
    }

    /// <summary>
    /// Shared between the background pull and the Ajax polls. Its inputs are fixed at construction,
    /// while the status parts are written by the pull as it runs.
    /// </summary>
    private sealed class PullArtifactStatus
    {
        /// <summary>
        /// A concurrent dictionary lets the pull write entries while a poll enumerates them. Keys
        /// are the version strings as the repository gave them.
        /// </summary>
        private readonly ConcurrentDictionary<string, InfoBlockType> versionStatuses = new();

        public PullArtifactStatus(MavenFeed feed, string repositoryUrl, string groupId, string artifactId, IEnumerable<string> versions)
        {
            this.Feed = feed;
            this.RepositoryUrl = repositoryUrl;
            this.GroupId = groupId;
            this.ArtifactId = artifactId;
            // The caller's sequence is enumerated once, here, and copied, so later changes to it
            // do not affect the pull.
            this.Versions = versions.ToList().AsReadOnly();
            // The status starts as Working, so a poll that arrives before the pull begins shows it
            // as running.
            this.OverallStatus = InfoBlockType.Working;
        }

        public MavenFeed Feed { get; }
        public string RepositoryUrl { get; }
        public string GroupId { get; }
        public string ArtifactId { get; }
        public ReadOnlyCollection<string> Versions { get; }
        public InfoBlockType OverallStatus { get; set; }
        public string ErrorMessage { get; set; }

        /// <summary>
        /// The live dictionary is returned. Enumerating it during writes does not throw, but it may
        /// mix states from before and after a change.
        /// </summary>
        public IEnumerable<KeyValuePair<string, InfoBlockType>> GetVersionStatuses() => this.versionStatuses;
        public void SetVersionStatus(string version, InfoBlockType status)
        {
            this.versionStatuses[version] = status;
        }
    }
}

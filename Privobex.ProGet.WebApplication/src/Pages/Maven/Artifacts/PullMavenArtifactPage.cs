/*
 * Modal page that lets a user who may manage all feeds choose a Maven repository, group, artifact
 * and versions, then start a pull into a Maven feed. The server builds the form controls and
 * writes a document-ready call to PullMavenArtifactPage.Init. That call passes the control IDs and
 * URLs for three Ajax search methods, which the side-by-side script uses to fill the hidden
 * inputs. Each search method checks privileges against the feed ID it receives. When the
 * repository is blank it queries every connector of the feed; otherwise it queries only the
 * connector whose URL matches case-insensitively. Posting back splits the chosen versions and
 * hands them to PullMavenArtifactStatusPage.BeginPull, then redirects to that pull's status page.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using static Privobex.PrivobexLib.Util;
using Privobex.ProGet.Feeds.Maven;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.ClientResources;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Handlers;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Maven.Artifacts;

[ModalPage(MinimumWidth = 640, MinimumHeight = 480)]
[PageTitle("Pull Maven Artifact")]
[SecuredTaskRequired(ProGetSecuredTask.ManageAllFeeds)]
[CanonicalUrl("/maven-artifacts/pull")]
internal sealed class PullMavenArtifactPage : ProGetSimplePage, IScopedByFeed
{
    [QueryStringArgument]
    public int FeedId { get; set; }
    [QueryStringArgument(IsOptional = true)]
    public string GroupId { get; set; }
    [QueryStringArgument(IsOptional = true)]
    public string ArtifactId { get; set; }
    [QueryStringArgument(IsOptional = true)]
    public string Version { get; set; }

    /// <summary>
    /// Exposes the required query-string FeedId through the interface's nullable property.
    /// </summary>
    int? IScopedByFeed.FeedId => this.FeedId;

    public static string BuildUrl(int feedId) => HttpArgumentProvider.BuildUrl<PullMavenArtifactPage>(Arg("FeedId", feedId));
    /// <summary>
    /// Version defaults to null, so callers can prefill just the group and artifact.
    /// </summary>
    public static string BuildUrl(int feedId, string groupId, string artifactId, string version = null) => HttpArgumentProvider.BuildUrl<PullMavenArtifactPage>(Arg("FeedId", feedId), Arg("GroupId", groupId), Arg("ArtifactId", artifactId), Arg("Version", version));

    protected override void IncludePageClientResources()
    {
        this.IncludeClientResource(PrivobexLibCR.select2);
        base.IncludePageClientResources();
    }

    protected override void CreateChildControls()
    {
        var feed = MavenFeed.GetMavenFeed(this.FeedId);

        // With connectors, the repository may stay blank, which means search every connector, and
        // autocomplete offers their URLs. With no connectors, a repository URL must be typed.
        var txtRepository = new AhTextInput
        {
            ID = "txtRepository",
            Placeholder = feed.Connectors.Any() ? "search all feed connectors" : "ex: http://repo1.maven.org/maven2",
            AutoCompleteValues = feed.Connectors.Select(c => c.ConnectorUrl),
            Required = !feed.Connectors.Any()
        };
        // The group, artifact and version fields are hidden inputs prefilled from the query
        // string. The client script finds them by the IDs passed to Init.
        var ctlGroupId = new AhHiddenInput
        {
            ID = "ctlGroupId",
            Value = this.GroupId
        };
        var ctlArtifactId = new AhHiddenInput
        {
            ID = "ctlArtifactId",
            Value = this.ArtifactId
        };
        var ctlVersions = new AhHiddenInput
        {
            ID = "ctlVersions",
            Value = this.Version
        };
        var b = new PostBackButtonLink("Pull Artifact", () =>
        {
            // Versions arrive as one comma-separated string, so " 1.0, ,2.0" becomes 1.0 and 2.0
            // after trimming and dropping blanks. BeginPull returns the ID that the status page
            // URL is built from.
            var id = PullMavenArtifactStatusPage.BeginPull(feed, txtRepository.Value, ctlGroupId.Value, ctlArtifactId.Value, ctlVersions.Value.Split(',').Select(v => v.Trim()).Where(v => !string.IsNullOrWhiteSpace(v)));
            this.Context.Response.Redirect(PullMavenArtifactStatusPage.BuildUrl(id));
        });

        this.MainContent.Add(
            new SlimFormField("Repository:", txtRepository),
            new SlimFormField("Group ID:", ctlGroupId),
            new SlimFormField("Artifact ID:", ctlArtifactId),
            new SlimFormField("Versions:", ctlVersions),
            new ActionButtonContainer(b, new CloseModalButtonLink())
        );

        // The casts to Func delegate types select each Ajax method's exact signature so
        // Ajax.GetUrl can build its URL.
        this.HeadContent.Add(new RenderJQueryDocReadyDelegator(w =>
        {
            w.Write("PullMavenArtifactPage.Init(");
            JavaScript.WriteJson(w, new
            {
                feedId = this.FeedId,
                ctlRepo = txtRepository.ID,
                ctlGroupId = ctlGroupId.ID,
                ctlArtifactId = ctlArtifactId.ID,
                ctlVersions = ctlVersions.ID,
                searchGroupsUrl = Ajax.GetUrl((Func<int, string, string, object>)SearchGroups),
                searchArtifactsUrl = Ajax.GetUrl((Func<int, string, string, string, object>)SearchArtifacts),
                searchVersionsUrl = Ajax.GetUrl((Func<int, string, string, string, string, object>)SearchVersions)
            });
            w.Write(");");
        }));
    }

    [AjaxMethod, ForceManualTaskValidation]
    private static object SearchGroups(int feedId, string repo, string term)
    {
        // The feed ID comes from the client request rather than page state, so the privilege check
        // is made against that value.
        WebUserContext.ValidatePrivileges(ProGetSecuredTask.ManageAllFeeds, feedId);

        var feed = MavenFeed.GetMavenFeed(feedId);
        IEnumerable<string> results = Enumerable.Empty<string>();

        if (string.IsNullOrWhiteSpace(repo))
        {
            // Union removes duplicate group names across connectors. It is deferred, so the
            // connector searches run when the sequence is enumerated.
            foreach (var c in feed.Connectors)
            {
                results = results.Union(c.SearchGroups(term));
            }
        }
        else
        {
            // A repository that matches no connector leaves the results empty, and the fallback
            // below then applies.
            var selected = feed.Connectors.FirstOrDefault(c => string.Equals(c.ConnectorUrl, repo, StringComparison.OrdinalIgnoreCase));
            if (selected != null)
            {
                results = selected.SearchGroups(term);
            }
        }

        // If nothing is found, the typed term itself is returned, so a group that no connector
        // reports can still be entered. For example, "org.example" with no matches returns just
        // "org.example".
        if (!results.Any())
            results = [term];

        return results;
    }
    [AjaxMethod, ForceManualTaskValidation]
    private static async Task<object> SearchArtifacts(int feedId, string repo, string groupId, string term)
    {
        WebUserContext.ValidatePrivileges(ProGetSecuredTask.ManageAllFeeds, feedId);

        var feed = MavenFeed.GetMavenFeed(feedId);

        // Without a group, this is a free-text artifact search. With a group, it lists that
        // group's artifacts and filters them by the term.
        if (string.IsNullOrWhiteSpace(groupId))
        {
            var searchResults = Enumerable.Empty<MavenArtifact>();
            if (string.IsNullOrWhiteSpace(repo))
            {
                // All connectors are searched concurrently, and their result sets are merged one
                // at a time.
                var results = await Task.WhenAll(feed.Connectors.Select(c => c.SearchAsync(term))).ConfigureAwait(false);
                foreach(var r in results)
                {
                    searchResults = searchResults.Union(r);
                }
            }
            else
            {
                var selected = feed.Connectors.FirstOrDefault(c => string.Equals(c.ConnectorUrl, repo, StringComparison.OrdinalIgnoreCase));
                if (selected != null)
                {
                    searchResults = await selected.SearchAsync(term);
                }
            }
            // Anonymous types compare by value, so Distinct collapses repeated group/artifact
            // pairs. When the results are empty, a single pair is returned with the blank group
            // and the term as the artifact.
            return searchResults.Select(a => new { groupId = a.GroupId, artifactId = a.ArtifactId }).Distinct().DefaultIfEmpty(new { groupId, artifactId = term });
        }
        else
        {
            var searchResults = Enumerable.Empty<string>();
            if (string.IsNullOrWhiteSpace(repo))
            {
                foreach (var c in feed.Connectors)
                {
                    searchResults = searchResults.Union(c.GetArtifactsInGroup(groupId));
                }
            }
            else
            {
                var selected = feed.Connectors.FirstOrDefault(c => string.Equals(c.ConnectorUrl, repo, StringComparison.OrdinalIgnoreCase));
                if (selected != null)
                {
                    searchResults = selected.GetArtifactsInGroup(groupId);
                }
            }

            // This is a case-insensitive substring match, so "core" matches "spring-core". An
            // empty term matches every artifact because IndexOf returns 0.
            return searchResults
                .Where(a => a.IndexOf(term, StringComparison.OrdinalIgnoreCase) >= 0)
                .Select(a => new { groupId, artifactId = a })
                .DefaultIfEmpty(new { groupId, artifactId = term });
        }
    }
    [AjaxMethod, ForceManualTaskValidation]
    private static async Task<object> SearchVersions(int feedId, string repo, string groupId, string artifactId, string term)
    {
        WebUserContext.ValidatePrivileges(ProGetSecuredTask.ManageAllFeeds, feedId);

        // Versions cannot be looked up without both coordinates, so an empty list is returned.
        if (string.IsNullOrWhiteSpace(groupId) || string.IsNullOrWhiteSpace(artifactId))
            return Enumerable.Empty<object>();

        var feed = MavenFeed.GetMavenFeed(feedId);
        MavenArtifactVersions versions = null;
        if (string.IsNullOrWhiteSpace(repo))
        {
            // Each connector's version list is folded into the running result, which starts as
            // null.
            var results = await Task.WhenAll(feed.Connectors.Select(c => c.GetAllArtifactVersionsAsync(groupId, artifactId))).ConfigureAwait(false);
            foreach(var r in results)
            {
                versions = MavenArtifactVersions.Union(versions, r);
            }
        }
        else
        {
            var selected = feed.Connectors.FirstOrDefault(c => string.Equals(c.ConnectorUrl, repo, StringComparison.OrdinalIgnoreCase));
            if (selected != null)
            {
                versions = await selected.GetAllArtifactVersionsAsync(groupId, artifactId).ConfigureAwait(false);
            }
        }

        // Versions stay null when the named repository matches no connector.
        if (versions == null)
            return Enumerable.Empty<object>();

        // Versions are filtered on their original text, ordered newest first by the version type's
        // own ordering, and returned as formatted strings.
        return versions.Versions.Where(v => v.OriginalString.IndexOf(term, StringComparison.OrdinalIgnoreCase) >= 0).OrderByDescending(v => v).Select(v => v.ToString());
    }

    protected override void AddSideBySideResources()
    {
        // This script defines the PullMavenArtifactPage.Init function called from the head
        // content.
        this.IncludeClientResource(new JavascriptResource("/pages/maven/artifacts/pullmavenartifactpage.cs.js"));
    }
}

/*
 * Renders the tab strip and optional action button of a feed's pages, plus at most one dismissible
 * tip suggesting a feature. InitializeAsync builds one tab per feed page from that page's
 * BuildUrl, marks the current page's tab as selected and flags tabs whose pages have pending tips.
 * A tip is pending when it is set in the feed configuration's eligible flags but not in its
 * cleared flags. GetApplicableFeedTips fixes which tips a page may show and in what order.
 * CreateFeedTip builds the box, whose close button calls CloseTip to add the tip to the cleared
 * flags and save the configuration.
 */
using Privobex.ProGet.Data;
using Privobex.ProGet.Data.Tables;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Feeds.Assets;
using Privobex.ProGet.Feeds.Docker;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.ProGet.WebApplication.Onboarding;
using Privobex.ProGet.WebApplication.Pages.Docker;
using Privobex.ProGet.WebApplication.Pages.Feeds.Manage;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Serialization;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.Handlers;

namespace Privobex.ProGet.WebApplication.Pages.Packages.Controls;

/// <summary>
/// feed supplies the id, type and configuration that every tab and tip reads; button is optional.
/// </summary>
internal class FeedNavigation(Feed feed, Element? button = null) : SimplePageControl
{
    private readonly Feed feed = feed;
    private readonly Element? button = button;

    protected override Task InitializeAsync()
    {
        // The target page is taken from the declaring type of the BuildUrl method group, so each
        // delegate passed in must be a method declared on its own page class. A tab is selected
        // when that type equals the current page's type.
        Tab createTab(Func<FeedId, string> buildUrl, string text)
        {
            var pageType = buildUrl.Method.DeclaringType!;
            var tab = new Tab(new A(buildUrl((FeedId)this.feed.FeedId), text), this.Page!.GetType() == pageType);

            // Asset and Docker feeds never get the alert-tab highlight; for other feeds, one tip
            // on the target page that is eligible and not yet cleared is enough to mark the tab.
            if (this.feed is not AssetFeed and not DockerFeed)
            {
                foreach (var feedTip in GetApplicableFeedTips(pageType))
                {
                    if (this.feed.FeedConfig!.FeedTipsEligible.HasFlag(feedTip) && !this.feed.FeedConfig!.FeedTipsCleared.HasFlag(feedTip))
                    {
                        tab.Classes.Add("alert-tab");
                        break;
                    }
                }
            }

            // Symbol Server is hidden unless the feed is a NuGet feed, and Connectors unless the
            // feed type supports connectors; other tabs keep their default visibility.
            if (pageType == typeof(ManageFeedSymbolServerPage))
            {
                tab.Visible = this.feed.FeedType == FeedType.NuGet;
            }
            else if (pageType == typeof(ManageFeedConnectorsPage))
            {
                tab.Visible = this.feed.TypeInfo.SupportsConnectors;
            }

            return tab;
        }

        // Partial renders add no controls at all, so the tabs and tip are built only on full page
        // renders.
        if (this.Page?.IsPartialRender() ?? false)
            return Task.CompletedTask;

        // Tabs and tips need ManageFeedParts on this feed; without it the tabs are still created
        // but stay invisible.
        var authorized = WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.ManageFeedParts, this.feed.FeedId);

        // Docker feeds list repositories instead of packages; the first tab's text appends an s to
        // the feed type's package name.
        var tabs = new HollowTabs(
            createTab(this.feed is DockerFeed ? ListRepositoriesPage.BuildUrl : ListPackagesPage.BuildUrl, "View " + this.feed.TypeInfo.PackageTypeName + "s"),
            createTab(ManageFeedPropertiesPage.BuildUrl, "Feed Properties"),
            createTab(ManageFeedPoliciesPage.BuildUrl, "Policies & Blocking"),
            createTab(ManageFeedSymbolServerPage.BuildUrl, "Symbol Server"),
            createTab(ManageFeedConnectorsPage.BuildUrl, "Connectors"),
            createTab(ManageFeedStoragePage.BuildUrl, "Storage & Retention")
        )
        {
            Visible = authorized
        };

        // Without a button the tabs are added on their own, hidden if unauthorized; with a button,
        // unauthorized users see only the button, in an action container.
        if (this.button is null)
        {
            this.Controls.Add(tabs);
        }
        else if (authorized)
        {
            this.Controls.Add(new TabsAndButtonContainer(tabs, this.button));
        }
        else
        {
            this.Controls.Add(new ActionButtonContainer(this.button));
        }

        // Only one tip is shown per page: the first in GetApplicableFeedTips order that is
        // eligible and not cleared. For example, with ApiKey and Repackage eligible and ApiKey
        // cleared, ApiKey is skipped, ProjectsAndBuilds is not eligible, and Repackage is shown.
        if (authorized)
        {
            foreach (var feedTip in GetApplicableFeedTips(this.Page!.GetType()))
            {
                if (this.feed.FeedConfig!.FeedTipsEligible.HasFlag(feedTip) && !this.feed.FeedConfig!.FeedTipsCleared.HasFlag(feedTip))
                {
                    this.Controls.Add(this.CreateFeedTip(feedTip));
                    break;
                }
            }
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// Called from a tip's close button. An unknown feed id returns quietly before any privilege
    /// check; otherwise the user must hold ManageFeedParts on the feed. feedChecklistItem must be a
    /// FeedTips member name, or Enum.Parse throws. The tip is ORed into the cleared flags, so
    /// closing it twice changes nothing, and the whole configuration is serialized to XML and
    /// stored.
    /// </summary>
    [AjaxMethod]
    public static void CloseTip(int feedId, string feedChecklistItem)
    {
        var feed = FeedCache.GetFeed(feedId);
        if (feed is null)
            return;

        WebUserContext.ValidatePrivileges(ProGetSecuredTask.ManageFeedParts, feedId: feedId);
        feed.FeedConfiguration.FeedTipsCleared |= Enum.Parse<FeedTips>(feedChecklistItem);

        DB.Feeds_SetFeedProperty(
            feedId: feed.Feed_Id,
            feedConfig: Persistence.SerializeToPersistedObjectXml(feed.FeedConfiguration)
        );
    }

    private CuteInfoBox CreateFeedTip(FeedTips feedTip)
    {
        // Wraps the header and body in an event-styled box. Its close link calls CloseTip with
        // this feed's id and the tip's enum name and has RefreshOnClose set.
        CuteInfoBox createTip(string header, string imageName, params object[] bodyContent)
        {
            var tip = new CuteInfoBox(
                new H2($"PROTIP: {header}"),
                new SimplePageControl(
                    bodyContent,
                    new ActionButtonContainer(
                        new ActionButtonLink(ActionHandlerDirective.Create(CloseTip, this.feed.FeedId, feedTip.ToString()), "✕")
                        {
                            RefreshOnClose = true
                        }
                    )
                ),
                imageName
            )
            {
                BoxType = InfoBoxType.Event
            };

            tip.Classes.Add("new");

            return tip;
        }

        switch (feedTip)
        {
            case FeedTips.ConnectClient:
                {
                    // The header and body use the feed type's display name, and the body links to
                    // the feed's docs URL.
                    var name = $"Connect Your {this.feed.Data.FeedType_Name} Client";

                    return createTip(name, "create-connection.svg", new P($"Now that you have added {this.feed.TypeInfo.PackageTypeName}s to your feed, connect your {this.feed.Data.FeedType_Name} client. " +
                        "See our ", this.feed.DocsUrl(), " docs for more information."));
                }
            case FeedTips.SymbolServer:
                return createTip(
                    "Configured a NuGet Symbol Server",
                    "create-feed-nuget.svg",
                    new P("Debugging in NuGet packages can be tedious, but you can make it easier by configuring your NuGet feeds to work as a Symbol/Source server \ncompatible with debuggers like Visual Studio and WinDbg.")
                );
            case FeedTips.Vulnerabilities:
                return createTip(
                    $"Open-source {this.feed.FeedType} {this.feed.TypeInfo.PackageTypeName}s Have Security Vulnerabilities",
                    "no-good.svg",
                    new P($"ProGet can automatically scan third-party open-source Packages for vulnerabilities, allowing you to assess the risk they may pose. \nThis allows you to not only block Packages that you deem too risky for use, but also warn users about security vulnerabilities and \nreceive alerts when new vulnerabilities are discovered.")
                );
            case FeedTips.LicenseDetection:
                return createTip(
                    $"Safeguard {this.feed.FeedType} {this.feed.TypeInfo.PackageTypeName}s from inappropriate licenses",
                    "no-license-rules.svg",
                    new P($"Feeds typically use two sets of rules (global- and feed-level) to determine whether {this.feed.TypeInfo.PackageTypeName}s are compliant, noncompliant, or \nneither (i.e. \"warn\"). Rules created at the feed-level will override global rules, which means you can combine rules to say, for example, \n\"GPL 3 licenses are noncompliant, except in this feed\".")
                );
            case FeedTips.DownloadBlocking:
                return createTip(
                    $"Block Non-compliant {this.feed.TypeInfo.PackageTypeName}s",
                    "checklist.svg",
                    new P("- your feed as noncompliant packages\n- how ProGet Free edition does not support download blocking\n- you can get a free trial to expirement and explore what this feature is like")
                );
            case FeedTips.ProjectsAndBuilds:
                return createTip(
                    $"Add pgutil scan Into Your CI/CD Builds",
                    "package-approval.svg",
                    new P($"ProGet can track the open source and third-party {this.feed.TypeInfo.PackageTypeName}s your organization uses and apply Package Policies & Compliance Rules \nto identify vulnerabilities, unwanted license, etc.\n...\nThe easiest way to perform a Software Composition Analysis (SCA) on your applications is to run a command line tool called pgutil during your \nBuild/Continuous Integration (CI) process. For SCA integration with Java, see our ProGet SCA Integration with Java guide.\n\nRunning the pgutil builds scan command will scan the code you just built, identify the open-source components used, and publish this \ninformation to the ProGet server for further analysis.\n...")
                );
            case FeedTips.ApiKey:
                return createTip(
                    $"Use an API Key to Publish Packages",
                    "secure-instance.svg",
                    new P("An API key is used to grant access to ProGet's APIs, and allows scripts, tools, and other integrations to automate and interact with \nfeeds and help manage ProGet.\n- looks like you've published packages anonymously\n- api key is recommended ")
                );
            case FeedTips.Repackage:
                return createTip(
                    $"Use Repackaging with Prerelease Versioning",
                    "run-shield.svg",
                    new P("ProGet's repackacing feature simplifies your package-based CI/CD pipelines by creating stable, production-ready packages from tested and verified pre-release versions. These \"repackaged\" packages have identical content, and ProGet maintains an audit trail within the package to track the original versions, who performed the operation, and when.\n\n- looks like you've published a prerelease package\n- repackaging makes it a lot easier")
                );
        }

        // Tips that GetApplicableFeedTips can yield but this switch does not handle, such as
        // Promote, Notifiers and Retention, reach this placeholder box, which can still be closed.
        return createTip(
            $"Missing Feed Tip For {feedTip}",
            "severe-vulnerabilities.svg",
            new P("Well that's embarrassing. Looks like we didn't include the proper help text. Sorry about the bother, you can close this tip.")
        );
    }

    /// <summary>
    /// Yields tips in priority order, since the caller stops at the first pending one.
    /// ConnectClient is offered only on ListPackagesPage when tile layout is not on. SymbolServer,
    /// Vulnerabilities and Retention appear only on their matching pages, and the rest on every
    /// page.
    /// </summary>
    private IEnumerable<FeedTips> GetApplicableFeedTips(Type pageType)
    {
        if (pageType == typeof(ListPackagesPage) && this.feed.FeedConfig?.LayoutConfig?.UseTileLayout != true)
            yield return FeedTips.ConnectClient;

        yield return FeedTips.ApiKey;

        yield return FeedTips.ProjectsAndBuilds;
        yield return FeedTips.Repackage;

        yield return FeedTips.Promote;

        if (typeof(ManageFeedSymbolServerPage) == pageType)
            yield return FeedTips.SymbolServer;

        if (typeof(ManageFeedPoliciesPage) == pageType)
            yield return FeedTips.Vulnerabilities;

        yield return FeedTips.LicenseDetection;
        yield return FeedTips.DownloadBlocking;

        yield return FeedTips.Notifiers;

        // save this for the last
        if (typeof(ManageFeedStoragePage) == pageType)
            yield return FeedTips.Retention;
    }
}

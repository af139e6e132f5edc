/*
 * Shows a modal page of usage instructions for one feed. It first drops the instructions the feed
 * configuration hides, then keeps either all of the rest or only the one whose id matches the
 * optional query argument. Two or more matches are shown as tabs, and a single match replaces the
 * page title with its own name. Nothing is rendered when no instruction matches.
 */
using System.Linq;
using Privobex.ProGet.Data.DB;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.ProGet.WebApplication.Pages.Packages;
using Privobex.ProGet.WebApplication.Security;
using Privobex.ProGet.WebApplication.WebResources;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.ClientResources;
using Privobex.Web.Controls;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using Privobex.Web.WebApplication.PageFree;
using static Privobex.ProGet.WebApplication.Pages.Packages.FeedUrlProvider;

namespace Privobex.ProGet.WebApplication.Pages.Feeds;

[ModalPage(MinimumHeight = 480, MinimumWidth = 700)]
[CanonicalUrl("/feed/usage-instructions")]
[SecuredTaskRequired(ProGetSecuredTask.Feed)]
internal sealed class FeedUsageInstructionsPage : ProGetSimplePage, IScopedByFeed
{
    [IdQueryStringArgument]
    public FeedId FeedId { get; set; }
    /// <summary>
    /// When blank, every visible instruction is shown; otherwise only the instruction whose id
    /// equals this value is shown.
    /// </summary>
    [QueryStringArgument(IsOptional = true)]
    public string InstructionId { get; set; }
    int? IScopedByFeed.FeedId => this.FeedId;

    public static string BuildUrl(FeedId feedId, string instructionId = null) => HttpArgumentProvider.BuildUrl<FeedUsageInstructionsPage>(Arg(nameof(FeedId), feedId), Arg(nameof(InstructionId), instructionId));

    protected override async Task CreateChildControlsAsync()
    {
        var feed = Feed.GetFeed(this.FeedId);
        this.Title = feed.FeedName + " Usage Instructions";
        // A null hidden-names list makes `?.Contains` yield null, which is not true, so nothing is
        // hidden; the id comparison is an exact, case-sensitive string match.
        var instructions = await GetFeedUsageInstructionsAsync(feed).Where(i => feed.FeedConfig.HiddenUsageInstructionNames?.Contains(i.Id) != true && (string.IsNullOrWhiteSpace(this.InstructionId) || i.Id == this.InstructionId)).ToListAsync();

        // With zero matches nothing is added to the main content, so the modal stays empty apart
        // from its title.
        if (instructions.Count > 0)
        {
            if (instructions.Count > 1)
            {
                var tabs = new List<TabbedContent>();
                foreach (var i in instructions)
                {
                    tabs.Add(new TabbedContent(i.Name, new UsageInstruction(i.Instruction)));
                }
                this.MainContent.Add(new TabbedContainer(tabs));
            }
            else
            {
                var i = instructions[0];
                // A lone instruction has no tab label, so its name becomes the modal title.
                this.Title = i.Name;
                this.MainContent.Add(new UsageInstruction(i.Instruction));
            }
        }
    }
    
    protected override void AddSideBySideResources()
    {
        // Adds this page's own stylesheet to the client resources.
        this.IncludeClientResource(new StylesheetResource("/pages/feeds/feedusageinstructionspage.cs.css"));
    }
}

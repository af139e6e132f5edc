/*
 * Renders a modal page showing how to use one feed. It loads the feed by the query-string id and
 * gathers its usage instructions. It drops any instruction named in the feed's hidden list and,
 * when an instruction id is given, every other instruction too. What remains is shown as tabs, or
 * as a single block when only one matches. The title starts as the feed name plus "Usage
 * Instructions" and becomes the instruction's own name when exactly one is left.
 */
using Privobex.ProGet.Feeds;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.ProGet.WebApplication.Pages.Feeds;
using Privobex.ProGet.WebApplication.Pages.Packages;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.ClientResources;
using Privobex.Web.Controls;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Feeds;

[ModalPage(MinimumWidth = 700, MinimumHeight = 480)]
[CanonicalUrl("/feed/usage-instructions")]
[SecuredTaskRequired(ProGetSecuredTask.Feeds_ViewFeeds)]
internal sealed class FeedUsageInstructionsPage : ProGetSimplePage, IScopedByFeed
{
    [IdQueryStringArgument]
    public FeedId FeedId { get; set; }

    [QueryStringArgument(IsOptional = true)]
    public string? InstructionId { get; set; }

    int? IScopedByFeed.FeedId => this.FeedId;

    public static string BuildUrl(FeedId feedId, string? instructionId = null) => BuildUrl<FeedUsageInstructionsPage>(Arg("FeedId", feedId), Arg("InstructionId", instructionId));

    protected override void CreateChildControls()
    {
        var feed = Feed.GetFeed(this.FeedId);

        this.Title = feed.FeedName + " Usage Instructions";

        // A null hidden-name list makes the Contains call yield null, and the != true check then
        // keeps the instruction; a blank or whitespace InstructionId applies no id filter.
        var relatedInstructions = FeedWebAss.GetAllFeedUsageInstructions(feed)
            .Where(i => feed.FeedConfig.HiddenUsageInstructionNames?.Contains(i.Id) != true && (string.IsNullOrWhiteSpace(this.InstructionId) || i.Id == this.InstructionId))
            .ToList();

        // With zero matches nothing is added to MainContent, so the modal shows only its title.
        if (relatedInstructions.Count > 1)
        {
            var tabs = new List<TabbedContent>();
            foreach (var inst in relatedInstructions)
            {
                tabs.Add(new TabbedContent(inst.Name, new UsageInstruction(inst.Instruction)));
            }

            this.MainContent.Add(new TabbedContainer(tabs));
        }
        else if (relatedInstructions.Count == 1)
        {
            var inst = relatedInstructions[0];
            this.Title = inst.Name;
            this.MainContent.Add(new UsageInstruction(inst.Instruction));
        }
    }

    protected override void AddSideBySideResources() => this.IncludeClientResources(
        new StylesheetResource("Pages/Feeds/FeedUsageInstructionsPage.css")
    );
}

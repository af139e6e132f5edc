/*
 * Reanalyzes one package's policy compliance on demand and streams every log message from that run
 * into the modal as a colored line. The page resolves the feed as browsable, parses the version
 * and loads the package details. It answers with HTTP 400 if the feed type is unsupported or the
 * package is missing. The analysis control is rendered through an AJAX content renderer, so a
 * working block shows while the analysis runs.
 */
using System.Threading.Tasks;
using Privobex.Diagnostics;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Licenses;
using Privobex.ProGet.Policies;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.UPack.Packaging;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Packages;

[ModalPage]
[CanonicalUrl("/packages/reanalyze")]
[SecuredTaskRequired(ProGetSecuredTask.ManagePolicies)]
[PageTitle("Reanalyze Package")]
internal sealed class ReanalyzePackagePage : ProGetSimplePage, IScopedByFeed
{
	[QueryStringArgument]
	public int FeedId { get; set; }
	[QueryStringArgument]
	public string PackageName { get; set; }
	[QueryStringArgument(IsOptional = true)]
	public string PackageGroup { get; set; }
	[QueryStringArgument]
	public string Version { get; set; }

	int? IScopedByFeed.FeedId => this.FeedId;

	public static string BuildUrl(BrowsablePackageInfo package)
	{
		return HttpArgumentProvider.BuildUrl<ReanalyzePackagePage>(
			Arg(nameof(FeedId), package.Feed.FeedId),
			Arg(nameof(PackageName), package.Name),
			Arg(nameof(PackageGroup), package.Group),
			Arg(nameof(Version), package.Version)
		);
	}

	protected override async Task CreateChildControlsAsync()
	{
		using var feed = Feed.GetFeed(this.FeedId);
		if (feed is not IBrowsablePackageFeed browsableFeed)
			throw new HttpException(400, "Operation is not supported on this feed type.");

		// The version string is parsed by the feed itself, so its format follows that feed type's
		// own version rules.
		var version = browsableFeed.ParseVersion(this.Version);
		var packageId = new BrowsablePackageId(this.PackageGroup, this.PackageName, version);

		// Missing packages are reported as 400 rather than 404.
		var package = await browsableFeed.GetPackageDetailsAsync(packageId) ?? throw new HttpException(400, "Package not found on feed.");

		this.MainContent.Add(
			InfoBox.Info("Packages will be routinely analyzed for compliance against policies, but this page will reanalyze a single package while providing detailed logs about which rules are applied."),
			new SimpleHtml.Div(new AjaxContentRenderer(new DetailedPackAnal(package))
			{
				LoadingContent = new InfoBlock("Analyzing Package...")
				{
					BlockType = InfoBlockType.Working,
					Solid = false
				}
			})
			{
				Style = "font-family: Menlo, Monaco, Consolas, \"Liberation Mono\", \"Courier New\", monospace; font-size:12px;"
			},
			new ActionButtonContainer(
				new CloseModalButtonLink()
			)
		);
	}

	/// <summary>
	/// Serves both as the rendered content and as the log sink, so each message logged during
	/// analysis becomes one of its child div controls.
	/// </summary>
	private sealed class DetailedPackAnal(BrowsablePackageInfo package) : SimplePageControl, ILogSink
	{
		protected override async Task InitializeAsync()
		{
			// Clears the license and policy caches so this run applies the current rules instead
			// of cached ones.
			LicenseMan.InvalidateCache();
			PolicyMan.InvalidateCache();
			await Task.Delay(500);
			package.Feed.SetLogger(this);
			// skipIfUpToDate false forces a fresh analysis even when a current result exists, and
			// the control itself is passed in to receive the log messages.
			await package.GetComplianceAnalysisAsync(skipIfUpToDate: false, this, this.Page.Context.CancellationToken);
		}

		void ILogSink.Log(IMessage message)
		{
			// Debug messages appear light grey, warnings light orange, errors light red, and any
			// other level black.
			var color = message.Level switch
			{
				MessageLevel.Debug => Color.LightGrey,
				MessageLevel.Warning => Color.LightOrange,
				MessageLevel.Error => Color.LightRed,
				_ => Color.Black
			};
			this.Controls.Add(new SimpleHtml.Div(message.Message) { Style = $"color:{color}" });
		}
	}
}

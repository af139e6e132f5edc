/*
 * Shows a confirmation modal for pulling one package version, which may span several files, into a
 * feed. It then runs the pull in the background and reports progress on a status page that polls
 * for updates. The confirm page finds the feed, picks a connector and loads every matching package
 * metadata entry. On postback it creates a puller and stores it under a random id in a
 * process-wide memory cache for one hour. The status page reads that puller by id and renders its
 * volatile error, completion and message fields, refreshing every 500 ms until the pull is
 * complete. Because the cache lives in memory, the status page only finds pullers created in the
 * same process.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Runtime.Caching;
using System.Threading;
using System.Threading.Tasks;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.UPack.Packaging;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Packages;

[PageTitle("Pull Package")]
[CanonicalUrl("/packages/pull")]
[ModalPage(Width = 640, Height = 480)]
[SecuredTaskRequired(ProGetSecuredTask.AddAndModifyPackages)]
internal class PullPackagePage : ProGetSimplePage, IScopedByFeed
{
	/// <summary>
	/// Shared by all requests in this process. Each entry maps a pull id to its PackagePuller and
	/// expires one hour after it is added, after which the status page shows its not-found warning.
	/// </summary>
	private static readonly MemoryCache pullers = new("PullPackagePage_Pullers");

	[QueryStringArgument]
	public int FeedId { get; set; }
	[QueryStringArgument(IsOptional = true)]
	public string PackageGroup { get; set; }
	[QueryStringArgument]
	[NotNull]
	public string PackageName { get; set; }
	[QueryStringArgument]
	[NotNull]
	public string PackageVersion { get; set; }
	[QueryStringArgument(IsOptional = true)]
	public string OriginUrl { get; set; }
	int? IScopedByFeed.FeedId => this.FeedId;

	public static string BuildUrl(BrowsablePackageInfo package)
	{
		return HttpArgumentProvider.BuildUrl<PullPackagePage>(
			Arg("FeedId", package.Feed.FeedId),
			Arg("PackageName", package.Name),
			Arg("PackageGroup", package.Group),
			Arg("PackageVersion", package.Version?.OriginalString),
			Arg("OriginUrl", package.StandardCanonicalPackage.OriginUrl)
		);
	}

	protected override async Task CreateChildControlsAsync()
	{
		var feedInfo = FeedCache.GetFeed(this.FeedId) ?? throw new HttpArgumentException(nameof(this.FeedId), "Feed not found");
		if (Feed.GetFeed(feedInfo) is not IStandardCanonicalPackageFeed feed)
			throw new HttpArgumentException(nameof(this.FeedId), "Feed is not IStandardCanonicalPackageFeed");
		// Prefers the connector whose URL equals OriginUrl, because ordering a bool descending
		// puts true first. With connectors A and B where only B matches, B is picked. If none
		// match, the first connector returned is used, and a feed with no connectors throws.
		var connectorInfo = Data.DB.Connectors_GetConnectors(this.FeedId)
			.OrderByDescending(c => c.Connector_Url == this.OriginUrl)
			.FirstOrDefault() ?? throw new HttpArgumentException(nameof(this.FeedId), "Connector not found");

		var packages = await feed.GetPackagesAsync(
			new PackageNameId(feed.FeedType, this.PackageName, this.PackageGroup, null),
			version: this.PackageVersion,
			includeMetadata: true,
			cancellationToken: this.Context.CancellationToken
		).ToListAsync(this.Context.CancellationToken);

		if (packages.Count == 0)
			throw new HttpArgumentException(nameof(this.FeedId), "Package not found");

		// Sums sizes across all files of the version; Sum skips null sizes, so a version with no
		// known sizes totals 0, which becomes null and hides the Size field.
		var fileSize = packages.Sum(p => p.Size).NullIf(0);

		this.MainContent.Add(
			new InfoBox(InfoBoxType.Information) { Visible = false },
			new SlimFormField("Feed:", feedInfo.Feed_Name),
			new SlimFormField("Source:", connectorInfo.Connector_Url),
			new SlimFormField(feedInfo.FeedType == FeedType.Terraform ? "Namespace" : "Group", this.PackageGroup) { Visible = !string.IsNullOrEmpty(this.PackageGroup) },
			new SlimFormField(feedInfo.FeedType == FeedType.Terraform ? "Module/Provider" : "Name", this.PackageName),
			new SlimFormField("Version:", this.PackageVersion),
			new SlimFormField(
				"Size:",
				fileSize is not null
					? WUtil.FormatSize(fileSize.Value) + (packages.Count > 1 ? $" ({packages.Count} files)" : null)
					: null
			)
			{
				Visible = fileSize is not null
			}
		);

		this.MainContent.Add(
			new ActionButtonContainer(
				new PostBackButtonLink(
					"Pull " + feed.PackageTypeName,
					() =>
					{
						// The "N" format gives 32 hex digits without hyphens, so the id is safe to
						// use as both the cache key and a query-string value.
						var taskId = Guid.NewGuid().ToString("N");
						var puller = new PackagePuller(this.FeedId, packages);
						// The puller must be in the cache before the redirect, because the status
						// page can only reach it by looking up this id.
						pullers.Add(taskId, puller, DateTime.UtcNow.AddHours(1));
						puller.BeginPull();

						this.Context.Response.Redirect(PullPackageStatusPage.BuildUrl(taskId));
					}
				),
				new CloseModalButtonLink()
			)
		);
	}

	/// <summary>
	/// Fields are volatile because the background work item writes them while status-page requests
	/// read them from other threads.
	/// </summary>
	private sealed class PackagePuller(int feedId, IReadOnlyCollection<IStandardCanonicalPackageMetadata> packages)
	{
		private volatile bool complete;
		private volatile string error;
		private volatile string message;
		private readonly CancellationTokenSource myToken = new();

		public string Error => this.error;
		public bool Complete => this.complete;
		public string Message => this.message;

		public void BeginPull()
		{
			AhHostingEnvironment.QueueBackgroundWorkItem(async shutdownToken =>
			{
				// Fires on host shutdown or on Cancel, but it is only checked between files;
				// PullPackageAsync itself receives only myToken.
				using var linkedSource = CancellationTokenSource.CreateLinkedTokenSource(shutdownToken, this.myToken.Token);
				try
				{
					// Opens its own feed instance rather than reusing the page's one, and disposes
					// it when the work item ends.
					using var feed = (IStandardCanonicalPackageFeed)Feed.GetFeed(feedId) ?? throw new InvalidOperationException($"Feed ID={feedId} not found");

					int downloadIndex = 0;
					foreach (var packageMetadata in packages)
					{
						downloadIndex++;

						var friendlySize = packageMetadata.Size is not null ? $" ({WUtil.FormatSize(packageMetadata.Size.Value)})" : "";
						if (packages.Count == 1)
						{
							this.message = $"Pulling package{friendlySize}...";
						}
						else
						{
							// For example, the second of three files named x with a known size
							// shows "[2/3] Pulling file x (size)...".
							this.message = $"[{downloadIndex}/{packages.Count}] Pulling file {packageMetadata.FileName ?? packageMetadata.Name}{friendlySize}...";
						}

						await feed.PullPackageAsync(packageMetadata, this.myToken.Token);

						// Checked after each file finishes, so a cancel or shutdown that the pull
						// itself does not act on stops the loop before the next file.
						if (linkedSource.Token.IsCancellationRequested)
						{
							this.complete = true;
							message = "Pull cancelled";
							return;
						}
					}

					this.message = null;
					this.complete = true;
				}
				catch (TaskCanceledException)
				{
					// A cancellation thrown out of PullPackageAsync lands here and is reported as
					// a completed pull with a cancel message.
					this.complete = true;
					message = "Pull cancelled";
				}
				catch (Exception ex)
				{
					// Other failures set only Error and leave Complete false; the status page
					// checks Error first, so it shows the error while it keeps polling.
					this.error = ex.Message;
				}
			});
		}

		public void Cancel() => this.myToken.Cancel();
	}

	[PageTitle("Pulling Package...")]
	[ModalPage(MinimumWidth = 640, MinimumHeight = 480)]
	[SecuredTaskRequired(ProGetSecuredTask.AddAndModifyPackages)]
	[CanonicalUrl("/packages/pull/status")]
	internal sealed class PullPackageStatusPage : ProGetSimplePage
	{
		[QueryStringArgument]
		public string PullId { get; set; }

		public static string BuildUrl(string taskId)
		{
			return HttpArgumentProvider.BuildUrl<PullPackageStatusPage>(
				Arg(nameof(PullId), taskId)
			);
		}

		protected override void CreateChildControls()
		{
			// Null when the id is unknown, has expired, or was cached by another process.
			var puller = pullers.Get(this.PullId) as PackagePuller;
			var infoBlock = new Func<InfoBlock>(() =>
			{
				// The order of the checks decides what shows: a missing puller, then an error,
				// then completion, otherwise the current progress message.
				if (puller is null)
				{
					return new InfoBlock(InfoBlockType.Warning, "Package pull status was not found. This message may occur on a load-balanced cluster or when an unknown error occurs.");
				}
				else if (puller.Error is not null)
				{
					return new InfoBlock(InfoBlockType.Error, "An unexpected error occurred: " + puller.Error);
				}
				else if (puller.Complete)
				{
					return new InfoBlock(InfoBlockType.Success, "Pull is complete. You may close this window.");
				}

				return new InfoBlock(InfoBlockType.Working, puller.Message);
			})();

			infoBlock.Solid = false;
			// A refresh interval of 0 once the pull is complete stops the polling; otherwise the
			// block is rerendered every 500 ms.
			this.MainContent.Add(
				new AjaxContentRenderer(infoBlock) { RefreshInterval = puller?.Complete is true ? 0 : 500 },
				new ActionButtonContainer(
					new LeftAlignedButtonContainer(
						new PostBackButtonLink(
							"Cancel Pull",
							onClick: () =>
							{
								// Only signals the token; the pull notices it inside
								// PullPackageAsync or at the next between-files check, and the
								// modal closes without waiting.
								puller?.Cancel();
								this.CloseModalWindow();
							}
						)
						{
							Hollow = true,
							Color = ButtonColor.Red
						}
					),
					new CloseModalButtonLink()
				)
			);
		}
	}
}

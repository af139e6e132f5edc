/*
 * Modal form that pulls a Debian package from a remote repository into a feed. Fields pre-filled
 * from the query string are locked. On click, the handler validates the version, then picks its
 * connectors: all of the feed's connectors when the repository box is blank, otherwise one ad-hoc
 * connector built from the typed text and the feed's trusted keys. It tries each connector in
 * order until one yields both the package metadata and its stream, and installs that into the
 * feed. Every failure path adds a message to a hidden error box and makes it visible.
 */
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Feeds.Debian;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Debian.Packages;

using Web = Privobex.Web;

[ModalPage(Width = 640, Height = 480)]
[PageTitle("Pull Debian Package")]
[CanonicalUrl("/debian-packages/add-package/pull")]
[SecuredTaskRequired(ProGetSecuredTask.AddPackages)]
internal sealed class PullDebianPackagePage : ProGetSimplePage, IScopedByFeed
{
    [QueryStringArgument]
    public int FeedId { get; set; }
    [QueryStringArgument(IsOptional = true)]
    public string Component { get; set; }
    [QueryStringArgument(IsOptional = true)]
    public string PackageName { get; set; }
    [QueryStringArgument(IsOptional = true)]
    public string Architecture { get; set; }
    [QueryStringArgument(IsOptional = true)]
    public string Version { get; set; }

    int? IScopedByFeed.FeedId => this.FeedId;

    public static string BuildUrl(int feedId, string component = null, string packageName = null, string architecture = null, string packageVersion = null) => HttpArgumentProvider.BuildUrl<PullDebianPackagePage>(
        Arg(nameof(FeedId), feedId),
        Arg(nameof(Component), component),
        Arg(nameof(PackageName), packageName),
        Arg(nameof(Architecture), architecture),
        Arg(nameof(Version), packageVersion)
    );

    protected override void CreateChildControls()
    {
        // The click handler below captures this feed instance and uses it for connectors, trusted
        // keys and installation.
        var feed = DebianFeed.GetDebianFeed(this.FeedId)!;

        // If the feed has connectors, a blank repository means "search them all", so the field is
        // optional. Without connectors it is required. Connector URLs are offered as suggestions.
        var txtRepository = new AhTextInput
        {
            Placeholder = feed.Connectors.Any() ? "search all feed connectors" : "ex: https://deb.debian.org/debian/ stable main",
            AutoCompleteValues = feed.Connectors.Select(c => c.ConnectorUrl),
            Required = !feed.Connectors.Any()
        };
        // May be left blank, in which case the component the remote package was found in is used.
        var txtComponent = new AhTextInput
        {
            Placeholder = "use connector component name",
            AutoCompleteValues = feed.ListComponents(),
            Value = this.Component,
            Disabled = !string.IsNullOrEmpty(this.Component)
        };
        var txtPackageName = new AhTextInput
        {
            Value = this.PackageName,
            Disabled = !string.IsNullOrEmpty(this.PackageName),
            Required = true
        };
        // Defaults to amd64 when no architecture is given in the query string.
        var txtArchitecture = new AhTextInput
        {
            Value = AH.CoalesceString(this.Architecture, "amd64"),
            Disabled = !string.IsNullOrEmpty(this.Architecture),
            Required = true
        };
        var txtPackageVersion = new AhTextInput
        {
            Value = this.Version,
            Disabled = !string.IsNullOrEmpty(this.Version),
            Required = true
        };
        var ctlError = new InfoBox(InfoBoxType.Error) { Visible = false };

        var ctlPullButton = new PostBackButtonLink
        {
            InnerText = "Pull Package",
            ClickAsync = async () =>
            {
                // The version is checked before any remote call. An invalid value shows an encoded
                // message and leaves the modal open.
                var version = DebianVersion.TryParse(txtPackageVersion.Value);
                if (version is null)
                {
                    ctlError.Controls.Add(new Web.Controls.LiteralHtml(txtPackageVersion.Value + " is not a valid Debian version.", encode: true));
                    ctlError.Visible = true;
                    return;
                }

                try
                {
                    var connectors = string.IsNullOrEmpty(txtRepository.Value)
                        ? feed.Connectors.ToArray()
                        : [new DebianConnector(feed.TrustedKeys, txtRepository.Value)];

                    foreach (var connector in connectors)
                    {
                        // Re-read on every connector so that a remote component picked up from a
                        // previous connector does not carry over.
                        var component = txtComponent.Value;

                        DebianPackage package = null;
                        // A named component is tried first. On a miss, or when the field is blank,
                        // the lookup repeats with a null component.
                        if (!string.IsNullOrEmpty(component))
                        {
                            package = await connector.TryGetPackageAsync(component, txtPackageName.Value, txtArchitecture.Value, txtPackageVersion.Value);
                        }
                        if (package is null)
                        {
                            package = await connector.TryGetPackageAsync(null, txtPackageName.Value, txtArchitecture.Value, txtPackageVersion.Value);
                        }

                        if (package != null)
                        {
                            // The local component is the user's value when given, otherwise the
                            // remote one. Example: a blank field and a package found in "contrib"
                            // installs into "contrib".
                            component = AH.CoalesceString(component, package.Component);

                            // The stream is requested with the remote package's own component,
                            // name, version and architecture. If no stream is returned, the next
                            // connector is tried.
                            using (var packageStream = await connector.TryOpenPackageAsync(new ReplicationPackageId(package.Component, package.Name, package.Version, package.Architecture)))
                            {
                                if (packageStream == null)
                                    continue;

                                await feed.InstallPackageAsync(component, packageStream, InstallPackageOptions.Default);
                            }

                            // Stops after the first successful install, so later connectors are
                            // not consulted.
                            this.CloseModalWindow();
                            return;
                        }
                    }

                    // Reached when no connector yielded both metadata and a stream. This includes
                    // an empty connector list, when the feed has no connectors and the repository
                    // box was blank.
                    ctlError.Controls.Add(new Web.Controls.LiteralHtml("No connectors included the requested package.", encode: true));
                    ctlError.Visible = true;
                }
                catch (Exception ex)
                {
                    // Any exception stops the loop. Its message is HTML-encoded before display.
                    ctlError.Controls.Add(new Web.Controls.LiteralHtml("There was an error pulling the package: " + ex.Message, encode: true));
                    ctlError.Visible = true;
                }
            }
        };

        this.MainContent.Add(
            ctlError,
            new SlimFormField("Feed:", feed.FeedName),
            new SlimFormField("Remote repository:", txtRepository)
            {
                HelpText = "This field should include distro and component(s) separated by spaces following the repository URL, e.g.: https://deb.debian.org/debian/ stable main"
            },
            new SlimFormField("Component name:", txtComponent)
            {
                HelpText = "The component name for this feed. This does not need to be the same as the remote component name."
            },
            new SlimFormField("Package name:", txtPackageName),
            new SlimFormField("Architecture:", txtArchitecture),
            new SlimFormField("Package version:", txtPackageVersion),
            new ActionButtonContainer(
                ctlPullButton,
                new CloseModalButtonLink()
            )
        );
    }
}

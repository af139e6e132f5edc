/*
 * Builds a modal form that pulls a NuGet package, optionally with its dependencies, from a remote
 * feed into a local feed. All the work happens in the install button's click handler. It checks
 * permission and asks a stored procedure about pulling the package from cache. Otherwise it builds
 * an OData-style filter and searches either the typed URL or the feed's connectors, then downloads
 * each chosen package to a temporary stream and installs it. The text boxes and error box are
 * locals captured by that handler, so their values are read at click time, and failures are shown
 * by revealing the box and appending paragraphs to it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using Privobex.IO;
using Privobex.Net;
using Privobex.NuGet.Packages;
using Privobex.ProGet.Controls;
using Privobex.ProGet.Data;
using Privobex.ProGet.Packages;
using Privobex.ProGet.Web;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Web;
using Privobex.Web.ClientResources;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.FormFields;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Packages
{
    /// <summary>
    /// Query string arguments fill FeedId, PackageId and PackageVersion; the two package arguments
    /// are optional and, when present, lock the matching text boxes.
    /// </summary>
    [CanonicalUrl("/packages/add-package/pull")]
    [ModalPage(MinimumWidth = 640, MinimumHeight = 300)]
    [PageTitle("Pull from Another Repository")]
    internal sealed class PullFromRepositoryPage : ProGetPageBase
    {
        [QueryStringArgument]
        public int FeedId { get; set; }
        [QueryStringArgument(IsOptional = true)]
        public string PackageId { get; set; }
        [QueryStringArgument(IsOptional = true)]
        public string PackageVersion { get; set; }

        public override ResourceVersion TargetClientResourceVersion => PrivobexLibCR.Versions.jq171;

        /// <summary>
        /// The optional package id and version are forwarded as query string arguments, so the form
        /// opens with them filled in and locked.
        /// </summary>
        public static string BuildUrl(int feedId, string packageId = null, string packageVersion = null)
        {
            return BuildBaseUrl<PullFromRepositoryPage>(
                PageBase.Arg("FeedId", feedId),
                PageBase.Arg("PackageId", packageId),
                PageBase.Arg("PackageVersion", packageVersion)
            );
        }

        protected override void CreateChildControls()
        {
            // Left empty, the click handler searches the feed's connectors instead of a single
            // URL.
            var txtFeedUrl = new ValidatingTextBox
            {
                Required = false,
                DefaultText = "search all connector feeds"
            };

            // Disabled whenever a package id came in the query string, so that id can't be edited;
            // otherwise enabled and empty.
            var txtPackageId = new ValidatingTextBox
            {
                Required = true,
                Text = this.PackageId,
                Enabled = this.PackageId == null
            };

            // An empty version makes the filter ask for IsLatestVersion instead of a specific
            // version.
            var txtPackageVersion = new ValidatingTextBox
            {
                Required = false,
                Text = this.PackageVersion,
                DefaultText = "latest version",
                Enabled = this.PackageVersion == null
            };

            var chkPullDependencies = new CheckBox
            {
                Text = "Download Dependencies"
            };

            // Hidden until the click handler fails; each failure appends its own paragraph below
            // the generic message.
            var ctlError = new InfoBox
            {
                BoxType = InfoBox.InfoBoxTypes.Error,
                Visible = false,
                Controls =
                {
                    new P("The package could not be installed.")
                }
            };

            var btnOkay = new PostBackButtonLink
            {
                InnerText = "Install Package"
            };
            btnOkay.Click +=
                (s, e) =>
                {
                    // The permission check comes before any database or network work; failing it
                    // throws instead of showing the error box.
                    if (!WebUserContext.IsAuthorizedForTask(SecuredTask.Feeds_PullPackage, this.FeedId))
                        throw new SecurityException();

                    // First() throws if no feed has this id; the feed row is needed later by the
                    // installer.
                    var feed = StoredProcs.Feeds_GetFeed(this.FeedId).Execute().Feeds.First();

                    // When the stored procedure answers Yes for this feed, id and version, the
                    // modal closes at once and no remote feed is contacted.
                    if(StoredProcs.Packages_PullCached(this.FeedId, txtPackageId.Text, txtPackageVersion.Text, null).Execute() == Data.Domains.YN.Yes)
                    {
                        this.CloseModalWindow();
                        return;
                    }

                    // Single quotes are doubled so user text stays inside the quoted literal: id
                    // O'Brien with no version gives (Id eq 'O''Brien') and IsLatestVersion.
                    var pkgQueryOptions = $"(Id eq '{txtPackageId.Text.Replace("'", "''")}')";
                    if (!string.IsNullOrWhiteSpace(txtPackageVersion.Text))
                        pkgQueryOptions += $" and (Version eq '{txtPackageVersion.Text.Replace("'", "''")}')";
                    else
                        pkgQueryOptions += " and IsLatestVersion";

                    IEnumerable<NuGetFeed> connectedFeeds;
                    Func<string, ProGetFeedPackage> findPkg;
                    // A typed URL replaces the connectors entirely: it is the only feed searched
                    // and the only one used to resolve dependencies.
                    if (!string.IsNullOrWhiteSpace(txtFeedUrl.Text))
                    {
                        connectedFeeds = new[] { new NuGetFeed(txtFeedUrl.Text) };
                        findPkg = f => new RemotePackageSource(txtFeedUrl.Text)
                            .Query(new PackageQueryOptions { Filter = f, Top = 1 })
                            .FirstOrDefault();
                    }
                    else
                    {
                        // Select is deferred, so each enumeration of connectedFeeds builds fresh
                        // NuGetFeed objects, each with its connector's timeout taken as seconds.
                        connectedFeeds = StoredProcs.Connectors_GetConnectors(this.FeedId).Execute().Connectors_Extended.Select(c => new NuGetFeed(c.Connector_Url)
                        {
                            Timeout = TimeSpan.FromSeconds(c.Timeout_Period)
                        });

                        // Connectors are queried in order, each asked for one match; because
                        // SelectMany and FirstOrDefault pull lazily, connectors after the first
                        // hit are not queried.
                        findPkg =
                            f =>
                                connectedFeeds.Select(connectorFeed => new RemotePackageSource(connectorFeed.BaseUrl))
                                    .SelectMany(ps => ps.Query(new PackageQueryOptions { Filter = f, Top = 1 }))
                                    .FirstOrDefault();
                    }

                    var pkg = findPkg(pkgQueryOptions);
                    // A null result skips to the not-found message at the end of the handler.
                    if (pkg != null)
                    {
                        // Keyed by the id-and-version comparer, so a dependency reported by
                        // several connectors, or equal to the root package, is kept once.
                        var pkgs = new HashSet<ProGetFeedPackage>(PackageComparer.IdVersion)
                        {
                            pkg
                        };
                        if (chkPullDependencies.Checked)
                        {
                            // Each feed resolves the root package's dependencies on its own, and
                            // the results from all feeds are merged into the set.
                            foreach (var connectedFeed in connectedFeeds)
                            {
                                foreach (var dependentPkg in connectedFeed.GetAllRequiredPackages(new[] { new PackageImport(pkg.Id, pkg.Version, null) }))
                                    pkgs.Add(new ProGetFeedPackage(dependentPkg));

                                // Stops checking further feeds once the set's size equals the root
                                // package's declared dependency count.
                                if (pkg.Dependencies.Count == pkgs.Count)
                                    break;
                            }
                        }

                        // The root package and its dependencies are installed in the set's
                        // enumeration order, which HashSet does not tie to insertion order.
                        foreach (var p in pkgs)
                        {
                            try
                            {
                                var client = new ConnectorWebClient(p);
                                using (var tempFile = TemporaryStream.Create(500000))
                                {
                                    using (var stream = client.OpenRead(p.DownloadUrl))
                                        stream.CopyTo(tempFile);
                                    // CopyTo leaves the position at the end, so the stream is
                                    // rewound before the installer reads the package.
                                    tempFile.Position = 0;

                                    // Overwriting an existing package is allowed only if the user
                                    // also holds the overwrite permission for this feed.
                                    NuGetFeed2.InstallPackage(feed, tempFile, WebUserContext.IsAuthorizedForTask(SecuredTask.Feeds_OverwritePackage, this.FeedId));
                                }
                            }
                            catch (Exception ex)
                            {
                                // The first failure stops the loop and leaves the modal open with
                                // the exception message; packages installed before it are not
                                // undone here.
                                ctlError.Visible = true;
                                ctlError.Controls.Add(new P(ex.Message));
                                return;
                            }
                        }

                        // Reached only when every package in the set installed without an
                        // exception.
                        this.CloseModalWindow();
                        return;
                    }

                    ctlError.Visible = true;
                    ctlError.Controls.Add(new P("The package was not found on the remote repository."));
                };

            // The error box is added first so its messages appear above the form fields.
            this.MainContent.Add(
                ctlError,
                new FormFieldGroup
                {
                    FormFieldSets =
                    {
                        new StyledTwoColumnFormFieldSet
                        {
                            Description = new FormFieldSetDescription
                            {
                                Heading = "NuGet Feed",
                                Text = "The URL of the feed to retrieve the package from. If not specified, all connector feeds will be searched."
                            },
                            FormFields =
                            {
                                new StyledFormField
                                {
                                    LabelText = "Feed URL:",
                                    Controls =
                                    {
                                        txtFeedUrl
                                    }
                                }
                            }
                        },
                        new StyledTwoColumnFormFieldSet
                        {
                            Description = new FormFieldSetDescription
                            {
                                Heading = "Package",
                                Text = "The ID and optionally a specific version of the package to add. If the version is not specified, the latest is retrieved."
                            },
                            FormFields =
                            {
                                new StyledFormField
                                {
                                    LabelText = "Package ID:",
                                    Controls =
                                    {
                                        txtPackageId
                                    }
                                },
                                new StyledFormField
                                {
                                    LabelText = "Package Version:",
                                    Controls =
                                    {
                                        txtPackageVersion
                                    }
                                },
                                new StyledFormField
                                {
                                    Controls =
                                    {
                                        chkPullDependencies
                                    }
                                }
                            }
                        },
                    }
                },
                new ActionButtonContainer(btnOkay, new CloseModalButtonLink())
            );
        }
    }
}

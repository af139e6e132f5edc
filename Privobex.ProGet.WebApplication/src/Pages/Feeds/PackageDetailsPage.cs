/*
 * Shows the details of one package in a feed and, when it is not found, either an error box or a
 * redirect to the feed's browse page. CreateChildControls reads the feed name, package ID and
 * optional version from the URL, queries the feed's package context with an OData-style filter,
 * and builds the whole layout from nested controls. Two parts load after the page itself: jQuery
 * posts to the static handlers GetAbsoluteLatestPackageVersion and GetOtherPackageVersions, which
 * get the feed, ID and version in the query string, repeat the ViewFeed check, and return HTML
 * fragments that the script appends to placeholder divs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using Privobex.NuGet.Packages;
using Privobex.NuGet.Packages.Dependencies;
using Privobex.ProGet.Data;
using Privobex.ProGet.Data.Domains;
using Privobex.ProGet.Packages;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.RenderDelegator;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.Handlers;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using Privobex.ProGet.WebApplication;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.ProGet.WebApplication.Pages.Packages;
using Privobex.ProGet.WebApplication.Security;
using SimpleHtml = Privobex.Web.Controls.SimpleHtml;

namespace Privobex.ProGet.WebApplication.Pages.Feeds
{
    /// <summary>
    /// Page-level access needs the ViewFeed task; the static request handlers below are reached
    /// through their own delegate URLs, so each one checks ViewFeed for itself.
    /// </summary>
    [RegexUrl("/feeds", PackageDetailsPage.UrlRegex)]
    [SecuredTaskRequired(SecuredTask.Feeds_ViewFeed)]
    internal sealed class PackageDetailsPage : FeedPageBase
    {
        /// <summary>
        /// Each segment matches up to the next slash, so "/Default/Foo.Bar/1.2.0" gives FeedName
        /// "Default", PackageId "Foo.Bar" and PackageVersion "1.2.0", while "/Default/Foo.Bar"
        /// leaves the version group empty.
        /// </summary>
        private const string UrlRegex = @"/(?<FeedName>[^/]+)/(?<PackageId>[^/]+)(/(?<PackageVersion>[^/]+))?";

        public PackageDetailsPage()
        {
        }

        /// <summary>
        /// Pins the client resources to the jQuery version that the emitted $.post, .click and
        /// .show calls are written against.
        /// </summary>
        public override Privobex.Web.ClientResources.ResourceVersion TargetClientResourceVersion
        {
            get
            {
                return Privobex.Web.ClientResources.PrivobexLibCR.Versions.jq171;
            }
        }

        /// <summary>
        /// The argument names match the URL groups and the RedirectIfNotFound property, so a URL
        /// built here binds back onto this page's properties; a null version points at whichever
        /// version the lookup treats as latest.
        /// </summary>
        public static string BuildUrl(string feedName, string packageId, string packageVersion = null, bool redirectIfNotFound = false)
        {
            return ProGetPageBase.BuildBaseUrl<PackageDetailsPage>(new KeyValuePair<string, object>[]
            {
                ProGetPageBase.Arg("FeedName", feedName),
                ProGetPageBase.Arg("PackageId", packageId),
                ProGetPageBase.Arg("PackageVersion", packageVersion),
                ProGetPageBase.Arg("RedirectIfNotFound", redirectIfNotFound)
            });
        }

        /// <summary>
        /// Finds the package first, then builds either the details layout or the not-found output;
        /// RedirectIfNotFound can end the request before any control is added.
        /// </summary>
        protected override void CreateChildControls()
        {
            PackageContext packageContext = PackageContext.GetFeedPackageContext(base.FeedName);
            // Without a version in the URL this asks for the stable latest version; with a
            // version, BuildFilter ignores the property name and matches that exact version.
            ProGetFeedPackage proGetFeedPackage = packageContext.Query(new Privobex.NuGet.Packages.PackageQueryOptions
            {
                Filter = this.BuildFilter("IsLatestVersion")
            }).FirstOrDefault<ProGetFeedPackage>();
            // The prerelease fallback only changes the result when no version was given, because
            // with a version both queries use the same filter.
            if (proGetFeedPackage == null && WebAppConfig.ShowPrereleasePackages)
            {
                proGetFeedPackage = packageContext.Query(new Privobex.NuGet.Packages.PackageQueryOptions
                {
                    Filter = this.BuildFilter("IsAbsoluteLatestVersion")
                }).FirstOrDefault<ProGetFeedPackage>();
            }
            if (proGetFeedPackage != null)
            {
                this.Title = proGetFeedPackage.Id + " " + proGetFeedPackage.Version;
                // The symbols heading and status appear only when the feed's
                // SymbolServerEnabled_Indicator equals "Y"; any other value hides them.
                bool isSymbolFeed = StoredProcs.Feeds_GetFeed(new int?(packageContext.FeedId)).Execute().Feeds.First().SymbolServerEnabled_Indicator == "Y";
                InfoBox infoBox = new InfoBox();
                // The warning shows only when the package is neither the stable latest nor the
                // absolute latest; for example, viewing 1.0 while 2.0 exists shows it, but viewing
                // 2.0 does not.
                infoBox.Visible = (!proGetFeedPackage.IsLatestVersion && !proGetFeedPackage.IsAbsoluteLatestVersion);
                InfoBox.InfoBoxTypes infoBoxTypes = InfoBox.InfoBoxTypes.Warning;
                infoBox.BoxType = infoBoxTypes;
                infoBox.Controls.Add(new LiteralControl("This is not the "));
                infoBox.Controls.Add(new HyperLink
                {
                    Text = "latest version",
                    NavigateUrl = PackageDetailsPage.BuildUrl(this.FeedName, proGetFeedPackage.Id, null, false)
                });
                infoBox.Controls.Add(new HtmlEncodedLiteral(" of " + proGetFeedPackage.Id + " available."));
                InfoBox ctlInfoBox = infoBox;
                // Stays empty on the server; the script added further down fills it with the
                // newer-prerelease warning returned by GetAbsoluteLatestPackageVersion.
                Div ctlNotLatestVersionContainer = new Div
                {
                    ID = "ctlNotLatestVersionContainer"
                };
                // For package Foo at 1.2.0 on feed Default this produces "Foo -Version 1.2.0
                // -Source <base>Default", which both install commands reuse.
                string packageInstallArgs = this.GetPackageInstallArgs(proGetFeedPackage);
                bool? propertyValueOrDefault = proGetFeedPackage.GetPropertyValueOrDefault<bool?>("HasSymbols");
                Breadcrumb breadcrumb = new Breadcrumb();
                breadcrumb.AddLink(this.FeedName + " Feed", BrowsePackagesPage.BuildUrl(this.FeedName, null));
                breadcrumb.AddLink(this.Title, string.Empty);
                base.MainContent.Add(new Control[]
                {
                    breadcrumb,
                    new WhiteBox(new object[]
                    {
                        new Div
                        {
                            // The left column holds the icon, version, update time, source,
                            // symbols and download blocks, and takes 21% of the width beside the
                            // 77% right column.
                            Style = "float: left; width: 21%; border-right: 1px dotted #00A",
                            Controls = 
                            {
                                new PackageIcon
                                {
                                    // Icon URLs that are not absolute http or https become null,
                                    // and PackageIcon then falls back to the default image at
                                    // pre-render.
                                    Src = PackageDetailsPage.GetWebUrlOrNull(proGetFeedPackage.IconUrl)
                                },
                                new SimpleHtml.H2("Version"),
                                new SimpleHtml.P(proGetFeedPackage.Version.ToString()),
                                new SimpleHtml.H2("Last Updated"),
                                new SimpleHtml.P(proGetFeedPackage.GetPropertyValueOrDefault<DateTime?>("LastUpdated").GetValueOrDefault().ToLocalTime().ToString()),
                                new SimpleHtml.H2("Package Source"),
                                new SimpleHtml.P(new object[]
                                {
                                    new LiteralControl(" Remote Connector" + (proGetFeedPackage.IsCached ? " <span style=\"font-size: 75%;\">(cached)</span>" : "")),
                                    new OpenModalButtonLink
                                    {
                                        Href = PullFromRepositoryPage.BuildUrl(proGetFeedPackage.Id, proGetFeedPackage.Version.ToString(), new int?(base.FeedId)),
                                        InnerText = "Pull to ProGet",
                                        RefreshOnClose = true
                                    }
                                })
                                {
                                    // This block is for packages that are not hosted by ProGet.
                                    // The "(cached)" marker is raw markup inside a LiteralControl,
                                    // and the modal pulls this exact ID and version into the
                                    // current feed.
                                    Visible = !proGetFeedPackage.IsProGetHosted
                                },
                                new SimpleHtml.P
                                {
                                    Controls = 
                                    {
                                        new PackageIcon
                                        {
                                            // This block is for ProGet-hosted packages. The delete
                                            // link shows only to users allowed to delete in this
                                            // feed, and after deletion it returns to this package
                                            // with no version and RedirectIfNotFound set, so the
                                            // browse page opens when no version is left.
                                            Style = "width:16px;height:16px;",
                                            Class = ""
                                        },
                                        new LiteralControl(proGetFeedPackage.IsCached ? " Cached from Connector" : " ProGet Hosted"),
                                        new OpenModalButtonLink
                                        {
                                            Href = DeletePackagePage.BuildUrl(base.FeedId, proGetFeedPackage.Id, proGetFeedPackage.Version.ToString()),
                                            InnerText = (proGetFeedPackage.IsCached ? "Remove From Cache" : "Delete Package"),
                                            RefreshOnClose = true,
                                            RedirectToOnClose = PackageDetailsPage.BuildUrl(this.FeedName, this.PackageId, null, true),
                                            ModalHeight = 275,
                                            ModalWidth = 420,
                                            Visible = WebUserContext.IsAuthorizedForTask(SecuredTask.Feeds_DeletePackage, new int?(base.FeedId))
                                        }
                                    },
                                    Visible = proGetFeedPackage.IsProGetHosted
                                },
                                new SimpleHtml.H2("Symbols & Source")
                                {
                                    Visible = isSymbolFeed
                                },
                                new SimpleHtml.P(new object[]
                                {
                                    propertyValueOrDefault.HasValue ? (propertyValueOrDefault == false ? "No symbols or source files are available." : (proGetFeedPackage.GetPropertyValueOrDefault<bool?>("HasSource") == true ? "Symbols and source files are available." : "Only symbols are available.")) : "Unknown. The package may need to be reindexed.",
                                    new SimpleHtml.Span(new object[]
                                    {
                                        " ",
                                        new ModalHyperLink
                                        {
                                            Text = "[view]",
                                            NavigateUrl = PackageSymbolsPage.BuildUrl(this.FeedId, proGetFeedPackage.Id, proGetFeedPackage.Version.ToString())
                                        }
                                    })
                                    {
                                        // The symbol status comes from HasSymbols: null gives the
                                        // reindex message, false gives "no symbols", and true
                                        // picks the text by whether HasSource is true; the [view]
                                        // link appears only when HasSymbols is true.
                                        Visible = propertyValueOrDefault.GetValueOrDefault(false) && propertyValueOrDefault.HasValue
                                    }
                                })
                                {
                                    // The download URL URL-encodes each part, so feed "My Feed"
                                    // becomes "My+Feed" in /api/v2/package/My+Feed/Foo/1.2.0.
                                    Visible = isSymbolFeed
                                },
                                new PackageDetailsPage.DownloadInfo
                                {
                                    DownloadUrl = string.Format("/api/v2/package/{0}/{1}/{2}", HttpUtility.UrlEncode(this.FeedName), HttpUtility.UrlEncode(proGetFeedPackage.Id), HttpUtility.UrlEncode(proGetFeedPackage.Version.ToString())),
                                    DownloadCount = new int?(proGetFeedPackage.DownloadCount)
                                }
                            }
                        },
                        new Div
                        {
                            Style = "float: right; width: 77%;",
                            Controls = 
                            {
                                ctlInfoBox,
                                ctlNotLatestVersionContainer,
                                new SimpleHtml.P(proGetFeedPackage.Description),
                                new SimpleHtml.P(string.Format("To install {0} from the command line, run the following command:", proGetFeedPackage.Id)),
                                new Element("code")
                                {
                                    Class = "console",
                                    InnerText = ((this.Feed.FeedType_Code == FeedTypes.NuGet) ? "nuget.exe install " : "cinst ") + packageInstallArgs
                                },
                                new Div
                                {
                                    Controls = 
                                    {
                                        new SimpleHtml.P(string.Format("To install {0} from the Package Manager Console, run the following command:", proGetFeedPackage.Id)),
                                        new Element("code")
                                        {
                                            Class = "console",
                                            InnerText = "PM> Install-Package " + packageInstallArgs
                                        }
                                    },
                                    Visible = (this.Feed.FeedType_Code == FeedTypes.NuGet)
                                },
                                new Div(new Control[]
                                {
                                    new SimpleHtml.H2("Deployment Steps")
                                })
                                {
                                    // NuGet feeds show "nuget.exe install" and the Package Manager
                                    // Console block, other feed types show "cinst", and only
                                    // ProGetDeploy feeds show the Deployment Steps heading.
                                    Visible = (this.Feed.FeedType_Code == FeedTypes.ProGetDeploy)
                                },
                                new SimpleHtml.H2("Release Notes"),
                                new PackageDetailsPage.ReleaseNotes
                                {
                                    Package = proGetFeedPackage
                                },
                                new SimpleHtml.H2("Dependencies"),
                                new PackageDetailsPage.Dependencies
                                {
                                    Package = proGetFeedPackage,
                                    FeedName = this.FeedName
                                },
                                new SimpleHtml.H2("Project URL")
                                {
                                    Visible = !string.IsNullOrEmpty(proGetFeedPackage.ProjectUrl)
                                },
                                new SimpleHtml.P(new A(proGetFeedPackage.ProjectUrl)
                                {
                                    Href = PackageDetailsPage.GetWebUrlOrNull(proGetFeedPackage.ProjectUrl),
                                    Target = "_blank"
                                })
                                {
                                    // Project URL text is always shown when present, but the href
                                    // goes through GetWebUrlOrNull, so only absolute http or https
                                    // addresses get a link target.
                                    Visible = !string.IsNullOrEmpty(proGetFeedPackage.ProjectUrl)
                                },
                                new SimpleHtml.H2("Other Versions"),
                                new PackageDetailsPage.OtherVersions
                                {
                                    Package = proGetFeedPackage,
                                    FeedName = this.FeedName
                                }
                            }
                        },
                        new Div
                        {
                            Style = "clear: both;"
                        }
                    })
                });
                // Only the stable latest version gets this check, because a newer prerelease can
                // exist above it; versions that are not latest already show the server-side
                // warning.
                if (proGetFeedPackage.IsLatestVersion)
                {
                    base.MainContent.Add(new RenderJQueryDocReadyDelegator(delegate(HtmlTextWriter w)
                    {
                        // The doubled braces give a literal "{" in the emitted JavaScript, and
                        // each query value is percent-escaped so names containing & or spaces
                        // reach the handler intact.
                        w.WriteLine("$.post('{0}?feedName={1}&packageId={2}&packageVersion={3}', function(data) {{", new object[]
                        {
                            DynamicHttpHandling.GetProcessRequestDelegateUrl(new ProcessRequestDelegate(PackageDetailsPage.GetAbsoluteLatestPackageVersion)),
                            Uri.EscapeDataString(this.FeedName),
                            Uri.EscapeDataString(proGetFeedPackage.Id),
                            Uri.EscapeDataString(proGetFeedPackage.Version.ToString())
                        });
                        // ClientID is used because ASP.NET may rewrite the server ID
                        // "ctlNotLatestVersionContainer" in the rendered HTML.
                        w.WriteLine("$('#{0}').append(data);", new object[]
                        {
                            ctlNotLatestVersionContainer.ClientID
                        });
                        w.WriteLine("});");
                    }));
                }
            }
            else
            {
                // The delete dialog sets RedirectIfNotFound, so a package whose last version was
                // just removed sends the user back to the feed listing instead of this error.
                if (this.RedirectIfNotFound)
                {
                    // The return stops the not-found box from being built after the redirect has
                    // been issued.
                    this.Response.Redirect(BrowsePackagesPage.BuildUrl(this.FeedName, null));
                    return;
                }
                // The not-found box repeats the requested ID from the URL, not a name read from
                // the feed.
                this.Title = "Package Not Found";
                base.MainContent.Add(new InfoBox
                {
                    BoxType = InfoBox.InfoBoxTypes.Error,
                    Controls = 
                    {
                        new SimpleHtml.H2("Package Not Found"),
                        new SimpleHtml.P(string.Format("The {0} package was not found in this feed.", this.PackageId)),
                        new ButtonLink
                        {
                            InnerText = "Browse Feed",
                            Href = BrowsePackagesPage.BuildUrl(this.FeedName, null)
                        }
                    }
                });
            }
        }

        /// <summary>
        /// URL argument 1 after the feed name; it feeds BuildFilter and the delete dialog's return
        /// URL.
        /// </summary>
        [FeedPageBase.FeedUrlArgument(1)]
        public string PackageId
        {
            get;
            set;
        }

        /// <summary>
        /// Optional URL argument 2; when empty or absent, BuildFilter falls back to the
        /// latest-version flag.
        /// </summary>
        [FeedPageBase.FeedUrlArgument(2, IsOptional = true)]
        public string PackageVersion
        {
            get;
            set;
        }

        /// <summary>
        /// Read from the query string as a Y/N flag; BuildUrl sets it under the same name.
        /// </summary>
        [YNQueryStringArgument(IsOptional = true)]
        public bool RedirectIfNotFound
        {
            get;
            set;
        }

        /// <summary>
        /// Doubles single quotes for use inside a quoted filter literal, so "O'Brien" becomes
        /// 'O''Brien'; null passes through and formats as empty text.
        /// </summary>
        private static string EscapeFilterValue(string value)
        {
            return value == null ? null : value.Replace("'", "''");
        }

        private static string GetWebUrlOrNull(string url)
        {
            Uri uri;
            if (!string.IsNullOrEmpty(url) && Uri.TryCreate(url, UriKind.Absolute, out uri) && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps))
            {
                return url;
            }
            return null;
        }

        /// <summary>
        /// With PackageId "Foo" and no version this gives "(Id eq 'Foo') and IsLatestVersion"; with
        /// version "1.0" it gives "(Id eq 'Foo') and (Version eq '1.0')".
        /// </summary>
        private string BuildFilter(string latestVersionPropertyName)
        {
            string filter = string.Format("(Id eq '{0}') and ", EscapeFilterValue(this.PackageId));
            if (!string.IsNullOrEmpty(this.PackageVersion))
            {
                filter += string.Format("(Version eq '{0}')", EscapeFilterValue(this.PackageVersion));
            }
            else
            {
                filter += latestVersionPropertyName;
            }
            return filter;
        }

        /// <summary>
        /// The package version is appended through its ToString, so it reads as it does elsewhere
        /// on the page.
        /// </summary>
        private string GetPackageInstallArgs(ProGetFeedPackage package)
        {
            StringBuilder stringBuilder = new StringBuilder();
            stringBuilder.Append(package.Id);
            stringBuilder.Append(' ');
            stringBuilder.Append("-Version ");
            stringBuilder.Append(package.Version);
            stringBuilder.Append(' ');
            // A configured OData base URL is used as given, so it needs its own trailing slash
            // before the feed name is appended.
            string baseUrl = ProGetConfig.ODataBaseUrl;
            if (string.IsNullOrEmpty(baseUrl))
            {
                baseUrl = this.Context.Request.Url.GetLeftPart(UriPartial.Authority) + "/nuget/";
            }
            stringBuilder.Append("-Source ");
            stringBuilder.Append(baseUrl);
            // The feed name is URI-escaped here, so a space becomes %20 in the -Source argument.
            stringBuilder.Append(Uri.EscapeUriString(this.FeedName));
            return stringBuilder.ToString();
        }

        /// <summary>
        /// Called by the page's jQuery post when the viewed version is the stable latest; it writes
        /// a warning fragment only if a strictly newer version exists.
        /// </summary>
        [WriteExceptionsAsText]
        private static void GetAbsoluteLatestPackageVersion(HttpContext context)
        {
            string feedName = context.Request.QueryString["feedName"];
            string packageId = context.Request.QueryString["packageId"];
            string packageVersion = context.Request.QueryString["packageVersion"];
            // All three query values are required, and a missing one ends the request with an
            // ArgumentException.
            if (string.IsNullOrEmpty(feedName))
            {
                throw new ArgumentException("Feed name is required.");
            }
            if (string.IsNullOrEmpty(packageId))
            {
                throw new ArgumentException("Package ID is required.");
            }
            if (string.IsNullOrEmpty(packageVersion))
            {
                throw new ArgumentException("Current package version is required.");
            }
            PackageContext feedPackageContext = PackageContext.GetFeedPackageContext(feedName);
            // The feed is resolved from the posted name, so the ViewFeed check applies to that
            // feed and not to the page's URL.
            if (!WebUserContext.IsAuthorizedForTask(SecuredTask.Feeds_ViewFeed, new int?(feedPackageContext.FeedId)))
            {
                throw new SecurityException();
            }
            Privobex.NuGet.SemanticVersion currentParsedVersion = new Privobex.NuGet.SemanticVersion(packageVersion);
            Privobex.NuGet.Packages.PackageQueryOptions queryOptions = new Privobex.NuGet.Packages.PackageQueryOptions();
            // The filter limits the query to this ID's absolute-latest entry; the version
            // comparison below then decides whether it is newer than the posted version.
            queryOptions.Filter = string.Format("(Id eq '{0}') and IsAbsoluteLatestVersion", EscapeFilterValue(packageId));
            // Only versions strictly greater than the current one remain, highest first; so if
            // 2.0.0-beta is absolute latest and 1.5.0 is viewed, 2.0.0-beta is picked.
            var newerVersions = from p in feedPackageContext.Query(queryOptions)
                                select p.Version into v
                                where v > currentParsedVersion
                                orderby v descending
                                select v;
            Privobex.NuGet.SemanticVersion semanticVersion = newerVersions.FirstOrDefault<Privobex.NuGet.SemanticVersion>();
            // When nothing is newer, the response body stays empty and the client appends nothing.
            context.Response.ContentType = "text/html";
            if (semanticVersion != null)
            {
                // Same wording as the page's own warning, but the link points at the specific
                // newer version instead of the unversioned latest URL.
                new InfoBox
                {
                    BoxType = InfoBox.InfoBoxTypes.Warning,
                    Controls = 
                    {
                        new LiteralControl("This is not the "),
                        new HyperLink
                        {
                            Text = "latest version",
                            NavigateUrl = PackageDetailsPage.BuildUrl(feedName, packageId, semanticVersion.ToString(), false)
                        },
                        new HtmlEncodedLiteral(" of " + packageId + " available.")
                    }
                }.RenderControl(new HtmlTextWriter(context.Response.Output));
            }
        }

        /// <summary>
        /// Called by the OtherVersions control's script; it returns a list of every version of the
        /// package, with the current one in bold.
        /// </summary>
        [WriteExceptionsAsText]
        private static void GetOtherPackageVersions(HttpContext context)
        {
            string feedName = context.Request.QueryString["feedName"];
            string packageId = context.Request.QueryString["packageId"];
            string packageVersion = context.Request.QueryString["packageVersion"];
            if (string.IsNullOrEmpty(feedName))
            {
                throw new ArgumentException("Feed name is required.");
            }
            if (string.IsNullOrEmpty(packageId))
            {
                throw new ArgumentException("Package ID is required.");
            }
            if (string.IsNullOrEmpty(packageVersion))
            {
                throw new ArgumentException("Current package version is required.");
            }
            PackageContext feedPackageContext = PackageContext.GetFeedPackageContext(feedName);
            if (!WebUserContext.IsAuthorizedForTask(SecuredTask.Feeds_ViewFeed, new int?(feedPackageContext.FeedId)))
            {
                throw new SecurityException();
            }
            Privobex.NuGet.SemanticVersion currentParsedVersion = new Privobex.NuGet.SemanticVersion(packageVersion);
            PackageQueryOptions queryOptions = new PackageQueryOptions();
            // The filter matches every version of the ID, so the posted version itself also
            // appears in the list.
            queryOptions.Filter = string.Format("Id eq '{0}'", EscapeFilterValue(packageId));
            queryOptions.OrderBy = "Version desc";
            // The sort is repeated in memory by Version descending, so the list order does not
            // depend on the query's own OrderBy.
            List<ProGetFeedPackage> source = (from p in feedPackageContext.Query(queryOptions)
                                              orderby p.Version descending
                                              select p).ToList<ProGetFeedPackage>();
            context.Response.ContentType = "text/html";
            HtmlTextWriter htmlTextWriter = new HtmlTextWriter(context.Response.Output);
            if (source.Any<ProGetFeedPackage>())
            {
                // The current version is shown bold without a link; every other version links to
                // its own details URL. With hidden set, the item gets display:none until the
                // show-more link is clicked.
                Func<ProGetFeedPackage, bool, string> formatVersion = delegate(ProGetFeedPackage pkg, bool hidden)
                {
                    if (pkg.Version == currentParsedVersion)
                    {
                        return string.Format("<li{0}><b>{1}</b></li>", hidden ? " style=\"display: none\"" : "", HttpUtility.HtmlEncode(pkg.Version.ToString()));
                    }
                    return string.Format("<li{0}><a href=\"{1}\">{2}</a></li>", hidden ? " style=\"display: none\"" : "", PackageDetailsPage.BuildUrl(feedName, packageId, pkg.Version.ToString(), false), HttpUtility.HtmlEncode(pkg.Version.ToString()));
                };
                htmlTextWriter.Write("<ul id=\"other-versions\">");
                // Up to five versions are visible; with eight versions, five show, then a [show
                // more] item, then three hidden items.
                foreach (ProGetFeedPackage package in source.Take(5))
                {
                    htmlTextWriter.Write(formatVersion(package, false));
                }
                if (source.Count > 5)
                {
                    htmlTextWriter.Write("<li><em><a id=\"show-more-versions\" href=\"#\">[show more]</a></em></li>");
                    foreach (ProGetFeedPackage package in source.Skip(5))
                    {
                        htmlTextWriter.Write(formatVersion(package, true));
                    }
                }
                htmlTextWriter.Write("</ul>");
                // The script is written only when hidden items exist, and the return ends the
                // handler right after it.
                if (source.Count > 5)
                {
                    htmlTextWriter.Write("<script type=\"text/javascript\">");
                    // Clicking shows every item, hides the [show more] item (anchor, then em, then
                    // li), and returns false so the "#" href does not navigate. The ids
                    // other-versions and show-more-versions are fixed strings, so they assume one
                    // such list per page.
                    htmlTextWriter.Write("$('#show-more-versions').click(function() { $('#other-versions li').show(); $(this).parent().parent().hide(); return false; });");
                    htmlTextWriter.Write("</script>");
                    return;
                }
            }
            else
            {
                // The current version is part of the query, so this text appears only when the
                // query finds no versions of the ID at all.
                htmlTextWriter.Write("<p><em>There are no other versions.</em></p>");
            }
        }

        /// <summary>
        /// An img that always carries the nuget-icon class and falls back to a default image when
        /// Src is blank at pre-render, including the null that GetWebUrlOrNull returns.
        /// </summary>
        private sealed class PackageIcon : SimpleHtml.Img
        {
            private const string DefaultImageUrl = "/resources/images/layout/default-package-icon.png";

            public PackageIcon()
            {
                base.Class = "nuget-icon";
                // The check waits for PreRender because Src is assigned in an object initializer
                // after this constructor runs.
                this.PreRender += delegate(object s, EventArgs e)
                {
                    if (string.IsNullOrWhiteSpace(base.Src))
                    {
                        base.Src = "/resources/images/layout/default-package-icon.png";
                    }
                };
            }
        }

        /// <summary>
        /// Shows the download count and, when a URL is set, a Download button.
        /// </summary>
        private sealed class DownloadInfo : SimpleHtml.Div
        {
            public string DownloadUrl
            {
                get;
                set;
            }

            public int? DownloadCount
            {
                get;
                set;
            }

            protected override void CreateChildControls()
            {
                // A count of 1234567 renders as "1,234,567"; a null count renders as "N/A".
                this.Controls.Add(new Control[]
                {
                    new SimpleHtml.H2("Download Count"),
                    new SimpleHtml.P(this.DownloadCount.HasValue ? this.DownloadCount.Value.ToString("#,##0") : "N/A")
                });
                // With no URL, only the count is shown.
                if (this.DownloadUrl == null)
                {
                    return;
                }
                this.Controls.Add(new ButtonLink
                {
                    Href = this.DownloadUrl,
                    InnerText = "Download"
                });
            }
        }

        /// <summary>
        /// Renders each release-notes line as its own paragraph, or a placeholder sentence when the
        /// notes are empty or whitespace.
        /// </summary>
        private sealed class ReleaseNotes : SimpleHtml.Div
        {
            public ProGetFeedPackage Package
            {
                get;
                set;
            }

            protected override void CreateChildControls()
            {
                // The placeholder is added as a formatted literal, so the package ID and version
                // go into the markup as they are.
                if (string.IsNullOrWhiteSpace(this.Package.ReleaseNotes))
                {
                    this.Controls.AddLiteral("<p><em>{0} {1} does not have any release notes.</em></p>", new object[]
                    {
                        this.Package.Id,
                        this.Package.Version
                    });
                    return;
                }
                // Splitting on an optional CR followed by LF turns "Fixed A\r\nFixed B" into two
                // paragraphs; blank lines become empty paragraphs.
                string[] array = Regex.Split(this.Package.ReleaseNotes, "\\r?\\n");
                this.Controls.AddRange(from note in array
                                       select new SimpleHtml.P(note));
            }
        }

        /// <summary>
        /// Lists dependencies in a table with the package ID, version range and target framework,
        /// or a placeholder when there are none.
        /// </summary>
        private sealed class Dependencies : SimpleHtml.Div
        {
            public Privobex.NuGet.Packages.NuGetPackage Package
            {
                get;
                set;
            }

            public string FeedName
            {
                get;
                set;
            }

            protected override void CreateChildControls()
            {
                if (!this.Package.Dependencies.Any<PackageDependency>())
                {
                    this.Controls.AddLiteral("<p><em>{0} {1} does not have any dependencies.</em></p>", new object[]
                    {
                        this.Package.Id,
                        this.Package.Version
                    });
                    return;
                }
                StyledTable styledTable = new StyledTable();
                styledTable.AddHeaderRow().AddHeaderCell("Package Id").AddHeaderCell("Version Range")
                    .AddHeaderCell("Framework");
                foreach (PackageDependency dependency in this.Package.Dependencies)
                {
                    styledTable.AddRow().AddCell(new Control[]
                    {
                        new HyperLink
                        {
                            // Each dependency links to its own details page with no version, so
                            // the link opens that package's latest version.
                            NavigateUrl = PackageDetailsPage.BuildUrl(this.FeedName, dependency.PackageId, null, false),
                            Text = dependency.PackageId
                        }
                    }).AddCell(string.Format("({0})", dependency.VersionRange)).AddCell(PrivobexLib.Util.CoalesceStr(dependency.TargetFramework, "any"));
                }
                this.Controls.Add(styledTable);
            }
        }

        /// <summary>
        /// Adds an empty placeholder div and a document-ready script that posts the package's feed,
        /// ID and version to GetOtherPackageVersions and appends the returned HTML.
        /// </summary>
        private sealed class OtherVersions : SimpleHtml.Div
        {
            public Privobex.NuGet.Packages.NuGetPackage Package
            {
                get;
                set;
            }

            public string FeedName
            {
                get;
                set;
            }

            protected override void CreateChildControls()
            {
                Div ctlOtherVersionsContainer = new Div
                {
                    ID = "ctlOtherVersionsContainer"
                };
                this.Controls.Add(new Control[]
                {
                    ctlOtherVersionsContainer,
                    new RenderJQueryDocReadyDelegator(delegate(HtmlTextWriter w)
                    {
                        // Same pattern as the latest-version check: escaped query values, a
                        // literal brace from "{{", and the response appended into the container
                        // found by its ClientID.
                        w.WriteLine("$.post('{0}?feedName={1}&packageId={2}&packageVersion={3}', function(data) {{", new object[]
                        {
                            DynamicHttpHandling.GetProcessRequestDelegateUrl(new ProcessRequestDelegate(PackageDetailsPage.GetOtherPackageVersions)),
                            Uri.EscapeDataString(this.FeedName),
                            Uri.EscapeDataString(this.Package.Id),
                            Uri.EscapeDataString(this.Package.Version.ToString())
                        });
                        w.WriteLine("$('#{0}').append(data);", new object[]
                        {
                            ctlOtherVersionsContainer.ClientID
                        });
                        w.WriteLine("});");
                    })
                });
            }
        }
    }
}

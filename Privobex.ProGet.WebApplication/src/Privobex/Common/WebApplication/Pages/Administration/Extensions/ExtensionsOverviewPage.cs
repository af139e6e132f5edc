/*
 * Renders the extensions administration page. Installed extensions, minus the two core ones, are
 * handed to a client-side Knockout entry point as initial data. The script can then call the
 * GetExtensionsAsync Ajax method, which merges them with the gallery listing from the update feed.
 * Both paths build ExtensionJsonData objects, whose lowercase property names are the fields the
 * client receives. Gallery and installed entries are matched by name, ignoring case and spaces,
 * through ExtensionNameComparer. When the gallery cannot be reached, the method returns an object
 * carrying only an error message instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Web;
using System.Web.UI;
using Privobex.Extensibility;
using Privobex.IO;
using Privobex.ProGet;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Web;
using Privobex.Web.ClientResources;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.Handlers;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.Common.WebApplication.Pages.Administration.Extensions
{
    [SecuredTaskRequired(SecuredTask.ManageServerSettings)]
    [CanonicalUrl("/administration/extensions")]
    [PageTitle("Extensions")]
    internal sealed class ExtensionsOverviewPage : SharedSimplePage
    {
        /// <summary>
        /// Extensions with exactly these names are hidden from both lists. The check uses the
        /// default Contains, which is case-sensitive.
        /// </summary>
        private static readonly string[] CoreExtensionNames = new[] { "ProGetCore", "ProGetCoreEx" };
        /// <summary>
        /// Gallery entries whose MinimumProductVersion is below 1.0 are left out of the available
        /// list.
        /// </summary>
        private static readonly Version MinimumProductVersion = new Version(1, 0);
        private static readonly OtterDenProduct OtterDenProduct = OtterDenProduct.ProGet;
        private static readonly string ProductLogoUrl = "/Resources/Images/Layout/logo.svg";
        private static readonly string ProductCode = "PG";

        private static string ExtensionsUrl => ProGetConfig.Extensions.UpdateFeedUrl;

        public static string BuildUrl() => HttpArgumentProvider.BuildUrl<ExtensionsOverviewPage>();

        protected override void CreateChildControls()
        {
            // The initial render passes null for the gallery entry, so latestVersion stays null
            // and updateAvailable stays false until the Ajax call returns.
            var installedExtensions = GetExtensions()
                .Where(e => !CoreExtensionNames.Contains(e.Name))
                .OrderBy(e => e.Name)
                .Select(e => new ExtensionJsonData(null, e))
                .ToList();

            // The stylesheet path is derived from this type's full name by
            // GetSideBySideStyleSheetResource in SharedSimplePage.
            this.MainContent.Add(
                new Banner(
                    new BannerSection(
                        new Breadcrumb()
                        {
                            { "Administration", AdminOverviewBuildUrl() }
                        },
                        new H1(this.Title)
                    )
                ),
                new ContentContainer(
                    new KnockoutContainer(this)
                    {
                        EntryPoint = "ExtensionsOverviewPage.Init",
                        GetInputArguments = c => new
                        {
                            getAjaxUrl = Ajax.GetUrl(new Func<Task<object>>(GetExtensionsAsync)),
                            controlId = c.ID,
                            installedExtensions = installedExtensions,
                            productCode = ProductCode,
                            productLogoUrl = ProductLogoUrl
                        },
                        AdditionalDependencies = {
                            this.GetSideBySideStyleSheetResource(),
                            PrivobexLibWebCR.knockout_modal,
                            new JavascriptResource("/resources/Scripts/urls.js")
                        }
                    },
                    new TitledContainer("Create Your Own Extension", new P(
                        "Check out the ",
                        new A("https://docs.example/support/tutorials/proget/compile-and-deploy-a-custom-proget-extension", "Extending ProGet") {
                            Target = "_blank"
                        },
                        " tutorial to learn how to extend ProGet and add your own Package Stores, Package Filters, and more."
                    ))
                )
            );
        }

        [AjaxMethod]
        public static async Task<object> GetExtensionsAsync()
        {
            try
            {
                var client = new OtterDenClient(
                    ExtensionsUrl,
                    OtterDenProduct,
                    typeof(ExtensionsOverviewPage).Assembly.GetName().Version
                );

                // Installed names are collected with the same space-insensitive comparer and used
                // to drop gallery entries that are already installed. For example, an installed
                // "My Ext" hides a gallery "MyExt".
                var installedExtensions = new HashSet<string>(
                    GetExtensions().Where(e => !CoreExtensionNames.Contains(e.Name)).Select(e => e.Name),
                    ExtensionNameComparer.IgnoreSpaces
                );

                var availableExtensions = (IEnumerable<OtterDenExtension>)await client.GetExtensionsAsync();
                // ToDictionary throws if two gallery names are equal under the comparer. That
                // exception lands in the catch below and is reported as a gallery error.
                var availableExtensionDict = availableExtensions.ToDictionary(e => e.Name, ExtensionNameComparer.IgnoreSpaces);

                // The installed list is read again and each entry is paired with its gallery
                // match, if any, so the match can supply latestVersion and updateAvailable. On
                // success, error is set to null so the field is always present.
                return new
                {
                    installedExtensions = GetExtensions()
                        .Where(e => !CoreExtensionNames.Contains(e.Name))
                        .OrderBy(e => e.Name)
                        .Select(e => new ExtensionJsonData(availableExtensionDict.GetValueOrDefault(e.Name), e)),
                    availableExtensions = availableExtensionDict
                        .Values
                        .Where(e => !installedExtensions.Contains(e.Name))
                        .Where(e => e.MinimumProductVersion >= MinimumProductVersion)
                        .OrderBy(e => e.Name)
                        .Select(e => new ExtensionJsonData(e, null)),
                    error = (string)null
                };
            }
            catch (Exception ex)
            {
                // Only the exception message is returned, with no installed or available lists
                // alongside it.
                return new { error = "There was an error contacting the extension gallery: " + ex.Message };
            }
        }

        private sealed class ExtensionJsonData
        {
            public ExtensionJsonData(OtterDenExtension available, PrivobexExtension installed)
            {
                this.name = installed?.Name ?? available?.Name ?? PathEx.GetFileName(installed?.Path ?? "(unknown)");
                // With no gallery entry, the installed name is used with spaces stripped. For
                // example, "My Ext" becomes "MyExt", which matches how ExtensionNameComparer
                // treats names.
                this.denName = available?.Name ?? installed?.Name?.Replace(" ", "");
                this.icon = installed?.IconUrl ?? available?.IconUrl;

                this.latestVersion = available?.Version?.ToString();
                // The description falls back from the installed text to the gallery text, and
                // finally to the first load exception's message, so an extension that failed to
                // load can show why.
                this.description = AH.CoalesceString(installed?.Description, available?.Description, installed?.LoadResult?.LoadExceptions?.FirstOrDefault()?.Message);
                if (installed != null)
                {
                    if (installed.Assembly != null)
                    {
                        this.installedVersion = installed.Assembly.GetName().Version.ToString(3);
                        if (available != null)
                            this.updateAvailable = available.Version > installed.Assembly.GetName().Version;
                    }

                    // loaded stays false when the installed extension has no load result.
                    if (installed.LoadResult != null)
                    {
                        this.loaded = installed.LoadResult.Loaded;
                    }
                }
            }

            public string name { get; }
            public string denName { get; }
            public string icon { get; }

            public string installedVersion { get; }
            public string latestVersion { get; }
            public bool updateAvailable { get; }
            public bool loaded { get; }
            public string description { get; }
        }

        /// <summary>
        /// Equals and GetHashCode both strip spaces and ignore case, which keeps them consistent
        /// for the HashSet and Dictionary built above.
        /// </summary>
        private sealed class ExtensionNameComparer : IEqualityComparer<string>
        {
            public static IEqualityComparer<string> IgnoreSpaces = new ExtensionNameComparer();

            public bool Equals(string x, string y) => StringComparer.OrdinalIgnoreCase.Equals(x?.Replace(" ", ""), y?.Replace(" ", ""));

            public int GetHashCode(string obj) => StringComparer.OrdinalIgnoreCase.GetHashCode(obj?.Replace(" ", ""));
        }
    }
}

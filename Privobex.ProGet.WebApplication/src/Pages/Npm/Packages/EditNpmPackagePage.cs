/*
 * Lets a user edit which npm dist-tags point at one version of a package in a feed. On load it
 * resolves the package name to its database id and pre-selects the tags now on that version. On
 * save it writes the new tag set in one transaction, then closes the modal and refreshes its
 * parent. Errors while saving are shown inline and keep the modal open.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Privobex.Data;
using Privobex.ProGet.Data;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Feeds.Npm;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Npm.Packages
{
    [CanonicalUrl("/npm-packages/edit-package")]
    [ModalPage(Width = 640, Height = 480)]
    [PageTitle("Edit npm Package")]
    [SecuredTaskRequired(ProGetSecuredTask.ManageFeedPackage)]
    internal sealed class EditNpmPackagePage : ProGetSimplePage, IScopedByFeed
    {
        [QueryStringArgument]
        public int FeedId { get; set; }
        [QueryStringArgument]
        public string PackageName { get; set; }
        [QueryStringArgument]
        public string PackageVersion { get; set; }

        int? IScopedByFeed.FeedId => this.FeedId;

        public static string BuildUrl(int feedId, string packageName, string packageVersion)
        {
            return HttpArgumentProvider.BuildUrl<EditNpmPackagePage>(
                Arg("FeedId", feedId),
                Arg("PackageName", packageName),
                Arg("PackageVersion", packageVersion)
            );
        }

        protected override void CreateChildControls()
        {
            var txtTags = new TagTextBox { AllowTagCreation = true };

            // The name is split into scope and bare name because the version lookup takes them as
            // separate arguments.
            var npmId = NpmPackageId.Parse(this.PackageName);

            var packageNames = DB.FeedPackageVersions_GetPackageVersions(this.FeedId, null, "npm", npmId.Scope, npmId.Name);
            // When no versions exist for that name in this feed, the page answers 404 rather than
            // rendering.
            if (packageNames.Count == 0)
                throw new HttpException(404, "Package not found.");

            // The first row supplies the PackageName_Id used by every tag read and write below.
            var packageNameId = packageNames[0].PackageName_Id;
            var existingTags = DB.Npm_GetPackageTags(this.FeedId, packageNames[0].PackageName_Id);
            // Only tags whose version equals this page's version are kept. For example, viewing
            // 1.2.0 with latest→1.2.0 and beta→1.3.0 keeps just latest.
            var tags = existingTags.Where(t => t.Tag_Version == this.PackageVersion).Select(t => t.Tag_Name).ToList();
            txtTags.SelectedTags.AddRange(tags);

            var ctlError = new InfoBox(InfoBoxType.Error) { Visible = false };

            var btnSave = new PostBackButtonLink("Save", () =>
            {
                try
                {
                    using var context = new DB.Context();
                    context.BeginTransaction();
                    // Every selected tag is pointed at this version, including tags that already
                    // pointed there.
                    foreach (var tag in txtTags.SelectedTags)
                        context.Npm_SetTagVersion(this.FeedId, packageNameId, tag, this.PackageVersion, null);

                    // Where is lazy, so it is evaluated here against the edited selection. A tag
                    // that was on this version but is no longer selected gets its version set to
                    // null.
                    var removedTags = tags.Where(t => !txtTags.SelectedTags.Contains(t));
                    foreach (var tag in removedTags)
                        context.Npm_SetTagVersion(this.FeedId, packageNameId, tag, null, null);

                    context.CommitTransaction();
                }
                catch (Exception ex)
                {
                    ctlError.Controls.Add(new LiteralHtml("There was an error saving the tags: " + ex.Message, encoded: true));
                    ctlError.Visible = true;
                    return;
                }

                this.CloseModalWindow(refreshParent: true);
            });

            AhControls.Add(
                this.MainContent,
                ctlError,
                new SlimFormField("Package name:", this.PackageName),
                new SlimFormField("Package version:", this.PackageVersion),
                new SlimFormField("Tags:", txtTags),
                new ActionButtonContainer(
                    btnSave,
                    new CloseModalButtonLink()
                )
            );
        }
    }
}

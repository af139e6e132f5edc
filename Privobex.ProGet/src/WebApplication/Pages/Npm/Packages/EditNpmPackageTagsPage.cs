/*
 * A modal that edits which npm dist-tags point at one version of a package in a feed. It parses
 * the package name into a scope and a name, looks up the package's versions to get its name id,
 * and preselects the tags currently pointing at the requested version. On save, it assigns every
 * selected tag to this version and clears the deselected ones inside one transaction. Any
 * exception is shown in an error box and leaves the modal open.
 */
using System;
using System.Linq;
using Privobex.ProGet.Data;
using Privobex.ProGet.Feeds.Npm;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.Layout;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

#nullable enable

namespace Privobex.ProGet.WebApplication.Pages.Npm.Packages;

using Web = Privobex.Web;

[ModalPage(Width = 640, Height = 480)]
[PageTitle("Edit npm Package")]
[CanonicalUrl("/npm-packages/edit-package")]
[SecuredTaskRequired(ProGetSecuredTask.FeedListAll)]
internal sealed class EditNpmPackageTagsPage : ProGetSimplePage, IScopedByFeed
{
    [QueryStringArgument]
    public int FeedId { get; set; }
    [QueryStringArgument]
    public string? PackageName { get; set; }
    [QueryStringArgument]
    public string? PackageVersion { get; set; }
    /// <summary>
    /// The explicit interface member exposes the required int FeedId as nullable for feed-scoped
    /// checks.
    /// </summary>
    int? IScopedByFeed.FeedId => this.FeedId;

    public static string BuildUrl(int feedId, string packageName, string packageVersion) => HttpArgumentProvider.BuildUrl<EditNpmPackageTagsPage>(Arg(nameof(FeedId), feedId), Arg(nameof(PackageName), packageName), Arg(nameof(PackageVersion), packageVersion));

    protected override void CreateChildControls()
    {
        var ctlTags = new TagTextBox
        {
            AllowTagCreation = true
        };

        // PackageName holds the full npm id, which is parsed into Scope and Name for the lookup.
        var packageId = NpmPackageId.Parse(this.PackageName);
        var results = DB.FeedPackageVersions_GetPackageVersions(this.FeedId, null, "npm", packageId.Scope, packageId.Name);
        // A package with no versions in this feed is treated as not found.
        if (results.Count == 0)
            throw new HttpException(404, "Package not found.");

        // The name id is taken from the first returned row and is reused by the save handler.
        var nameId = results[0].PackageName_Id;

        var existingTags = DB.Npm_GetPackageTags(this.FeedId, results[0].PackageName_Id, isPrerelease: null, isDeprecated: null);
        // Only tags whose Tag_Version equals the requested version are preselected; tags on other
        // versions are not shown.
        var tags = existingTags.Where(t => t.Tag_Version == this.PackageVersion).Select(t => t.Tag_Name).ToList();
        ctlTags.SelectedTags.AddRange(tags);
        var ctlError = new InfoBox(InfoBoxType.Error)
        {
            Visible = false
        };

        var saveButton = new Web.Controls.ButtonLinks.PostBackButtonLink("Save", () =>
        {
            try
            {
                using (var context = new DB.Context())
                {
                    // Assigning and clearing tags in one transaction keeps a save from committing
                    // only part of the changes.
                    context.BeginTransaction();

                    foreach (string tag in ctlTags.SelectedTags)
                        context.Npm_SetTagVersion(this.FeedId, nameId, tag, this.PackageVersion);

                    // Tags that pointed at this version but were deselected get a null version.
                    // For example, with existing tags [latest, beta] and a selection of [latest,
                    // next], the handler sets latest and next, then clears beta.
                    foreach (var tag in tags.Where(t => !ctlTags.SelectedTags.Contains(t)))
                        context.Npm_SetTagVersion(this.FeedId, nameId, tag, null);

                    context.CommitTransaction();
                }
            }
            catch (Exception ex)
            {
                // The exception message is appended to the error box, and the early return keeps
                // the modal open.
                ctlError.Controls.Add(new LiteralHtml("There was an error saving the tags: " + ex.Message, true));
                ctlError.Visible = true;
                return;
            }

            this.CloseModalWindow();
        });

        this.MainContent.Add(
            ctlError,
            new SlimFormField("Package name:", this.PackageName),
            new SlimFormField("Package version:", this.PackageVersion),
            new SlimFormField("Tags:", ctlTags),
            new ActionButtonContainer(
                saveButton,
                new Web.Controls.ButtonLinks.CloseModalButtonLink()
            )
        );
    }
}

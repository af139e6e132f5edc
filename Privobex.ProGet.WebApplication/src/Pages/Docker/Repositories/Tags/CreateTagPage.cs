/*
 * Shows a modal form that puts a tag on an existing image in a local Docker repository. It loads
 * the repository and rejects it unless the repository is local and the user may manage the feed's
 * configuration. It then reads the repository's images and tags to build the form. The image field
 * takes either an existing tag name or the start of an image's digest hash. One local resolver
 * turns that value into an image id, both for validation and when the button is clicked. The click
 * handler opens a new feed instance and sets the tag.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Privobex.ProGet.Feeds.Docker;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using static Privobex.ProGet.Data.DB;

namespace Privobex.ProGet.WebApplication.Pages.Docker.Repositories.Tags
{
    [ModalPage, PageTitle("Create Tag"), CanonicalUrl("/docker-pages/tags/create")]
    internal sealed class CreateTagPage : ProGetSimplePage, IPrivilegesValidator
    {
        [QueryStringArgument]
        public int RepositoryId { get; set; }
        [QueryStringArgument(IsOptional = true)]
        public string Target { get; set; }

        /// <summary>
        /// Target is optional; when given, it pre-fills the image field.
        /// </summary>
        public static string BuildUrl(int repositoryId, string target = null)
        {
            return HttpArgumentProvider.BuildUrl<CreateTagPage>(
                Arg(nameof(RepositoryId), repositoryId),
                Arg(nameof(Target), target)
            );
        }

        protected override async Task CreateChildControlsAsync()
        {
            var repository = DockerImages_GetRepository(this.RepositoryId);
            // A missing repository, a remote repository, or a user without ManageFeedConfiguration
            // on its feed each close the modal before any form is built.
            if (repository == null || !repository.IsLocal || !UserContext.Current.CanPerformTask(new ScopedTask(ProGetSecuredTask.ManageFeedConfiguration, repository.Feed_Id)))
            {
                this.CloseModalWindow();
                return;
            }

            // This feed is disposed when the method returns, so the click handler opens its own.
            using var feed = DockerFeed.GetDockerFeed(repository.Feed_Id);

            var images = await feed.GetRepositoryImagesAsync(repository.Repository_Name);
            // An empty repository gets an error box and no form.
            if (images.Count == 0)
            {
                this.MainContent.Add(
                    InfoBox.Error(
                        "No images have been added to this repository, so there's nothing to tag."
                    )
                );
                return;
            }

            var canOverwrite = UserContext.Current.CanPerformTask(new ScopedTask(ProGetSecuredTask.OverwriteImages, repository.Feed_Id));

            var allTags = await feed.GetRepositoryTagsAsync(repository.Repository_Name, false);
            // Autocomplete suggestions for the image field: the first 12 characters of each
            // image's digest hash, with duplicates differing only by case removed.
            var allTagNames = images.Select(i => DockerDigest.Parse(i.Image_Digest).ToHashString()[..12]).Distinct(StringComparer.OrdinalIgnoreCase);

            AhCheckboxInput chkOverwrite;
            AhTextInput txtTag;
            AhTextInput txtTarget;
            AhTextArea txtComments;

            async Task createTagAsync()
            {
                if (GetTargetImageId(txtTarget.Value).Id is { } imageId)
                {
                    using var feed = DockerFeed.GetDockerFeed(repository.Feed_Id);
                    // Overwrite needs both the checkbox and the OverwriteImages privilege, so a
                    // checked but hidden checkbox cannot overwrite.
                    await feed.SetTagAsync(imageId, txtTag.Value, txtComments.Value, chkOverwrite.Checked && canOverwrite);
                    this.CloseModalWindow();
                }
            }

            ValidationResults validateTag(string v)
            {
                // The duplicate check ignores case, so "Latest" collides with an existing "latest"
                // unless Overwrite is checked. After that, strict versioning only allows permitted
                // informational tags or strict semver names.
                if (!chkOverwrite.Checked && allTags.Any(t => t.Tag_Name.Equals(v, StringComparison.OrdinalIgnoreCase)))
                    return new ValidationResults(false, "Tag already exists; check the \"Overwrite\" option if available");

                if (!feed.EnableStrictVersioning)
                    return true;

                if (feed.PermittedInformationalTags.Contains(v, StringComparer.OrdinalIgnoreCase))
                    return true;

                if (DockerTag.Create(v, true).IsStrict)
                    return true;

                return new ValidationResults(false, "Tag is not semver2 or a permitted informational tag.");
            }

            ValidationResults validateTarget(string v)
            {
                var error = GetTargetImageId(v).Message;
                if (error == null)
                    return true;

                return new ValidationResults(false, error);
            }

            (int? Id, string Message) GetTargetImageId(string value)
            {
                var match = allTags.FirstOrDefault(t => t.Tag_Name.Equals(value, StringComparison.OrdinalIgnoreCase));
                if (match != null)
                    return (match.DockerImage_Id, null);

                if (images.Count == 0)
                    return (null, "no images in this repository");

                var groups = images
                    .GroupBy(i => NumberOfMatchingCharacters(DockerDigest.Parse(i.Image_Digest), value))
                    .OrderByDescending(g => g.Key)
                    .FirstOrDefault();

                var matchingImages = groups?.ToList();
                if (matchingImages?.Count == 1)
                    return (matchingImages[0].DockerImage_Id, null);
                else if (matchingImages?.Count is null or 0)
                    return (null, "invalid tag or id");
                else
                    return (null, "ambiguous match; add more characters to the id");
            }

            // Length of the common prefix, ignoring case, compared over the shorter of the two
            // strings; for example, hash "3f9a…" and id "3F9c" gives 3.
            static int NumberOfMatchingCharacters(DockerDigest digest, string id)
            { 
                string hash = digest.ToHashString();
                int count = Math.Min(id.Length, hash.Length);
                for (int i = 0; i < count; i++)
                {
                    if (char.ToLowerInvariant(hash[i]) != char.ToLowerInvariant(id[i]))
                        return i;
                }
                return count;
            }

            // The local functions above capture these variables and run only later, during
            // validation and the click, by which time the controls are assigned.
            chkOverwrite = new AhCheckboxInput
            {
                LabelText = "Overwrite existing tag if it already exists"
            };

            txtTag = new AhTextInput
            {
                Required = true,
                AutoCompleteValues = feed.PermittedInformationalTags,
                ServerValidate = validateTag
            };

            // The suggestions combine existing tag names with the short hashes built earlier.
            txtTarget = new AhTextInput
            {
                Value = this.Target,
                AutoCompleteValues = allTags.Select(t => t.Tag_Name).Concat(allTagNames),
                Placeholder = "tag or id",
                Required = true,
                ServerValidate = validateTarget
            };

            txtComments = new AhTextArea
            {
                Placeholder = "none",
                Rows = 3,
            };

            // The semver note shows only when strict versioning is on, and the Overwrite row is
            // hidden from users without the overwrite privilege.
            this.MainContent.Add(
                new InfoBox("Note that Tags must be semver2-compliant or a permitted informational tag.")
                {
                    Visible = feed.EnableStrictVersioning
                },
                new SlimFormField("Repository:", repository.Repository_Name),
                new SlimFormField("Tag:", txtTag),
                new SlimFormField("Image:", txtTarget),
                new SlimFormField("Overwrite:", chkOverwrite) { Visible = canOverwrite },
                new ActionButtonContainer(
                    new PostBackButtonLink { InnerText = "Create Tag", ClickAsync = createTagAsync },
                    new CloseModalButtonLink()
                )
            );
        }

        /// <summary>
        /// Left empty; the access checks for this page are done in CreateChildControlsAsync.
        /// </summary>
        void IPrivilegesValidator.ValidatePrivileges()
        {
        }
    }
}

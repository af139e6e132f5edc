/*
 * Shows a modal form that either creates a tag in a Docker repository or, when a Tag argument is
 * given, points that existing tag at a different image. The target box accepts a tag name or any
 * prefix of an image hash. getMatchResult turns that input into a digest, first by exact tag name
 * and otherwise by the image whose hash shares the longest case-insensitive prefix with it. The
 * same resolver serves both server validation and the Save handler, and both work from the tag and
 * image lists loaded once while the controls are built.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using Privobex.Data;
using Privobex.ProGet.Data;
using Privobex.ProGet.Data.Tables;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Feeds.Docker;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using StringComparison = System.StringComparison;

#nullable enable

namespace Privobex.ProGet.WebApplication.Pages.Docker.Tags;

[PageTitle("Create Tag")]
[CanonicalUrl("/containers/respository-tags/edit-tag")]
[ModalPage(MinimumWidth = 640, MinimumHeight = 400)]
internal sealed class CreateOrEditDockerTagPage : ProGetSimplePageBase, IScopedByFeed, IPrivilegesValidator
{
    private SimpleInput txtTag = null!;
    private SimpleInput txtTarget = null!;

    [QueryStringArgument]
    public int FeedId { get; set; }
    [QueryStringArgument]
    public string RepositoryName { get; set; } = string.Empty;
    /// <summary>
    /// An empty or absent value selects create mode; otherwise the page edits this tag and answers
    /// 404 when no tag of that name exists.
    /// </summary>
    [QueryStringArgument(IsOptional = true)]
    public string? Tag { get; set; }

    int? IScopedByFeed.FeedId => this.FeedId;

    public static string BuildUrl(int feedId, string repositoryName, string? tag = null)
    {
        return HttpArgumentProvider.BuildUrl<CreateOrEditDockerTagPage>(
            Arg(nameof(FeedId), feedId),
            Arg(nameof(RepositoryName), repositoryName),
            Arg(nameof(Tag), tag)
        );
    }

    protected override void CreateChildControls()
    {
        using var feed = DockerFeed.GetDockerFeed(this.FeedId);
        if (feed == null)
            throw new HttpException(404, "Invalid feed.");

        // The lambdas below capture only allTags and allImages, never this context, and the Save
        // handler writes through DB instead.
        using var db = new DB.Context();

        List<DockerImageTags> allTags = db.DockerImages_GetTags(this.FeedId, this.RepositoryName).ToList();

        DockerImageTags? tag = null;

        if (!string.IsNullOrEmpty(this.Tag))
        {
            tag = allTags.FirstOrDefault(t => t.Tag_Name.Equals(this.Tag, StringComparison.OrdinalIgnoreCase));
            if (tag == null)
                throw new HttpException(404, "Tag not found.");

            this.Title = $"Edit {tag.Tag_Name} Tag";
        }


        List<DockerImages> allImages = db.DockerImages_GetImages(this.FeedId, this.RepositoryName).ToList();

        // Short ids are the first 12 characters of each image hash and are offered alongside tag
        // names only as autocomplete hints; matching itself accepts a prefix of any length.
        var allIds = allImages
            .Select(i => DockerDigest.Parse(i.Image_Digest).ToHashString().Substring(0, 12))
            .Distinct(StringComparer.OrdinalIgnoreCase);

        this.txtTag = new SimpleInput
        {
            Required = true,
            ServerValidate = v =>
            {
                // Duplicate names are rejected only when creating; in edit mode this box is hidden
                // and the tag name is shown as literal text from the query string.
                if (string.IsNullOrEmpty(this.Tag) && allTags.Any(t => t.Tag_Name.Equals(v, StringComparison.OrdinalIgnoreCase)))
                    return new ValidationResults(false, "tag already exists");

                return true;
            },
            Visible = string.IsNullOrEmpty(this.Tag)
        };

        this.txtTarget = new SimpleInput
        {
            Value = tag != null ? DockerDigest.Parse(tag.Image_Digest).ToHashString() : string.Empty,
            AutoCompleteValues = allTags.Select(t => t.Tag_Name).Concat(allIds),
            DefaultText = "tag or id",
            Required = true,
            ServerValidate = v =>
            {
                var (_, message) = getMatchResult(v);
                if (message == null)
                    return true;

                return new ValidationResults(false, message);
            }
        };

        (string digest, string? message) getMatchResult(string? value)
        {
            var existing = allTags.FirstOrDefault(t => t.Tag_Name.Equals(value, StringComparison.OrdinalIgnoreCase));
            if (existing != null)
                return (existing.Image_Digest, null);

            // Every image lands in some group, with key 0 when no leading character matches, so
            // the top group is empty only when the repository has no images. For example, input
            // 3f9 against hashes 3f9a… and 3f9b… puts both in group 3, which is ambiguous, while
            // 3f9a separates them.
            var groups = allImages
                .GroupBy(
                    i => GetMatchLength(DockerDigest.Parse(i.Image_Digest), value!)
                )
                .OrderByDescending(g => g.Key);

            var group = groups.FirstOrDefault()?.ToList() ?? new List<DockerImages>();
            if (group.Count == 1)
                return (group[0].Image_Digest, null);

            if (group.Count == 0)
                return (null!, "invalid tag or id");

            return (null!, "ambiguous match; add more characters to the id");
        }

        this.MainContent.Add(
            new SlimFormField("Tag:", this.txtTag, new LiteralHtml(this.Tag ?? string.Empty, true) { Visible = !string.IsNullOrEmpty(this.Tag) }),
            new SlimFormField("Target:", this.txtTarget),
            new ActionButtonContainer(
                new PostBackButtonLink("Save", () =>
                {
                    // Re-resolves the target; if no single digest comes back, nothing is saved and
                    // the modal stays open.
                    var (value, _) = getMatchResult(this.txtTarget.Value);
                    if (string.IsNullOrEmpty(value))
                        return;

                    DB.DockerImages_SetTag(this.FeedId, this.RepositoryName, AH.CoalesceString(this.Tag, this.txtTag.Value), value!);
                    this.CloseModalWindow();
                }),
                new CloseModalButtonLink()
            )
        );
    }
    /// <summary>
    /// Counts the leading characters that agree, ignoring case, and stops at the shorter string: a
    /// hash starting 3f9a gives 3 against 3F9b and also 3 against 3F9.
    /// </summary>
    private static int GetMatchLength(DockerDigest digest, string id)
    {
        var text = digest.ToHashString();
        int length = Math.Min(id.Length, text.Length);

        for (var i = 0; i < length; i++)
        {
            if (char.ToLowerInvariant(text[i]) != char.ToLowerInvariant(id[i]))
                return i;
        }

        return length;
    }

    void IPrivilegesValidator.ValidatePrivileges()
    {
        // Creating a tag needs ManageContainers, while moving an existing one needs
        // OverwriteImages, the right the tag list asks for before it offers editing.
        WebUserContext.ValidatePrivileges(
            string.IsNullOrEmpty(this.Tag) ? ProGetSecuredTask.ManageContainers : ProGetSecuredTask.OverwriteImages,
            this.FeedId
        );
    }
}

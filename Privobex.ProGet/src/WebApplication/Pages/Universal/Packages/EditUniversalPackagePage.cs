/*
 * Lets a user edit the manifest of a stored universal package and republish it. It loads the feed
 * and package named by the query arguments, fills form controls from the manifest, and writes the
 * manifest's extra properties as JSON key/value pairs into a hidden input; the client script edits
 * those pairs through the knockout table that AddBindingView builds. On save it reads the form and
 * hidden input back and builds an updated copy of the manifest. It then rewrites upack.json inside
 * a buffered copy of the package zip and adds the result to the feed. KoHelpers appends knockout
 * data-bind attributes for that markup.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Privobex.ProGet.Feeds.Universal;
using Privobex.ProGet.Feeds.Universal.JsonModels;
using Privobex.UPack;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Universal.Packages;

[Privobex.Web.PageFree.PageTitle("Edit Universal Package Manifest")]
[Privobex.Web.PageFree.CanonicalUrl("/universal-packages/edit-package")]
[Privobex.Web.PageFree.ModalPage(MinimumHeight = 550, MinimumWidth = 700)]
[Privobex.Security.SecuredTaskRequired(Privobex.Security.ProGetSecuredTask.UniversalManage)]
internal sealed class EditUniversalPackagePage : ProGetSimplePage, Security.IScopedByFeed
{
    [Privobex.Web.HttpArgs.QueryStringArgument]
    public int FeedId { get; set; }
    /// <summary>
    /// Identifies the package version to edit; BuildUrl passes it under the argument name "PUrl",
    /// which must match this property.
    /// </summary>
    [IdQueryStringArgument]
    public PackageVersionId PUrl { [return: System.Diagnostics.CodeAnalysis.NotNull] get; set; }

    int? Security.IScopedByFeed.FeedId => this.FeedId;

    public static string BuildUrl(int feedId, PackageVersionId purl) =>
        HttpArgumentProvider.BuildUrl<EditUniversalPackagePage>(Arg("FeedId", feedId), Arg("PUrl", purl));

    /// <summary>
    /// The knockout bindings produced by AddBindingView and the init script need jQuery, knockout
    /// and the knockout mapping plugin on the page.
    /// </summary>
    protected override void IncludePageClientResources()
    {
        this.IncludeClientResource(Privobex.Web.ClientResources.PrivobexLibWebCR.jquery);
        this.IncludeClientResource(Privobex.Web.ClientResources.PrivobexLibWebCR.knockout);
        this.IncludeClientResource(Privobex.Web.ClientResources.PrivobexLibWebCR.knockout_mapping);
        base.IncludePageClientResources();
    }

    protected override async Task CreateChildControlsAsync()
    {
        // A missing feed or package stops the page with a 404 before any control is built.
        var feed = UPackFeed.GetUniversalFeed(this.FeedId) ?? throw new HttpException(404, "Could not find universal package feed.");
        var package = await feed.GetPackageAsync(PUrl, cancellationToken: this.Context.CancellationToken) ?? throw new HttpException(404, "Package not found.");

        // The cast requires the metadata to be a UPackManifest; any other type throws
        // InvalidCastException.
        var metadata = (UPackManifest)package.UPackMetadata;

        var txtTitle = new AhTextInput { MaxLength = 50, Value = metadata.Title };
        var txtProjectUrl = new AhTextInput { Value = metadata.ProjectUrl, Placeholder = "e.g. https://dev-wiki.corp/MyProject" };
        var txtIcon = new AhTextInput { Value = metadata.Icon, Placeholder = "e.g. package://embed128px.svg or https://srv/icon64px.png" };
        var txtDescription = new AhTextArea { Value = metadata.Description, Rows = 4 };
        var txtShortDescription = new AhTextInput { MaxLength = 1000, Value = metadata.ShortDescription, Placeholder = "Used in some lists in UI instead of Description." };
        // Offers no predefined tag choices, starts with the package's current tags, and lets the
        // user type new ones.
        var txtTags = new TagTextBox2(Array.Empty<string>(), metadata.Tags ?? [])
        {
            AllowTagCreation = true,
        };
        // Dependencies are shown one per line joined with CRLF, and validation and save both split
        // on CRLF, so the format round-trips.
        var txtDependencies = new AhTextArea
        {
            Value = string.Join("\r\n", metadata.Dependencies ?? new List<string>()),
            Placeholder = "one dependency per line, e.g ...\n  «group»/«package-name»:«version-range»",
            Rows = 3,
            ServerValidate = val =>
            {
                // Blank lines are dropped and entries trimmed, so "  a/b:1.0  \r\n\r\n" yields the
                // single entry "a/b:1.0".
                var lines = val.Split(["\r\n"], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
                foreach (var dependency in lines)
                {
                    // A null result and a parse exception give the same error, and the first bad
                    // line ends validation.
                    try
                    {
                        if (UniversalPackageDependency.Parse(dependency) == null)
                            return new ValidationResults(false, "Invalid dependency: " + dependency);
                    }
                    catch
                    {
                        return new ValidationResults(false, "Invalid dependency: " + dependency);
                    }
                }

                return true;
            }
        };

        // This ID must match the 'hdn-additional-metadata' argument passed to the init script.
        var hdnAdditionalMetadata = new AhHiddenInput { ID = "hdn-additional-metadata" };
        if (metadata.ExtensionData?.Count > 0)
        {
            // For example, {"owner":"ops"} becomes [{"Key":"owner","Value":"ops"}], the array
            // shape the save handler reads back.
            hdnAdditionalMetadata.Value = JsonSerializer.Serialize(metadata.ExtensionData.Select(d => new { Key = d.Key, Value = d.Value }));
        }

        // Check file size and show Warning if too big
        if (package.Size >= 50L * 1024L * 1024L) // 50 MB
        {
            // Below 50 MB only the plain warning appears; 50 MB up to just under 1 GB is "quite
            // large" (200 MB lands here); 1 GB and above is "massive". A null Size fails the first
            // comparison and takes the plain branch.
            if (package.Size < 1L * 1024L * 1024L * 1024L) // 1 GB
            {
                this.MainContent.Add(InfoBox.Warning([
                    "This will overwrite the existing package. ",
                    new B($"This package is quite large ({WUtil.FormatSize(package.Size!.Value)}), so this may take some time."),
                ]));
            }
            else
            {
                this.MainContent.Add(InfoBox.Warning([
                    "This will overwrite the existing package. ",
                    new B($"This package is massive ({WUtil.FormatSize(package.Size!.Value)}); this operation may fail."),
                    " You may need to download, edit, then re-publish the package file.",
                ]));
            }
        }
        else
        {
            this.MainContent.Add(InfoBox.Warning("This will overwrite the existing package."));
        }

        AhControls.Add(
            this.MainContent
            ,
            hdnAdditionalMetadata,
            new SlimFormField("Package:", (string.IsNullOrWhiteSpace(metadata.Group) ? metadata.Name : metadata.Group + "/" + metadata.Name) + " " + metadata.Version),
            new SlimFormField("Title:", txtTitle),
            new SlimFormField("Description:", txtDescription)
            {
                HelpText = "The package description supports MarkDown syntax for HTML formatting."
            },
            new SlimFormField("Short Description:", txtShortDescription) { Category = "Display Options" },
            new SlimFormField("Project URL:", txtProjectUrl) { Category = "Display Options" },
            new SlimFormField("Icon:", txtIcon) { Category = "Display Options" },
            new SlimFormField("Tags:",
            [
                txtTags,
                // work around showing tag validation on post-back
                new Div(new SimpleServerValidator(() =>
                {
                    // Runs on post-back. Distinct uses the default string comparison, so "Web" and
                    // "web" are not duplicates.
                    var tags = txtTags.SelectedTags;
                    if (tags.Count != tags.Distinct().Count())
                    {
                        return new ValidationResults(false, "Cannot have duplicate tags");
                    }

                    foreach (var tag in tags)
                    {
                        // A tag of 50 characters passes; 51 or more is rejected.
                        if (tag.Length > 50)
                            return new ValidationResults(false, "\"" + tag + "\" must be less than 50 characters");

                        // The first character may be a letter, underscore, period or dash, and
                        // digits are allowed only after it: "1abc" fails and "web-api.v2" passes.
                        if (!Regex.IsMatch(tag, "^[a-zA-Z_.-][a-zA-Z0-9_.-]*$"))
                            return new ValidationResults(false, "\"" + tag + "\" must contain numbers, letters, dashes, periods, underscores and may not start with a number");
                    }

                    return true;
                })
                {
                    Solid = false,
                    BlockType = InfoBlockType.Priority
                })
            ])
            {
                Category = "Advanced"
            },
            new SlimFormField("Dependencies:", txtDependencies) { Category = "Advanced" },
            new SlimFormField("Custom:", AddBindingView()) { Category = "Advanced", Classes = { "custom-attr-form-field" } },
            new Privobex.Web.Controls.Layout.ActionButtonContainer(
                new PostBackButtonLink("Save Edited Package", async () =>
                {
                    // An empty hidden input gives null, and JSON that is not an array also gives
                    // null through the as cast.
                    var additionalData = string.IsNullOrEmpty(hdnAdditionalMetadata.Value) ? null :
                        JsonNode.Parse(hdnAdditionalMetadata.Value) as JsonArray;
                    var bindings = (additionalData is not null) ?
                        additionalData.Select(kvp =>
                        {
                            // Every value is stored as its string form, and entries missing Key or
                            // Value are dropped; a repeated key makes ToDictionary throw.
                            return (Key: kvp?["Key"]?.ToString(), Value: (object?)kvp?["Value"]?.ToString());
                        }).Where(kvp => kvp.Key != null && kvp.Value != null)
                        .ToDictionary(k => k.Key!, v => v.Value!) : null;

                    var updatedDependencies = txtDependencies.Value.Split(["\r\n"], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();

                    // The with expression copies the loaded manifest, and empty text fields are
                    // stored as null rather than as empty strings.
                    var updatedMetadata = metadata with
                    {
                        Title = Privobex.AH.NullIf(txtTitle.Value, string.Empty),
                        Icon = Privobex.AH.NullIf(txtIcon.Value, string.Empty),
                        Description = Privobex.AH.NullIf(txtDescription.Value, string.Empty),
                        ShortDescription = Privobex.AH.NullIf(txtShortDescription.Value, string.Empty),
                        ProjectUrl = Privobex.AH.NullIf(txtProjectUrl.Value, string.Empty),
                    };
                    // Empty tag and dependency lists are stored as null.
                    updatedMetadata.Tags = txtTags.SelectedTags.Count == 0 ? null : [.. txtTags.SelectedTags];
                    updatedMetadata.Dependencies = updatedDependencies.Count == 0 ? null : updatedDependencies;
                    // An empty dictionary becomes null; a null bindings value fails the comparison
                    // and is assigned as null anyway.
                    updatedMetadata.ExtensionData = bindings?.Count == 0 ? null : bindings;

                    // A missing package file aborts the save with InvalidOperationException before
                    // anything is changed.
                    using var fileStream = await feed.OpenLocalPackageAsync(package.PUrl, Privobex.ProGet.Feeds.OpenPackageOptions.Default, this.Context.CancellationToken)
                        ?? throw new InvalidOperationException("Package file is missing");

                    // The temporary stream is given the package size, or 50 MB when the size is
                    // unknown.
                    using (var buffer = new Privobex.IO.TemporaryStream(package.Size ?? 50L * 1024L * 1024L))
                    {
                        // The whole package is copied so the zip is edited in memory, not in the
                        // stored file.
                        fileStream.CopyTo(buffer);
                        fileStream.Dispose(); // early dispose for immediate file release

                        // leaveOpen is true so the buffer survives disposal of the archive.
                        // Disposing the archive writes the changes into the buffer, which has to
                        // happen before the buffer is rewound and uploaded.
                        using (var postStream = new System.IO.Compression.ZipArchive(buffer, System.IO.Compression.ZipArchiveMode.Update, true))
                        {
                            // Deleting and recreating the entry makes the new manifest replace the
                            // old bytes completely, even when it is shorter.
                            var manifestEntry = postStream.GetEntry("upack.json") ?? throw new InvalidOperationException("Manifest file is missing");

                            manifestEntry.Delete();

                            manifestEntry = postStream.CreateEntry("upack.json");
                            using (var entryStream = manifestEntry.Open())
                            using (var jsonWriter = new System.Text.Json.Utf8JsonWriter(entryStream, new JsonWriterOptions { Indented = true }))
                            {
                                // The writer is disposed, and so flushed, before the entry stream
                                // closes, because the using blocks close in reverse order.
                                updatedMetadata.Serialize(jsonWriter);
                            }
                        }

                        // Rewinds the buffer so AddPackageAsync reads the rewritten archive from
                        // its start.
                        buffer.Position = 0;
                        // The rewritten package is added to the same feed, which overwrites the
                        // existing package as the page warning states.
                        await feed.AddPackageAsync(buffer, Privobex.ProGet.Feeds.InstallPackageOptions.Default);
                    }

                    // Reached only when every step above succeeds; any exception leaves the modal
                    // open.
                    CloseModalWindow();
                }),
                new CloseModalButtonLink()
            ),
            new JavascriptBlock("EditUniversalPackagePage.Init('div-additional-metadata', 'hdn-additional-metadata');")
        );
    }

    protected override void AddSideBySideResources()
    {
        // Loads the script that the init block and the data-bind expressions call as
        // EditUniversalPackagePage.
        this.IncludeClientResource(new Privobex.Web.ClientResources.JavascriptResource("/pages/universal/packages/edituniversalpackagepage.cs.js"));
    }

    /// <summary>
    /// Builds the knockout view for custom properties. Each item in the bound bindings array
    /// renders a row with a Key link that opens the editor, a Value, and a delete icon. The script
    /// element of type text/html holds the edit form as a template that the browser does not run.
    /// </summary>
    internal static Div AddBindingView()
    {
        var table = new AhTable(
            new AhTableHeaderRow("Key", "Value", ""),
            new AhTableRow(
                new A("#", "") { }.DataBind("text: Key, click: function(data, event) { EditUniversalPackagePage.editBinding(data, $root) }"),
                new Span().DataBind("text: Value"),
                new Span { Class = "icon delete", Style = "float: right;" }.DataBind("click: $root.removeBinding"))
        )
        {
            // The foreach binding sits on the table body, so rows repeat per binding while the
            // header row stays single.
            Body = { Attributes = { { "data-bind", "foreach: bindings" } } }
        };

        return new Div(
            table,
            new Privobex.Web.Controls.Layout.FlexActionButtonContainer(
                (new Element("button", "add property") { Class = "button blue hollow" }).DataBind("click: EditUniversalPackagePage.addBinding")
            ),
            new Element("script",
                new SlimFormField("Key", new AhTextInput().DataBind("value: Key")),
                new SlimFormField("Value", new AhTextInput().DataBind("value: Value"))
            )
            {
                ID = "binding-edit-template",
                Attributes = { { "type", "text/html" } }
            }
        )
        {
            // This ID must match the 'div-additional-metadata' argument of the Init call.
            ID = "div-additional-metadata",
        };
    }
}

internal static class KoHelpers
{
    /// <summary>
    /// A new binding is appended directly with no separator, so a second call on the same element
    /// needs its own leading comma. The element is returned to allow chaining.
    /// </summary>
    public static Element DataBind(this Element element, string bind)
    {
        if (element.Attributes.ContainsKey("data-bind"))
        {
            element.Attributes["data-bind"] += bind;
        }
        else
        {
            element.Attributes.Add("data-bind", bind);
        }
        return element;
    }
}

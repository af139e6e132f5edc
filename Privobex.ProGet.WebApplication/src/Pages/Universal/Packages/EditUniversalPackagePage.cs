/*
 * Shows a modal form prefilled from one universal package's manifest, checks the edited fields on
 * the server, and on save rebuilds the package file with a new upack.json and publishes it back to
 * the same feed. Custom key/value metadata moves between server and browser as a JSON array of
 * {Key, Value} objects kept in a hidden input. The page script edits that array through the
 * knockout markup built by DivAdditionalMetadata. The save handler copies the stored package into
 * a temporary stream, swaps the manifest entry inside the zip, rewinds the stream and publishes
 * it. KoHelpers adds the data-bind attributes that markup relies on.
 */
using System.Diagnostics.CodeAnalysis;
using System.IO.Compression;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Feeds.Universal;
using Privobex.ProGet.Feeds.Universal.JsonModels;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.UPack;
using Privobex.Web;
using Privobex.Web.ClientResources;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.Controls.Tabs2;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Universal.Packages;

[PageTitle("Edit Universal Package Manifest")]
[CanonicalUrl("/universal-packages/edit-package")]
[ModalPage(MinimumWidth = 700, MinimumHeight = 550)]
[SecuredTaskRequired(ProGetSecuredTask.DomainManagement)]
internal sealed class EditUniversalPackagePage : ProGetSimplePage, IScopedByFeed
{
    [QueryStringArgument]
    public int FeedId { get; set; }
    /// <summary>
    /// The package version identifier, bound from the query string; the load code dereferences it
    /// with the null-forgiving operator.
    /// </summary>
    [IdQueryStringArgument, NotNull]
    public PackageVersionId? PUrl { get; set; }
    /// <summary>
    /// Exposes the query-string FeedId as the nullable feed scope required by IScopedByFeed.
    /// </summary>
    int? IScopedByFeed.FeedId => this.FeedId;

    /// <summary>
    /// Writes the two query arguments this page reads back: the package's feed ID and its PUrl.
    /// </summary>
    public static string BuildUrl(BrowsablePackageInfo package) => HttpArgumentProvider.BuildUrl<EditUniversalPackagePage>(
        Arg("FeedId", package.Feed.FeedId),
        Arg(nameof(PUrl), package.PUrl)
    );

    /// <summary>
    /// jQuery, knockout and the knockout mapping plugin are registered here because the
    /// custom-metadata table and its buttons are driven by knockout data-bind attributes.
    /// </summary>
    protected override void IncludePageClientResources()
    {
        this.IncludeClientResource(PrivobexLibWebCR.jquery);
        this.IncludeClientResource(PrivobexLibWebCR.knockout);
        this.IncludeClientResource(PrivobexLibWebCR.knockout_mapping);

        base.IncludePageClientResources();
    }

    protected override async Task CreateChildControlsAsync()
    {
        // An ID that does not resolve to a universal feed ends the request with a 404, as does a
        // missing package just below.
        var feed = UPackFeed.GetUniversalFeed(this.FeedId) ?? throw new HttpException(404, "Could not find universal package feed.");

        var package = await feed.GetPackageAsync(this.PUrl!, false, this.Context.CancellationToken) ?? throw new HttpException(404, "Package not found.");
        var metadata = package.UPackMetadata;
        var extendedData = metadata.ExtensionData;

        var txtTitle = new AhTextInput
        {
            MaxLength = 50,
            Value = metadata.Title
        };
        var txtProjectUrl = new AhTextInput
        {
            Value = metadata.ProjectUrl,
            Placeholder = "e.g. https://dev-wiki.corp/MyProject"
        };
        var txtIcon = new AhTextInput
        {
            Value = metadata.Icon,
            Placeholder = "e.g. package://embed128px.svg or https://srv/icon64px.png"
        };
        var txtDescription = new AhTextArea
        {
            Value = metadata.Description,
            Rows = 4
        };
        var txtShortDescription = new AhTextInput
        {
            MaxLength = 1000,
            Value = metadata.ShortDescription,
            Placeholder = "Used in some lists in UI instead of Description."
        };
        // A manifest with no tags starts with an empty selection; new tags may be typed in and are
        // checked by the validator further down.
        var txtTags = new TagTextBox2([], metadata.Tags ?? [])
        {
            AllowTagCreation = true
        };

        // Shows one dependency per line joined with CRLF; both the validator and the save handler
        // split on CRLF only.
        var txtDependencies = new AhTextArea
        {
            Value = string.Join("\r\n", metadata.Dependencies ?? []),
            Placeholder = """
                one dependency per line, e.g ...
                  «group»/«package-name»:«version-range»
                """,
            Rows = 3,
            ServerValidate = val =>
            {
                // Blank lines are dropped and entries trimmed, so "a/b:1.0\r\n\r\n c:2 " yields
                // "a/b:1.0" and "c:2".
                string[] items = val.Split(["\r\n"], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
                foreach (var item in items)
                {
                    try
                    {
                        // A parse that returns null and a parse that throws give the same message,
                        // naming the first bad line; later lines are not checked.
                        if(UniversalPackageDependency.Parse(item) == null)
                            return new ValidationResults(false, "Invalid dependency: " + item);
                    }
                    catch
                    {
                        return new ValidationResults(false, "Invalid dependency: " + item);
                    }
                }
                return true;
            },
        };
        // This fixed ID is the one passed to EditUniversalPackagePage.Init, so the script can read
        // and write the metadata JSON.
        var hdnAdditionalMetadata = new AhHiddenInput
        {
            ID = "hdn-additional-metadata"
        };

        // Fills the hidden input only when extension data has entries, using the {Key, Value}
        // array shape that the save handler parses.
        if (extendedData?.Count > 0)
            hdnAdditionalMetadata.Value = JsonSerializer.Serialize(extendedData.Select(d => new { d.Key, d.Value }));

        // An unknown size or one under 50 MiB (52,428,800 bytes) gets the plain warning; under 1
        // GiB gets "quite large"; anything larger gets "massive".
        if (package.Size == null || package.Size < 50 * 1024 * 1024)
        {
            MainContent.Add(InfoBox.Warning("This will overwrite the existing package."));
        }
        else if (package.Size < 1 * 1024 * 1024 * 1024)
        {
            MainContent.Add(InfoBox.Warning("This will overwrite the existing package. ", new B("This package is quite large (" + WUtil.FormatSize(package.Size.Value) + "), so this may take some time.")));
        }
        else
        {
            MainContent.Add(InfoBox.Warning("This will overwrite the existing package. ", new B("This package is massive (" + WUtil.FormatSize(package.Size.Value) + "); this operation may fail."), " You may need to download, edit, then re-publish the package file."));
        }

        AhControls.Add(this.MainContent,
            hdnAdditionalMetadata,
            new SlimFormField("Package:", $"{(string.IsNullOrWhiteSpace(metadata.Group) ? metadata.Name : metadata.Group + "/" + metadata.Name)} {metadata.Version}"),
            new SlimFormField("Title:", txtTitle),
            new SlimFormField("Description:", txtDescription)
            {
                HelpText = "The package description supports MarkDown syntax for HTML formatting."
            },
            new SlimFormField("Short Description:", txtShortDescription)
            {
                Category = "Display Options"
            },
            new SlimFormField("Project URL:", txtProjectUrl)
            {
                Category = "Display Options"
            },
            new SlimFormField("Icon:", txtIcon)
            {
                Category = "Display Options"
            },
            new SlimFormField("Tags:",
            new object[]
            {
                txtTags, 
                new Div(
                    new SimpleServerValidator(() =>
                    {
                        // Duplicates use default string equality, so "a" and "A" pass but two "a"
                        // tags fail.
                        var tags = txtTags.SelectedTags;
                        if(tags.Count != tags.Distinct().Count())
                            return new ValidationResults(false, "Cannot have duplicate tags");

                        foreach(var tag in tags)
                        {
                            // A tag of exactly 50 characters is accepted; 51 is rejected.
                            if(tag.Length > 50)
                                return new ValidationResults(false, $"\"{tag}\" must be less than 50 characters");
                            // The first character must be a letter, underscore, period or dash,
                            // and digits are allowed after it: "_v2" passes, "1abc" and "a b"
                            // fail.
                            if(!Regex.IsMatch(tag, "^[a-zA-Z_.-][a-zA-Z0-9_.-]*$"))
                                return new ValidationResults(false, $"\"{tag}\" must contain numbers, letters, dashes, periods, underscores and may not start with a number");
                        }

                        return true;
                    })
                    {
                        BlockType = InfoBlockType.Error,
                        Solid = false,
                    }
                )
            })
            {
                Category = "Advanced"
            },
            new SlimFormField("Dependencies:", txtDependencies)
            {
                Category = "Advanced"
            },
            new SlimFormField("Custom:", DivAdditionalMetadata())
            {
                Category = "Advanced",
                Classes = { "custom-attr-form-field" }
            },
            new ActionButtonContainer(
                (new PostBackButtonLink("Save Edited Package", Btn_SaveEditedPackage))
                , new CloseModalButtonLink()),
            new JavascriptBlock("EditUniversalPackagePage.Init('div-additional-metadata', 'hdn-additional-metadata');")
        );

        // Local handler that captures the feed, package, original metadata and input controls from
        // this load.
        async Task Btn_SaveEditedPackage()
        {
            // JSON that is not an array yields no custom metadata. Entries lacking Key or Value
            // are dropped, values are stored as strings, and a repeated key makes ToDictionary
            // throw.
            var additionalMetadata = string.IsNullOrEmpty(hdnAdditionalMetadata.Value) 
                ? null
                : JsonNode.Parse(hdnAdditionalMetadata.Value) is JsonArray arr 
                    ? arr
                        .Select(kvp => (Key: kvp?["Key"]?.ToString(), Value: (object?)kvp?["Value"]?.ToString()))
                        .Where(kvp => kvp.Key != null && kvp.Value != null)
                        .ToDictionary(k => k.Key!, v => v.Value)
                    : null;

            var dependencies = txtDependencies.Value.Split(["\r\n"], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();

            // The with-expression keeps every other manifest field (group, name, version and
            // others) unchanged. Empty text becomes null, and empty tag, dependency or custom
            // lists become null.
            var metadataModel = metadata with
            {
                Title = txtTitle.Value.NullIf(string.Empty),
                Icon = txtIcon.Value.NullIf(string.Empty),
                Description = txtDescription.Value.NullIf(string.Empty),
                ShortDescription = txtShortDescription.Value.NullIf(string.Empty),
                ProjectUrl = txtProjectUrl.Value.NullIf(string.Empty),
                Tags = txtTags.SelectedTags.Count == 0 ? null : [.. txtTags.SelectedTags],
                Dependencies = dependencies.Count == 0 ? null : dependencies,
                ExtensionData = additionalMetadata?.Count == 0 ? null : additionalMetadata,
            };

            using var reader = await feed.OpenLocalPackageAsync(package, OpenPackageOptions.Zero, this.Context.CancellationToken) ?? throw new InvalidOperationException("Package file is missing");
            // Sized from the package size, or 50 MiB when the size is unknown.
            using var tempStream = new IO.TemporaryStream(package.Size ?? 50L * 1024 * 1024);
            // The package is copied first because ZipArchive in Update mode needs a stream that
            // can read, write and seek.
            await reader.CopyToAsync(tempStream);
            reader.Dispose();

            // leaveOpen keeps the temporary stream usable after the archive is disposed, and that
            // disposal is what writes the changed zip back into the stream.
            using (var zip = new ZipArchive(tempStream, ZipArchiveMode.Update, leaveOpen: true))
            {
                var manifestFile = zip.GetEntry("upack.json") ?? throw new InvalidOperationException("Manifest file is missing");
                // Deleting and recreating the entry makes its contents exactly the new JSON, with
                // no trailing bytes left from a longer old manifest.
                manifestFile.Delete();
                manifestFile = zip.CreateEntry("upack.json");
                using var manifestStream = manifestFile.Open();
                // The writer is disposed before the entry stream and both before the archive, so
                // the JSON is flushed before the zip is finalized.
                using var writer = new Utf8JsonWriter(manifestStream, new JsonWriterOptions { Indented = true });
                metadataModel.Serialize(writer);
            }

            // Disposing the archive leaves the position at the end, so the stream must be rewound
            // before the upload reads it.
            tempStream.Position = 0;

            // Publishes the rebuilt file to the same feed; the page warns that this overwrites the
            // existing package.
            await feed.AddPackageAsync(tempStream, InstallPackageOptions.Zero, null, null, isPublish: true);

            this.CloseModalWindow();
        }
    }
    /// <summary>
    /// Loads the companion script that defines the EditUniversalPackagePage functions named in the
    /// bindings and the Init call.
    /// </summary>
    protected override void AddSideBySideResources()
    {
        this.IncludeClientResource(new JavascriptResource("/pages/universal/packages/edituniversalpackagepage.cs.js"));
    }
    
    /// <summary>
    /// Builds the custom-metadata editor. It holds a knockout table whose single row repeats for
    /// each item in bindings, an add button, and an inert Key/Value form template with ID
    /// binding-edit-template. The root div ID matches the first argument to Init.
    /// </summary>
    internal static Div DivAdditionalMetadata()
    {
        var table = new AhTable(
            new AhTableHeaderRow("Key", "Value", ""),
            new AhTableRow(
                KoHelpers.DataBind(new A("#", ""), "text: Key, click: function(data, event) { EditUniversalPackagePage.editBinding(data, $root) }"),
                KoHelpers.DataBind(new Span(), "text: Value"),
                KoHelpers.DataBind(new Span() { Class = "icon delete", Style = "float: right;" }, "click: $root.removeBinding")
            )
        );
        // The foreach binding sits on the table body, so the one row declared above serves as the
        // template for every entry.
        table.Body.Attributes.Add("data-bind", "foreach: bindings");
        var objs = new object[3];
        objs[0] = table;
        objs[1] = new FlexActionButtonContainer(
            KoHelpers.DataBind(new Element("button", "add property") { Class = "button blue hollow" }, "click: EditUniversalPackagePage.addBinding")
        );
        var template = new Element("script", 
            new SlimFormField("Key", KoHelpers.DataBind(new AhTextInput(), "value: Key")),
            new SlimFormField("Value", KoHelpers.DataBind(new AhTextInput(), "value: Value"))
        )
        { 
            ID = "binding-edit-template"
        };
        // The text/html type keeps the browser from running the block as script, leaving its
        // markup to be read as a template.
        template.Attributes.Add("type", "text/html");
        objs[2] = template;
        return new Div(objs) { ID = "div-additional-metadata" };
    }
}

internal static class KoHelpers
{
    /// <summary>
    /// Adds a knockout binding to an element and returns that element, so calls can be nested
    /// inline while building controls.
    /// </summary>
    public static Element DataBind(this Element element, string bind)
    {
        if(element.Attributes.ContainsKey("data-bind"))
        {
            // The new text is appended directly, so a second binding on the same element must
            // bring its own leading comma.
            element.Attributes["data-bind"] += bind;
        }
        else
        {
            element.Attributes.Add("data-bind", bind);
        }
        return element;
    }
}

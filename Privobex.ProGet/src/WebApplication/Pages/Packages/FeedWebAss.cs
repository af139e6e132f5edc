/*
 * Builds the web page pieces for feeds: the Add link, the per-package action links, feed usage
 * instructions and package install instructions. Callers use the public static methods. These send
 * Docker and asset feeds to static helpers here and every other IPackageFeed to a nested wrapper,
 * created by a factory looked up by the feed's exact runtime type. Each wrapper derives from
 * PackageFeedWebAss, which holds the shared link logic and puts built-in templates before the
 * custom entries that the DB calls return for the feed id. The listing methods leave the
 * $-placeholders in the templates; the per-package, per-tag and per-path methods fill them. One
 * Ajax endpoint streams NuGet symbol packages, and the NuGet wrapper's symbol link points at it.
 */
using System.Collections.Frozen;
using System.Linq.Expressions;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using System.Web;
using Privobex.ProGet.Data;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Feeds.Apk;
using Privobex.ProGet.Feeds.Assets;
using Privobex.ProGet.Feeds.Cargo;
using Privobex.ProGet.Feeds.Composer;
using Privobex.ProGet.Feeds.Conan;
using Privobex.ProGet.Feeds.Conda;
using Privobex.ProGet.Feeds.Cran;
using Privobex.ProGet.Feeds.Debian2;
using Privobex.ProGet.Feeds.Docker;
using Privobex.ProGet.Feeds.Helm;
using Privobex.ProGet.Feeds.Maven2;
using Privobex.ProGet.Feeds.Npm;
using Privobex.ProGet.Feeds.NuGet;
using Privobex.ProGet.Feeds.OpenVsx;
using Privobex.ProGet.Feeds.Pub;
using Privobex.ProGet.Feeds.Pypi;
using Privobex.ProGet.Feeds.Rpm;
using Privobex.ProGet.Feeds.RubyGems;
using Privobex.ProGet.Feeds.Terraform;
using Privobex.ProGet.Feeds.Universal;
using Privobex.ProGet.Feeds.Vsix;
using Privobex.ProGet.Licensing;
using Privobex.ProGet.Policies;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.Handlers;

namespace Privobex.ProGet.WebApplication.Pages.Packages;

/// <summary>
/// The only state kept between requests is the factory table. It is behind Lazy, so the reflection
/// scan and expression compilation run on the first call that needs a wrapper, and every later call
/// reuses the result; with Lazy's default mode, concurrent first calls still build it once. The
/// abstract PackageFeedWebAss is itself a nested type, but its base type is object, so the scan
/// passes over it.
/// </summary>
internal static class FeedWebAss
{
    /// <summary>
    /// Built once, on first use, by scanning this class's own nested types. A type is registered
    /// only when its direct base type is PackageFeedWebAss&lt;,&gt; and it has a constructor taking
    /// exactly the feed type given as the first type argument. The compiled lambda casts the
    /// IPackageFeed to that feed type and calls the constructor, so a new format needs only a
    /// nested subclass here and no other registration.
    /// </summary>
    private static readonly Lazy<FrozenDictionary<Type, Func<IPackageFeed, IPackageFeedWebAss>>> webAssFactories = new(() => typeof(FeedWebAss)
        .GetNestedTypes(BindingFlags.NonPublic)
        .Select(type => new { type, baseType = type.BaseType })
        .Where(a => a.baseType != null && a.baseType.IsGenericType && a.baseType.GetGenericTypeDefinition() == typeof(PackageFeedWebAss<,>))
        .Select(a => new { a.type, typeArgs = a.baseType.GetGenericArguments() })
        .Where(a => a.typeArgs?.Length == 2)
        .Select(a => new { a.type, feedType = a.typeArgs[0] })
        .Select(a => new { a.type, a.feedType, ctor = a.type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, [a.feedType]) })
        .Where(a => a.ctor is not null)
        .Select(a => new { a.feedType, a.ctor, fParam = Expression.Parameter(typeof(IPackageFeed), "feed") })
        .Select(a => new { a.feedType, a.fParam, newExpr = Expression.New(a.ctor, Expression.Convert(a.fParam, a.feedType)) })
        .Select(a => new { a.feedType, factory = Expression.Lambda<Func<IPackageFeed, IPackageFeedWebAss>>(a.newExpr, a.fParam).Compile() })
        .Select(p => (p.feedType, p.factory))
        .ToFrozenDictionary(p => p.Item1, p => p.Item2)
    );

    /// <summary>
    /// A wrapper is created for the feed on each call and then dropped. An unregistered feed type
    /// makes this throw the ArgumentException from GetPackageFeedWebAss.
    /// </summary>
    public static A GetAddPackageLink(IPackageFeed feed) => GetPackageFeedWebAss(feed).GetAddPackageLink();
    /// <summary>
    /// This goes through the explicit interface member, which casts the package to the wrapper's
    /// TPackage, so the package must be of the feed's own format. Links are produced one at a time
    /// as the caller awaits them, and that includes the download block check.
    /// </summary>
    public static IAsyncEnumerable<A> GetPackageLinksAsync(IPackageFeed feed, IPackageMetadata package, CancellationToken cancellationToken) => GetPackageFeedWebAss(feed).GetPackageLinksAsync(package, cancellationToken);

    /// <summary>
    /// The templates come back with their placeholders unfilled, which suits listing or editing
    /// them; the per-package, per-tag and per-path methods return filled-in text. If a feed type
    /// were both a Docker or asset feed and an IPackageFeed, the order of these checks would make
    /// the static helpers win.
    /// </summary>
    public static IEnumerable<PackageInstallInstructions> GetAllPackageInstallInstructions(Feed feed)
    {
        // Docker and asset feeds are handled by the static methods here. Every other package feed
        // goes through its registered wrapper. Any other feed gets an empty list.
        if (feed is DockerFeed dockerFeed)
            return GetDockerInstallInstructionsByFeed(dockerFeed);

        if (feed is AssetFeed assetFeed)
            return GetAssetInstallInstructionsByFeed(assetFeed);

        // Resolution is by exact runtime type, so a package feed with no nested wrapper throws
        // here rather than reaching the empty result below.
        if (feed is IPackageFeed pkgFeed)
            return GetPackageFeedWebAss(pkgFeed).GetAllPackageInstallInstructions();

        // Only a Feed that is neither a Docker, asset nor package feed gets here; callers receive
        // an empty sequence, never null.
        return [];
    }
    /// <summary>
    /// The IFeed is cast to Feed, so an IFeed implementation that is not a Feed throws
    /// InvalidCastException. Where is lazy, so FeedConfig and its hidden list are read again for
    /// each instruction while the result is enumerated.
    /// </summary>
    public static IEnumerable<FeedUsageInstruction> GetVisibleFeedUsageInstructions(IFeed feed)
    {
        // A null hidden list means every instruction is shown. Matching is on Id, so hiding a
        // custom entry relies on its database id text.
        return GetAllFeedUsageInstructions((Feed)feed).Where(i => feed.FeedConfig.HiddenUsageInstructionNames?.Contains(i.Id) != true);
    }
    /// <summary>
    /// In every branch that has built-in entries, they come before the custom ones. Asset feeds
    /// have only custom entries. The result is lazy, so nothing is read until it is enumerated.
    /// </summary>
    public static IEnumerable<FeedUsageInstruction> GetAllFeedUsageInstructions(Feed feed)
    {
        // This is routed the same way as the install instructions: Docker, then assets, then the
        // registered package feed wrappers.
        if (feed is DockerFeed dockerFeed)
            return GetDockerFeedUsageInstructions(dockerFeed);

        if (feed is AssetFeed assetFeed)
            return GetAssetFeedUsageInstructions(assetFeed);

        if (feed is IPackageFeed pkgFeed)
            return GetPackageFeedWebAss(pkgFeed).GetAllFeedUsageInstructions();

        return [];
    }
    /// <summary>
    /// Each format wrapper decides which placeholders it fills. The base version fills $PackageName
    /// and $PackageVersion, and several formats override it to also fill a group, a repository, a
    /// namespace or a download URL.
    /// </summary>
    public static IEnumerable<PackageInstallInstructions> GetInstallInstructionsForPackage(IPackageFeed feed, IPackageMetadata package) => GetPackageFeedWebAss(feed).GetInstallInstructionsForPackage(package);
    /// <summary>
    /// Fills the Docker templates for one tag of one repository. The feed's stored custom
    /// instructions go through the same substitution, so they can use the same three placeholders.
    /// </summary>
    public static IEnumerable<PackageInstallInstructions> GetDockerTagInstallInstructions(DockerFeed feed, string repositoryName, string tag)
    {
        // Each item is a new object from a fresh iterator run, so assigning Instruction here
        // changes only this result.
        foreach (var i in GetDockerInstallInstructionsByFeed(feed))
        {
            // Docker instructions are filled in per tag. The registry base URL is put directly in
            // front of the repository name, so it is expected to end with a slash.
            i.Instruction = i.Instruction.Replace("$RepositoryName", repositoryName).Replace("$TagName", tag).Replace("$RegistryBaseUrl", feed.ProGetBaseUrl);
            yield return i;
        }
    }
    /// <summary>
    /// Fills the asset templates for one file path. The feed's stored custom instructions get the
    /// same $Path and $Name substitution.
    /// </summary>
    public static IEnumerable<PackageInstallInstructions> GetAssetInstallInstructions(AssetFeed feed, string path)
    {
        foreach (var i in GetAssetInstallInstructionsByFeed(feed))
        {
            // Leading and trailing slashes are dropped before the file name is taken from the last
            // segment. For example, "/docs/a/setup.exe" gives the path "docs/a/setup.exe" and the
            // name "setup.exe".
            var trimmedPath = path.Trim('/');
            // Split always returns at least one element, so LastOrDefault does not yield null
            // here. A path made only of slashes, such as "/", trims to an empty string, so both
            // the path and the name come out empty.
            var fileName = trimmedPath.Split('/').LastOrDefault() ?? string.Empty;
            // Both values are URI-escaped before they are put into the instruction, so spaces and
            // similar characters stay valid in the URL.
            i.Instruction = i.Instruction.Replace("$Path", Uri.EscapeUriString(trimmedPath)).Replace("$Name", Uri.EscapeUriString(fileName));
            yield return i;
        }
    }

    /// <summary>
    /// A new wrapper is made on every call by running the compiled factory for the feed's runtime
    /// type. The factory table is shared; the wrapper is not. The cast inside the factory cannot
    /// fail, because the key is the feed's own type.
    /// </summary>
    private static IPackageFeedWebAss GetPackageFeedWebAss(IPackageFeed feed)
    {
        // The lookup matches the feed's exact runtime type, not a base type or an interface. A
        // feed type derived from a registered one therefore gets no match and ends in this
        // ArgumentException.
        return webAssFactories.Value.TryGetValue(feed.GetType(), out var factory) ? factory(feed)
            : throw new ArgumentException($"There is no FeedUrlFactory for the {feed.GetType().Name} feed type.");
    }

    /// <summary>
    /// Docker feeds are not in the wrapper table, so this builds the base class's layout by hand:
    /// one built-in entry with the docs link, then the stored custom entries.
    /// </summary>
    private static IEnumerable<FeedUsageInstruction> GetDockerFeedUsageInstructions(DockerFeed feed)
    {
        // The built-in entry's Id and Name are the same fixed text. A hidden-names list must
        // contain this exact text to hide it.
        yield return new FeedUsageInstruction
        {
            Id = "Set Up Docker CLI",
            Name = "Set Up Docker CLI",
            Instruction = $"""
                See our {feed.DocsUrl()}  documentation for more information.
                """
        };
        // Each custom row becomes an entry whose Id is the row id as text, flagged IsCustom.
        // Entries keep the order in which the DB call returns the rows.
        foreach (var i in DB.FeedUsageInstructions_GetUsageInstructions(feed.FeedId))
        {
            yield return new FeedUsageInstruction
            {
                Id = i.FeedUsageInstruction_Id.ToString(),
                Name = i.FeedUsageInstruction_Name,
                Instruction = i.FeedUsageInstruction_Instructions,
                IsCustom = true,
            };
        }
    }
    /// <summary>
    /// Asset feeds have no built-in usage entry, so an asset feed with no stored rows shows no
    /// usage instructions at all.
    /// </summary>
    private static IEnumerable<FeedUsageInstruction> GetAssetFeedUsageInstructions(AssetFeed feed)
    {
        foreach (var i in DB.FeedUsageInstructions_GetUsageInstructions(feed.FeedId))
        {
            yield return new FeedUsageInstruction
            {
                Id = i.FeedUsageInstruction_Id.ToString(),
                Name = i.FeedUsageInstruction_Name,
                Instruction = i.FeedUsageInstruction_Instructions,
                IsCustom = true,
            };
        }
    }
    /// <summary>
    /// Yields three built-in asset templates, then the stored custom ones. $Path and $Name stay
    /// unfilled for GetAssetInstallInstructions. The base URL is joined directly to "content/", so
    /// it is expected to end with a slash.
    /// </summary>
    private static IEnumerable<PackageInstallInstructions> GetAssetInstallInstructionsByFeed(AssetFeed feed)
    {
        // fullUrl holds the literal $Path placeholder, so every template below carries it in both
        // the link target and the shown command.
        var fullUrl = feed.ProGetBaseUrl + "content/$Path";
        // The Markdown link target and the URL shown in the code block are the same string, so
        // both get the escaped path during substitution.
        yield return new PackageInstallInstructions
        {
            Id = "URL",
            Name = "URL",
            Instruction = $"""
                To download this asset, you can use [this link]({fullUrl}):
                ```
                {fullUrl}
                ```

                """
        };
        // The output file is named by $Name, the last segment of the asset path. Credentials stay
        // as angle-bracket text for the user to replace.
        yield return new PackageInstallInstructions
        {
            Id = "cURL",
            Name = "cURL",
            Instruction = $"""

                ```
                curl {fullUrl} --output "$Name" --user <user>:<password>
                ```

                """
        };
        // $$ interpolation keeps the single braces of the PowerShell hashtable literal, while
        // {{fullUrl}} is inserted.
        yield return new PackageInstallInstructions
        {
            Id = "PowerShell",
            Name = "PowerShell",
            Instruction = $$"""

                ```
                Invoke-WebRequest {{fullUrl}} -Headers @{"AUTHORIZATION"="Basic " + [System.Convert]::ToBase64String([System.Text.Encoding]::UTF8.GetBytes("<user>:<password>"))} -OutFile "$Name"
                ```

                """
        };
        // Custom install instructions come from the same DB call that package feeds use, keyed by
        // feed id, and are appended after the three built-in templates.
        foreach (var i in DB.Packages_GetInstallInstructions(feed.FeedId))
        {
            yield return new PackageInstallInstructions
            {
                Id = i.PackageInstallInstruction_Id.ToString(),
                Name = i.PackageInstallInstruction_Name,
                Instruction = i.PackageInstallInstruction_Instructions,
                IsCustom = true,
            };
        }
    }
    /// <summary>
    /// The template is a raw string with no interpolation, so $RepositoryName, $TagName and
    /// $RegistryBaseUrl stay as literal text until GetDockerTagInstallInstructions fills them.
    /// </summary>
    private static IEnumerable<PackageInstallInstructions> GetDockerInstallInstructionsByFeed(DockerFeed feed)
    {
        yield return new PackageInstallInstructions
        {
            Id = "Docker Client",
            Name = "Docker Client",
            Instruction = """
                To pull $RepositoryName:$TagName from the docker client, run the following command:
                ```
                docker pull $RegistryBaseUrl$RepositoryName:$TagName
                ```

                """
        };
        // Custom rows follow the single built-in entry, flagged IsCustom, just as for asset feeds.
        foreach (var i in DB.Packages_GetInstallInstructions(feed.FeedId))
        {
            yield return new PackageInstallInstructions
            {
                Id = i.PackageInstallInstruction_Id.ToString(),
                Name = i.PackageInstallInstruction_Name,
                Instruction = i.PackageInstallInstruction_Instructions,
                IsCustom = true,
            };
        }
    }

    /// <summary>
    /// An Ajax endpoint that streams a stored NuGet symbol package. NuGetWebAss builds its URL with
    /// Ajax.GetUrl plus the feedId, packageId and packageVersion query values. A missing or
    /// non-numeric feed id, or a missing package id or version, gets HTTP 400.
    /// </summary>
    [AjaxMethod]
    private static async Task DownloadNuGetSymbolPackage(AhHttpContext context)
    {
        // The feed id is checked and the view privilege validated before the other query values
        // are read. An unauthorized caller therefore learns nothing about packages.
        if (!int.TryParse(context.Request.QueryString["feedId"], out var feedId))
            throw new HttpException(400, "Missing feed id.");
        // The privilege check uses the same feed id that the lookup below uses, so the check and
        // the streamed file concern the same feed.
        WebUserContext.ValidatePrivileges(ProGetSecuredTask.FeedView, feedId);

        // The package id is used as given, both for the symbol lookup and in the download file
        // name.
        var packageId = context.Request.QueryString["packageId"];
        if (string.IsNullOrEmpty(packageId))
            throw new HttpException(400, "Missing package id.");

        // The raw version text goes into the file name, while a parsed copy is used for the
        // lookup. The file name therefore keeps the caller's spelling of the version.
        var packageVersionString = context.Request.QueryString["packageVersion"];
        if (string.IsNullOrEmpty(packageVersionString))
            throw new HttpException(400, "Missing package version.");

        // A feed that exists but is not a NuGet feed gets the same 404 as a missing one.
        using var feed = (ProGet.Feeds.Feed.GetFeed(feedId) as NuGetFeed) ?? throw new HttpException(404, "Feed not found.");
        // A version that cannot be parsed fails in Parse, before any lookup. A missing symbol
        // package gives a 404.
        using var stream = await feed.OpenSymbolPackageAsync(packageId, PackageVersion<NuGetVersion>.Parse(packageVersionString)) ?? throw new HttpException(404, "Package not found.");
        // The file name follows the "<id>.<version>.snupkg" form, for example "Foo.1.2.0.snupkg".
        await context.Response.TransmitStreamAsync(stream, $"{packageId}.{packageVersionString}.snupkg", "application/zip");
    }

    /// <summary>
    /// Wrapper for ApkFeed. Its primary constructor takes exactly the feed type named as the first
    /// type argument, which is what the factory scan looks for, so this nested class alone
    /// registers the format; the other format wrappers below follow the same pattern.
    /// </summary>
    private sealed class ApkWebAss(ApkFeed feed) : PackageFeedWebAss<ApkFeed, IApkPackage>(feed)
    {
        /// <summary>
        /// The add page's BuildUrl method group becomes a Func that takes the feed id;
        /// GetAddPackageLink calls it.
        /// </summary>
        protected override Func<int, string> AddPackageUrlFactory => Pages.Apk.Packages.AddApkPackagePage.BuildUrl;
        /// <summary>
        /// One built-in usage entry: download the feed's public key into the apk keys directory,
        /// then append the base URL to the repositories list. The values are interpolated when the
        /// entry is built, so they come from the feed as it is at that moment.
        /// </summary>
        public override IEnumerable<FeedUsageInstruction> GetDefaultFeedUsageInstructions()
        {
            yield return new FeedUsageInstruction
            {
                Id = "Integrate with APK",
                Name = "Integrate with APK",
                Instruction = $"""
                    To add the **{Feed.FeedName}** repository:

                    ```
                    wget -O "/etc/apk/keys/{Feed.FeedRsaKeyName}.rsa.pub" {this.Feed.PublicKeyUrl}

                    echo "{this.Feed.ProGetBaseUrl}" >> /etc/apk/repositories
                    ```

                    See our {Feed.DocsUrl()} documentation for more information.
                    """
            };
        }
        /// <summary>
        /// The install template is not interpolated, so $PackageName and $PackageVersion remain for
        /// the base GetInstallInstructionsForPackage, which this class does not override.
        /// </summary>
        public override IEnumerable<PackageInstallInstructions> GetDefaultPackageInstallInstructions()
        {
            yield return new PackageInstallInstructions
            {
                Id = "apk",
                Name = "APK",
                Instruction = """
                    ```
                    apk add "$PackageName=$PackageVersion"
                    ```
                    """
            };
        }
    }
    /// <summary>
    /// Wrapper for CargoFeed. It keeps the base per-package substitution and adds two usage entries
    /// and three install templates.
    /// </summary>
    private sealed class CargoWebAss(CargoFeed feed) : PackageFeedWebAss<CargoFeed, ICargoPackage>(feed)
    {
        protected override Func<int, string> AddPackageUrlFactory => Pages.Cargo.Packages.AddCargoPackagePage.BuildUrl;
        /// <summary>
        /// The two usage entries cover replacing the default source and adding a named registry.
        /// Both put "sparse+" in front of the base URL.
        /// </summary>
        public override IEnumerable<FeedUsageInstruction> GetDefaultFeedUsageInstructions()
        {
            yield return new FeedUsageInstruction
            {
                Id = "Set as a cargo proxy",
                Name = "Set as a cargo proxy",
                Instruction = $"""
                    To proxy all cargo requests through the **{Feed.FeedName}** registry, you will need to edit your `.cargo/config.toml` and replace the crates.io vendor.

                    ```
                    [source]

                    [source.proget]
                    registry = "sparse+{Feed.ProGetBaseUrl}"

                    [source.crates-io]
                    replace-with = "proget"
                    ```

                    It is not recommended to change the default registry unless your feed has a connector to crates.io.

                    See our {Feed.DocsUrl()} documentation for more information.
                    """
            };
            // $$ interpolation keeps the braces of the inline TOML table literal, while {{...}}
            // inserts the feed values.
            yield return new FeedUsageInstruction
            {
                Id = "Add as a registry",
                Name = "Add as a registry",
                Instruction = $$"""
                    To add the **{{Feed.FeedName}}** registry as a cargo registry, you can either register it using an environment variable or by adding it to your `.cargo/config.toml` file.

                    To add this via an *environment variable*, you will add the following environment variable:
                    ```
                    CARGO_REGISTRIES_PROGET_INDEX=sparse+{{Feed.ProGetBaseUrl}}
                    ```

                    To add this via the `.config/config.toml` file, you will add the following:
                    ```
                    [registries]
                    proget = {index = "sparse+{{Feed.ProGetBaseUrl}}" }

                    [registry]
                    default = "proget"
                    ```

                    See our {{Feed.DocsUrl()}} documentation for more information.
                    """
            };
        }
        /// <summary>
        /// These templates are $-interpolated but have no holes for the package values, so
        /// $PackageName and $PackageVersion pass through unchanged to the per-package step.
        /// </summary>
        public override IEnumerable<PackageInstallInstructions> GetDefaultPackageInstallInstructions()
        {
            yield return new PackageInstallInstructions
            {
                Id = "Cargo.toml",
                Name = "Cargo.toml",
                Instruction = $"""
                    Add this to the `[dependencies]` table in your `Cargo.toml`:

                    ```
                    [dependencies]
                    $PackageName = "$PackageVersion"
                    ```
                    """
            };
            yield return new PackageInstallInstructions
            {
                Id = "cargo add",
                Name = "cargo add",
                Instruction = $"""
                    Add this to the `[dependencies]` table in your `Cargo.toml`:

                    ```
                    cargo add $PackageName@$PackageVersion
                    ```

                    **Note**:  If you are using ProGet as an additional registry, you will need to specify the registry with the "`--registry`" argument.
                    """
            };
            // Here the base URL is inserted as the --index value when the template is built, while
            // the package name and version stay as placeholders.
            yield return new PackageInstallInstructions
            {
                Id = "cargo install",
                Name = "cargo install",
                Instruction = $"""
                    To build and install this as a Rust binary:

                    ```
                    cargo install $PackageName@$PackageVersion --index {Feed.ProGetBaseUrl}
                    ```

                    *Optionally*: If the crate has multiple binaries, you can specify the binary to install using the `--bin` argument

                    **Note**:  If you specified ProGet in your `.cargo/config.toml`, use `--registry REGISTRY_NAME` in place of the `--index` argument.
                    """
            };
        }
    }
    /// <summary>
    /// Wrapper for ComposerFeed, with two usage entries, two install templates and the base
    /// per-package substitution.
    /// </summary>
    private sealed class ComposerWebAss(ComposerFeed feed) : PackageFeedWebAss<ComposerFeed, IComposerPackage>(feed)
    {
        protected override Func<int, string> AddPackageUrlFactory => Pages.Composer.Packages.AddComposerPackagePage.BuildUrl;
        public override IEnumerable<FeedUsageInstruction> GetDefaultFeedUsageInstructions()
        {
            // Both usage entries register the feed as a global repository named proget. This one
            // also turns off the packagist repository, so every request goes through the feed.
            yield return new FeedUsageInstruction
            {
                Id = "Set as a composer proxy",
                Name = "Set as a composer proxy",
                Instruction = $"""
                    To proxy all composer requests through the **{Feed.FeedName}** repository to composer, you will need to run the following commands:

                    ```
                    composer config repositories.proget -g "composer" "{Feed.ProGetBaseUrl}"
                    composer config -g repo.packagist false
                    ```

                    **Note:** You can also use `php composer.phar` or `composer` for these commands.

                    See our {Feed.DocsUrl()} documentation for more information.
                    """
            };
            yield return new FeedUsageInstruction
            {
                Id = "Add as a repository",
                Name = "Add as a repository",
                Instruction = $"""
                    To add the **{Feed.FeedName}** repository to composer, you will need to run the following commands:

                    ```
                    composer config repositories.proget -g "composer" "{Feed.ProGetBaseUrl}"
                    ```

                    **Note:** You can also use `php composer.phar` or `composer` for these commands.

                    See our {Feed.DocsUrl()} documentation for more information.
                    """
            };
        }

        /// <summary>
        /// The templates are raw strings without interpolation, so every $-placeholder in them is
        /// literal text at this stage, including $PackageGroup.
        /// </summary>
        public override IEnumerable<PackageInstallInstructions> GetDefaultPackageInstallInstructions()
        {
            yield return new PackageInstallInstructions
            {
                Id = "Composer require",
                Name = "Composer require",
                Instruction = """
                Add this to the dependency to your composer application or library

                ```
                composer require $PackageGroup/$PackageName:"$PackageVersion"
                ```
                """
            };
            yield return new PackageInstallInstructions
            {
                Id = "php composer.phar require",
                Name = "php composer.phar require",
                Instruction = """
                Add this to the dependency to your composer application or library

                ```
                php composer.phar require $PackageGroup/$PackageName:"$PackageVersion"
                ```
                """
            };
        }
    }
    /// <summary>
    /// Wrapper for ConanFeed. It overrides the per-package step so that a Conan user/channel suffix
    /// is filled as well.
    /// </summary>
    private sealed class ConanWebAss(ConanFeed feed) : PackageFeedWebAss<ConanFeed, IConanPackage>(feed)
    {
        protected override Func<int, string> AddPackageUrlFactory => Pages.Conan.Packages.AddConanPackagePage.BuildUrl;
        /// <summary>
        /// Fills $PackageName, $PackageVersion and $PackageNS in every default and custom template.
        /// The name comes from the package URL name, not the readable name the base step uses.
        /// </summary>
        public override IEnumerable<PackageInstallInstructions> GetInstallInstructionsForPackage(IConanPackage package)
        {
            // The version text is computed once and reused for every instruction.
            var pkgVersion = package.Version.ToString();
            foreach (var i in this.GetAllPackageInstallInstructions())
            {
                // pkgNs is rebuilt from the raw group on each pass, so "@" and "/_" are applied
                // once per template and never pile up.
                var pkgNs = package.PUrl.Name.Group;
                if (!string.IsNullOrEmpty(pkgNs))
                {
                    // Conan references use "@user/channel". A group without a slash gets "/_" as
                    // its channel. For example, group "acme" gives "@acme/_", while "acme/stable"
                    // stays "@acme/stable". With no group the placeholder is removed.
                    if (!pkgNs.Contains('/'))
                        pkgNs += "/_";
                    pkgNs = "@" + pkgNs;
                }
                // The name is HTML-encoded before it goes into the instruction text.
                i.Instruction = i.Instruction
                    .Replace("$PackageName", HttpUtility.HtmlEncode(package.PUrl.Name.Name) ?? "")
                    .Replace("$PackageVersion", pkgVersion)
                    .Replace("$PackageNS", pkgNs);
                // For example, the conanfile.txt template with name "zlib", version "1.3" and
                // group "acme" becomes "zlib/1.3@acme/_", and with no group it becomes "zlib/1.3".
                yield return i;
            }
        }
        /// <summary>
        /// Conan's remote is added with the feed name as its remote name and the API endpoint URL,
        /// not the base URL that formats such as Conda and Helm use.
        /// </summary>
        public override IEnumerable<FeedUsageInstruction> GetDefaultFeedUsageInstructions()
        {
            yield return new FeedUsageInstruction
            {
                Id = "Set Up Conan",
                Name = "Set Up Conan",
                Instruction = $"""
                    To configure Conan to use this feed, execute the following command:
                    ```
                    conan remote add {Feed.FeedName} {Feed.ApiEndpointUrl}
                    ```
                    Note that if you are using a self-signed certificate with HTTPS, you must also add the `--insecure` argument.
                    """
            };
        }
        /// <summary>
        /// Both templates use the reference form name/version followed by the $PackageNS suffix.
        /// Their Ids are fixed text that differs from the shown Names.
        /// </summary>
        public override IEnumerable<PackageInstallInstructions> GetDefaultPackageInstallInstructions()
        {
            yield return new PackageInstallInstructions
            {
                Id = "conanfiletxt",
                Name = "conanfile.txt",
                Instruction = """
                    If using `conanfile.txt`, add the following line to the `[requires]` section:
                    ```
                    $PackageName/$PackageVersion$PackageNS
                    ```
                    """
            };
            yield return new PackageInstallInstructions
            {
                Id = "conanfilepy",
                Name = "conanfile.py",
                Instruction = """
                    If using `conanfile.py`, add the following to the Conan recipe class:
                    ```
                    def requirements(self):
                        self.requires("$PackageName/$PackageVersion$PackageNS")
                    ```
                    """
            };
        }
    }
    /// <summary>
    /// Wrapper for CondaFeed, with one usage entry, one install template and the base per-package
    /// substitution.
    /// </summary>
    private sealed class CondaWebAss(CondaFeed feed) : PackageFeedWebAss<CondaFeed, ICondaPackage>(feed)
    {
        protected override Func<int, string> AddPackageUrlFactory => Pages.Conda.Packages.AddCondaPackagePage.BuildUrl;
        /// <summary>
        /// The single usage entry adds the base URL as a conda channel.
        /// </summary>
        public override IEnumerable<FeedUsageInstruction> GetDefaultFeedUsageInstructions()
        {
            yield return new FeedUsageInstruction
            {
                Id = "Set Up Conda",
                Name = "Set Up Conda",
                Instruction = $"""
                    To add the **{Feed.FeedName}** repository to your local list of Conda channels:

                    ```
                    conda config --add channels {Feed.ProGetBaseUrl}
                    ```

                    See our {Feed.DocsUrl()}  documentation for more information.
                    """
            };
        }
        /// <summary>
        /// Only $PackageName and $PackageVersion appear, so the base substitution fills everything,
        /// using conda's name=version pin form.
        /// </summary>
        public override IEnumerable<PackageInstallInstructions> GetDefaultPackageInstallInstructions()
        {
            yield return new PackageInstallInstructions
            {
                Id = "conda",
                Name = "conda",
                Instruction = """
                    To install $PackageName using conda, run the following command after adding the repo:
                    ```
                    conda install $PackageName=$PackageVersion
                    ```

                    """
            };
        }
    }
    /// <summary>
    /// Wrapper for CranFeed, with one usage entry, one install template and the base per-package
    /// substitution.
    /// </summary>
    private sealed class CranWebAss(CranFeed feed) : PackageFeedWebAss<CranFeed, ICranPackage>(feed)
    {
        protected override Func<int, string> AddPackageUrlFactory => Pages.Cran.Packages.AddCranPackagePage.BuildUrl;
        public override IEnumerable<FeedUsageInstruction> GetDefaultFeedUsageInstructions()
        {
            // $$ keeps the braces of the R local({...}) block literal, while {{...}} inserts the
            // feed name, base URL and docs link.
            yield return new FeedUsageInstruction
            {
                Id = "Integrate with R",
                Name = "Integrate with R",
                Instruction = $$"""
                    To set the **{{Feed.FeedName}}** as the default CRAN repository, run this statement in R:

                    ```
                    local({r <- getOption("repos")
                        r["CRAN"] <- "{{this.Feed.ProGetBaseUrl}}" 
                        options(repos=r)
                    })
                    ```

                    See our {{Feed.DocsUrl()}} documentation for more information.
                    """
            };
        }
        /// <summary>
        /// The template names only the package, so the version substitution finds nothing to
        /// replace.
        /// </summary>
        public override IEnumerable<PackageInstallInstructions> GetDefaultPackageInstallInstructions()
        {
            yield return new PackageInstallInstructions
            {
                Id = "R",
                Name = "R",
                Instruction = """
                    ```
                    install.packages("$PackageName")
                    ```
                    """
            };
        }
    }
    /// <summary>
    /// Wrapper for Debian2Feed. Its usage entry is built from the feed's current distributions and
    /// components, and its install template uses the base per-package substitution.
    /// </summary>
    private sealed class Debian2WebAss(Debian2Feed feed) : PackageFeedWebAss<Debian2Feed, IDebian2Package>(feed)
    {
        protected override Func<int, string> AddPackageUrlFactory => Pages.Debian2.Packages.AddDebianPackagePage.BuildUrl;
        /// <summary>
        /// Builds one apt entry. The key path, the list file name and the example distribution and
        /// components all come from the feed at the time of the call.
        /// </summary>
        public override IEnumerable<FeedUsageInstruction> GetDefaultFeedUsageInstructions()
        {
            // Kept in a local so that the GetBaseUrl local function below can use it.
            var feed = this.Feed;

            // Returns the base URL for the apt source line. When the feed is not open to anonymous
            // viewing, user info is added to show where credentials go: "user" for an anonymous
            // viewer or the signed-in user's name, with the literal password "password".
            string GetBaseUrl()
            {
                var baseUrl = feed.ProGetBaseUrl;
                // The check uses the anonymous user, not the current one, so credentials appear
                // whenever the feed needs them, even on a page viewed by a signed-in user.
                if (!new UserContext(Extensibility.UserDirectories.UserDirectory.AnonymousUser).CanPerformTask(new ScopedTask(ProGetSecuredTask.FeedView, feed.FeedId)))
                    baseUrl = new UriBuilder(baseUrl) { UserName = WebUserContext.IsAnonymous ? "user" : WebUserContext.UserInfo.Name, Password = "password" }.ToString();
                return baseUrl;
            }

            // The lower-cased feed name names the key file and the sources list file. In the key
            // URL it is also escaped.
            var feedName = feed.FeedName.ToLowerInvariant();

            // Stays null if reading the distributions throws, which later selects the distribution
            // placeholder.
            List<string>? distros = null;
            // Component names are kept unique without regard to case and are sorted, so each
            // appears once in the example line.
            SortedSet<string> components = new(StringComparer.OrdinalIgnoreCase);
            // Any failure while listing distributions or components is swallowed. The instruction
            // is still produced, with the placeholders below.
            try
            {
                // Distributions are sorted so the first one, used as the example, is stable
                // between page loads.
                distros = [.. feed.GetDistros()];
                distros.Sort();
                // The components of all distributions go into one set, and architectures are
                // dropped.
                foreach (var di in distros)
                {
                    foreach (var (component, _) in feed.GetComponentsAndArchitectures(di))
                        components.Add(component);
                }
            }
            catch { }

            // When no distribution could be read, the placeholder "<distribution>" is shown
            // instead.
            var distribution = distros?.FirstOrDefault() ?? "<distribution>";
            // string.Join puts single spaces between the sorted, case-insensitively unique names,
            // for example "contrib main"; an empty set joins to an empty string.
            var componentList = AH.CoalesceString(string.Join(' ', components), "[components]");

            // The key URL uses the escaped lower-case name, while the key file and list file paths
            // use it unescaped. The key download uses the plain base URL, while the source line
            // uses GetBaseUrl, which may carry credential placeholders.
            yield return new FeedUsageInstruction
            {
                Id = "Integrate with apt",
                Name = "Integrate with apt",
                Instruction = $"""
                    To add the **{feed.FeedName}** repository:

                    ```
                    sudo curl -fsSL -o /etc/apt/keyrings/{feedName}.gpg {feed.ProGetBaseUrl}keys/{Uri.EscapeDataString(feedName)}.gpg

                    echo "deb [signed-by=/etc/apt/keyrings/{feedName}.gpg] {GetBaseUrl()} {distribution} {componentList}" | sudo tee "/etc/apt/sources.list.d/proget-{feedName}.list"
                    ```

                    ProGet feeds added to apt are scoped to one distribution, and optionally to one or more components. Replace **{distribution}** in
                    the instructions above with whichever distribution is appropriate, and **{componentList}** with the desired list of components.

                    See our {feed.DocsUrl()} documentation for more information.
                    """
            };
        }
        /// <summary>
        /// Id and Name are both the localized tab title, so the Id depends on the localization
        /// text.
        /// </summary>
        public override IEnumerable<PackageInstallInstructions> GetDefaultPackageInstallInstructions()
        {
            // The {"$PackageVersion"} hole inserts the placeholder text itself, so the base
            // substitution still finds it.
            yield return new PackageInstallInstructions
            {
                Id = Localization.FeedUrlProvider.Debian.InstallInstructions.Apt.TabTitle.ToString(),
                Name = Localization.FeedUrlProvider.Debian.InstallInstructions.Apt.TabTitle.ToString(),
                Instruction = $"""
                    ```
                    sudo apt update
                    sudo apt install "$PackageName={"$PackageVersion"}"
                    ```
                    """
            };
        }
    }
    /// <summary>
    /// Wrapper for HelmFeed. It overrides the per-package step to fill repository placeholders and
    /// uses normalized versions.
    /// </summary>
    private sealed class HelmWebAss(HelmFeed feed) : PackageFeedWebAss<HelmFeed, IHelmChart>(feed)
    {
        protected override Func<int, string> AddPackageUrlFactory => Pages.Helm.Charts.AddHelmChartPage.BuildUrl;
        /// <summary>
        /// One usage entry. An Artifact Hub note is appended only when a connector uses that API.
        /// </summary>
        public override IEnumerable<FeedUsageInstruction> GetDefaultFeedUsageInstructions()
        {
            var feed = this.Feed;
            // The Artifact Hub note is added only when some connector uses the Artifact Hub API.
            // Otherwise it is null and adds nothing to the text.
            var artifactHubNote = feed.Connectors.Any(c => c.UseArtifactHubApi)
                ? "### Artifact Hub Note\nThis feed has a connector to ArtifactHub.io, the public database for Helm repositories and their charts." +
                    "\n\nCharts accessed through this connector will have a prefix that indicates the Artifact Hub repository the chart comes from." +
                    " For example, `prometheus-community/kube-prometheus-stack` is for a chart named `kube-prometheus-stack` in the the `prometheus-community` repository." +
                    "\n\nIf you wish to install these charts using this feed, you'll need to also add the corresponding repository (e.g. `prometheus-community`)."
                : null;
            // A null note interpolates as an empty string, which leaves only an empty last line.
            yield return new FeedUsageInstruction
            {
                Id = "Integrate with Helm",
                Name = "Integrate with Helm",
                Instruction = $"""
                    To add the **{feed.FeedName}** repository to your local list of chart repositories:

                    ```
                    helm repo add proget {feed.ProGetBaseUrl}
                    ```

                    Note that local repositories are cached and you may need to run **helm repo update $RepositoryName** before installing a chart.*

                    See our {feed.DocsUrl()}  documentation for more information.
                    {artifactHubNote}
                    """
            };
        }
        /// <summary>
        /// The template also uses $RepositoryName and $RepositoryUrl, so it needs the override
        /// below to be filled completely.
        /// </summary>
        public override IEnumerable<PackageInstallInstructions> GetDefaultPackageInstallInstructions()
        {
            yield return new PackageInstallInstructions
            {
                Id = "helm",
                Name = Localization.FeedUrlProvider.Helm.InstallInstructions.Helm.TabTitle.ToString(),
                Instruction = """

                    ### Add repository
                    ```
                    helm repo add $RepositoryName $RepositoryUrl
                    ```

                    *Note that local repositories are cached and you may need to run **helm repo update $RepositoryName** before installing a chart.*

                    ### Install chart
                    ```
                    helm install my-$PackageName $RepositoryName/$PackageName --version $PackageVersion
                    ```

                    *Note that **my-$PackageName** corresponds to the release name, feel free to change it to suit your needs. You can also add additional flags to the **helm install** command if you need to.*

                    """
            };
        }
        /// <summary>
        /// Fills repository name, repository URL, name and version. The version is the normalized
        /// unique string, where the base step uses the original string.
        /// </summary>
        public override IEnumerable<PackageInstallInstructions> GetInstallInstructionsForPackage(IHelmChart package)
        {
            // Charts without a group use the repository name "proget" and the feed base URL.
            // Charts with a group, which come from Artifact Hub, use the group as both the
            // repository name and the URL suffix.
            var repositoryName = package.PUrl.Name.Group ?? "proget";
            // For example, group "prometheus-community" gives that text as the repository name and
            // the base URL followed directly by it as the URL; no group gives "proget" and the
            // bare base URL.
            var repositoryUrl = package.PUrl.Name.Group == null ? Feed.ProGetBaseUrl : Feed.ProGetBaseUrl + package.PUrl.Name.Group;
            foreach (var i in this.GetAllPackageInstallInstructions())
            {
                i.Instruction = i.Instruction
                    .Replace("$RepositoryName", repositoryName)
                    .Replace("$RepositoryUrl", repositoryUrl)
                    .Replace("$PackageName", package.Name)
                    .Replace("$PackageVersion", package.Version.ToNormalizedUniqueString());
                yield return i;
            }
        }
    }
    /// <summary>
    /// Wrapper for Maven2Feed. It overrides the per-package step so the group is filled as well.
    /// </summary>
    private sealed class Maven2WebAss(Maven2Feed feed) : PackageFeedWebAss<Maven2Feed, IMaven2Artifact>(feed)
    {
        protected override Func<int, string> AddPackageUrlFactory => Pages.Maven2.Artifacts.AddMaven2ArtifactPage.BuildUrl;
        /// <summary>
        /// Two usage entries, one for publishing and one for mirroring, both built around the API
        /// endpoint URL. The repository, server, profile and mirror ids are all "proget", so they
        /// refer to one another.
        /// </summary>
        public override IEnumerable<FeedUsageInstruction> GetDefaultFeedUsageInstructions()
        {
            var feed = this.Feed;
            // The server block matches the distributionManagement repository by its id, which is
            // how Maven links the API key to publishing.
            yield return new FeedUsageInstruction
            {
                Id = "Set Up Publishing",
                Name = "Set Up Publishing",
                Instruction = $"""
                    To configure maven to publish your artifacts to ProGet, you will need to configure your project's `pom.xml` file to connect to ProGet.  To do this, you will need to add the following `distributionManagement` node right before the close of the `project` node.
                    ```
                    <project>
                        ...
                        <distributionManagement>
                            <repository>
                                <id>proget</id>
                                <name>ProGet</name>
                                <url>{feed.ApiEndpointUrl}</url>
                                <layout>default</layout>
                            </repository>
                        </distributionManagement>
                    </project>
                    ```

                    **Note:** If your feed requires authentication to push artifacts, you will also need to add a `server` in your {PrivobexDocsLink.MavenSettingsXml("settings.xml file", null)}.

                    To do this, generate an API key in ProGet, then add the following `server` block under `settings/servers` in your `settings.xml`:
                    ```
                    <settings>
                        ...
                        <servers>
                            <server>
                                <id>proget</id>
                                <username>api</username>
                                <password>«API_KEY_FROM_PROGET»</password>
                            </server>
                        </servers>
                        ...
                    <settings>
                    ```

                    See our {feed.DocsUrl()} documentation for more information.
                    """
            };

            // The same URL goes into the profile's property, repository and plugin repository, and
            // the mirror with mirrorOf * sends every Maven request to the feed.
            yield return new FeedUsageInstruction
            {
                Id = "Set Up Mirroring",
                Name = "Set Up Mirroring",
                Instruction = $"""
                    To configure Maven to pull all artifacts using your ProGet feed, you will need to modify your {PrivobexDocsLink.MavenSettingsXml("settings.xml file", null)}.

                    First, you will need to add a ProGet profile to your `settings.xml` file.
                    ```
                    <settings>
                        ...
                        <profiles>
                            <profile>
                                <id>proget</id>
                                <properties>
                                    <distribution-repository>{feed.ApiEndpointUrl}</distribution-repository>
                                </properties>
                                <repositories>
                                    <repository>
                                        <id>proget</id>
                                        <url>{feed.ApiEndpointUrl}</url>
                                        <snapshots><enabled>true</enabled></snapshots>
                                        <releases><enabled>true</enabled></releases>
                                    </repository>
                                </repositories>
                                <pluginRepositories>
                                    <pluginRepository>
                                        <id>proget</id>
                                        <url>{feed.ApiEndpointUrl}</url>
                                        <snapshots><enabled>true</enabled></snapshots>
                                        <releases><enabled>true</enabled></releases>
                                    </pluginRepository>
                                </pluginRepositories>
                            </profile>
                            ...
                        <profiles>
                        <activeProfiles>
                            <activeProfile>ProGet</activeProfile>
                            ...
                        </activeProfiles>
                        ...
                    </settings>
                    ```

                    Next, you will need to add a mirror to your `settings.xml` to redirect all Maven requests to your ProGet feed.
                    ```
                    <settings>
                        ...
                        <mirrors>
                            <mirror>
                                <id>proget</id>
                                <name>ProGet</name>
                                <url>{feed.ApiEndpointUrl}</url>
                                <mirrorOf>*</mirrorOf>
                            </mirror>
                        </mirrors>
                        ...
                    </settings>
                    ```

                    See our {feed.DocsUrl()} documentation for more information.
                    """
            };
        }
        /// <summary>
        /// Three templates, for a Maven dependency, a Maven plugin and a Gradle dependency, all
        /// using group, name and version placeholders.
        /// </summary>
        public override IEnumerable<PackageInstallInstructions> GetDefaultPackageInstallInstructions()
        {
            yield return new PackageInstallInstructions
            {
                Id = "MavenDependency",
                Name = "Maven Dependency",
                Instruction = """
                Add the following dependency to your pom.xml under the `project/dependencies` element:
                ```
                <dependency>
                    <groupId>$PackageGroup</groupId>
                    <artifactId>$PackageName</artifactId>
                    <version>$PackageVersion</version>
                </dependency>
                ```
                """
            };
            yield return new PackageInstallInstructions
            {
                Id = "MavenPlugIn",
                Name = "Maven Plugin",
                Instruction = """
                Add the following plugin to your pom.xml under the `project/build/plugins` element along with any additional configurations needed:
                ```
                <plugin>
                    <groupId>$PackageGroup</groupId>
                    <artifactId>$PackageName</artifactId>
                    <version>$PackageVersion</version>
                </plugin>
                ```
                """
            };
            // Gradle takes the coordinate as one group:name:version string.
            yield return new PackageInstallInstructions
            {
                Id = "Gradle",
                Name = "Gradle Dependency",
                Instruction = """
                Add the following dependency to your build.gradle under the `dependencies` property:
                ```
                implementation '$PackageGroup:$PackageName:$PackageVersion'
                ```
                """
            };
        }
        /// <summary>
        /// Name and group come separately from the package URL, not as the readable combined name,
        /// so each fills its own element. The version is the original string, as in the base step.
        /// </summary>
        public override IEnumerable<PackageInstallInstructions> GetInstallInstructionsForPackage(IMaven2Artifact package)
        {
            foreach (var i in this.GetAllPackageInstallInstructions())
            {
                i.Instruction = i.Instruction
                    .Replace("$PackageName", package.PUrl.Name.Name)
                    .Replace("$PackageGroup", package.PUrl.Name.Group)
                    .Replace("$PackageVersion", package.Version.OriginalString);
                yield return i;
            }
        }
    }
    /// <summary>
    /// Wrapper for NpmFeed. It adds a tag editing link and keeps the base per-package substitution.
    /// </summary>
    private sealed class NpmWebAss(NpmFeed feed) : PackageFeedWebAss<NpmFeed, INpmPackage>(feed)
    {
        protected override Func<int, string> AddPackageUrlFactory => Pages.Npm.Packages.AddNpmPackagePage.BuildUrl;
        /// <summary>
        /// Adds one Edit Tags modal link for any package that is not remote. The page URL is built
        /// from the feed id, the readable name and the version text.
        /// </summary>
        protected override IEnumerable<A> GetPackageExtraLinks(INpmPackage package)
        {
            // Tags can be edited only for packages stored in this feed, never for remote-only
            // ones.
            if (package.PackageState != FeedPackageState.Remote)
            {
                yield return new A(Pages.Npm.Packages.EditNpmPackageTagsPage.BuildUrl(this.Feed.FeedId, package.PUrl.Name.ToReadableName(), package.Version.ToString()), "Edit Tags").ToModalLink();
            }
        }
        /// <summary>
        /// Two usage entries, one for setting the registry globally and one per scope. $$ keeps
        /// {ENCODEDAPIKEY}, {SCOPE} and similar braces as literal text for the user to replace.
        /// </summary>
        public override IEnumerable<FeedUsageInstruction> GetDefaultFeedUsageInstructions()
        {
            yield return new FeedUsageInstruction
            {
                Id = "npm Client Setup",
                Name = "npm Client Setup",
                Instruction = $$"""

                    Register the repository endpoint.
                    ```
                    [~]$ npm config set registry {{this.Feed.ApiEndpointUrl}}
                    ```
                    To make {ENCODEDAPIKEY}, please encode the string in the format of "api:{APIKEY}" or "{USER NAME}:{USER PASSWORD}".
                    ```
                    [~]$ npm config set _auth {ENCODEDAPIKEY}
                    [~]$ npm config set email {email address}
                    ```

                    See our {{this.Feed.DocsUrl()}}  documentation for more information.

                    """
            };
            yield return new FeedUsageInstruction
            {
                Id = "npm Scoped Setup",
                Name = "npm Scoped Setup",
                Instruction = $$"""

                    Register the scoped repository endpoint.
                    ```
                    [~]$ npm config set @{SCOPE}:registry {{this.Feed.ApiEndpointUrl}}
                    ```
                    To make {ENCODEDAPIKEY}, please encode the string in the format of "api:{APIKEY}" or "{USER NAME}:{USER PASSWORD}".
                    ```

                    [~]$ npm config set @{SCOPE}:always-auth true
                    [~]$ npm config set @{SCOPE}:_auth {ENCODEDAPIKEY}
                    [~]$ npm config set @{SCOPE}:email {email address}
                    ```

                    See our {{this.Feed.DocsUrl()}}  documentation for more information.

                    """
            };
        }
        /// <summary>
        /// Both templates use the localized tab titles as Id and Name. The commands go in through
        /// holes that hold constant text, so their $-placeholders survive for the base
        /// substitution.
        /// </summary>
        public override IEnumerable<PackageInstallInstructions> GetDefaultPackageInstallInstructions()
        {
            yield return new PackageInstallInstructions
            {
                Id = Localization.FeedUrlProvider.Npm.InstallInstructions.Console.TabTitle.ToString(),
                Name = Localization.FeedUrlProvider.Npm.InstallInstructions.Console.TabTitle.ToString(),
                Instruction = $"""
                    {Localization.FeedUrlProvider.Npm.InstallInstructions.Console.Caption("$PackageName")}
                    ```
                    {"npm install $PackageName@$PackageVersion"}
                    ```

                    """
            };
            // yarn add takes the same name@version form as npm install.
            yield return new PackageInstallInstructions
            {
                Id = Localization.FeedUrlProvider.Npm.InstallInstructions.Yarn.TabTitle.ToString(),
                Name = Localization.FeedUrlProvider.Npm.InstallInstructions.Yarn.TabTitle.ToString(),
                Instruction = $"""
                    {Localization.FeedUrlProvider.Npm.InstallInstructions.Console.Caption("$PackageName")}
                    ```
                    {"yarn add $PackageName@$PackageVersion"}
                    ```

                    """
            };
        }
    }
    /// <summary>
    /// Wrapper for NuGetFeed. It serves the NuGet, Chocolatey and PowerShell feed types and chooses
    /// its templates by FeedType.
    /// </summary>
    private sealed class NuGetWebAss(NuGetFeed feed) : PackageFeedWebAss<NuGetFeed, ICanonicalNuGetPackage>(feed)
    {
        protected override Func<int, string> AddPackageUrlFactory => Pages.NuGet.Packages.AddNuGetPackagePage.BuildUrl;
        /// <summary>
        /// Adds up to two symbol download links depending on SymbolServerSupport. Any other value
        /// of that setting adds none.
        /// </summary>
        protected override IEnumerable<A> GetPackageExtraLinks(ICanonicalNuGetPackage package)
        {
            // The package download URL is relative to the feed API URL. A query flag is appended
            // to it below.
            var downloadUrl = this.Feed.RelativeFeedApiUrl + package.DownloadUrl;

            // Legacy and Mixed support offer the full package with symbols. This applies only
            // while the symbol server is on and symbol files are stripped from the normal
            // download.
            switch (this.Feed.SymbolServerSupport)
            {
                case SymbolServerSupport.Legacy:
                case SymbolServerSupport.Mixed:
                    // For example, Legacy with the symbol server enabled and symbol stripping on
                    // yields the with-symbols link; turning either flag off yields nothing from
                    // this switch.
                    if (this.Feed.SymbolServerEnabled && this.Feed.StripSymbolFiles)
                        yield return new A("Download with Symbols")
                        {
                            Href = downloadUrl + "?includeSymbols=y"
                        };
                    break;
            }

            // A second switch is used so that Mixed falls into both sets of cases and can yield
            // both links.
            switch (this.Feed.SymbolServerSupport)
            {
                case SymbolServerSupport.Snupkg:
                case SymbolServerSupport.Mixed:
                    // A database query runs per package view. The link appears only when a symbol
                    // package is stored for this exact normalized version.
                    var symbolPackage = DB.NuGet_GetSymbolPackage(this.Feed.FeedId, package.PUrl.Name.Name, package.Version.ToNormalizedUniqueString());
                    if (symbolPackage != null)
                    {
                        // Points at DownloadNuGetSymbolPackage. The id and the normalized version
                        // are escaped with EscapeDataString so they stay intact as query values,
                        // and the endpoint reads them back under the same names.
                        var symbolLink = new A("Download Symbol Package")
                        {
                            Href = $"{Ajax.GetUrl(DownloadNuGetSymbolPackage)}?feedId={this.Feed.FeedId}&packageId={Uri.EscapeDataString(package.Name)}&packageVersion={Uri.EscapeDataString(package.Version.ToNormalizedUniqueString())}"
                        };
                        yield return symbolLink;
                    }
                    break;
            }
        }
        /// <summary>
        /// Only constant text, the API endpoint URL and the feed name are built in here;
        /// $PackageName and $PackageVersion stay for the base per-package step.
        /// </summary>
        public override IEnumerable<PackageInstallInstructions> GetDefaultPackageInstallInstructions()
        {
            // The feed type decides which clients' syntax is produced.
            var type = this.Feed.FeedType;

            // Builds the shared argument tail. Chocolatey uses double-dash lower-case switches,
            // while NuGet and PowerShell use the PowerShell style. For example, NuGet gives
            // "$PackageName -Version $PackageVersion -Source <url>", and Chocolatey gives
            // "$PackageName --version $PackageVersion --source <url>".
            var args = new StringBuilder();
            args.Append("$PackageName");
            args.Append(' ');
            if (type == FeedType.Chocolatey)
                args.Append("--version ");
            else
                args.Append("-Version ");
            args.Append("$PackageVersion");
            args.Append(' ');
            if (type == FeedType.Chocolatey)
                args.Append("--source ");
            else
                args.Append("-Source ");
            // The API endpoint URL is fixed into the argument tail now, so only the name and
            // version remain as placeholders.
            args.Append(this.Feed.ApiEndpointUrl);

            // Only the NuGet, Chocolatey and PowerShell feed types yield entries here. Any other
            // type yields none.
            if (type == FeedType.NuGet)
            {
                // nuget install and Install-Package share the same tail, so both use -Version and
                // -Source.
                yield return new PackageInstallInstructions
                {
                    Id = Localization.FeedUrlProvider.NuGet.InstallInstructions.Client.TabTitle.ToString(),
                    Name = Localization.FeedUrlProvider.NuGet.InstallInstructions.Client.TabTitle.ToString(),
                    Instruction = $"""
                    {Localization.FeedUrlProvider.NuGet.InstallInstructions.Client.Caption("$PackageName")}
                    ```
                    {"nuget install " + args}
                    ```

                    """
                };
                yield return new PackageInstallInstructions
                {
                    Id = Localization.FeedUrlProvider.NuGet.InstallInstructions.Console.TabTitle.ToString(),
                    Name = Localization.FeedUrlProvider.NuGet.InstallInstructions.Console.TabTitle.ToString(),
                    Instruction = $"""
                    {Localization.FeedUrlProvider.NuGet.InstallInstructions.Console.Caption("$PackageName")}
                    ```
                    {"Install-Package " + args}
                    ```

                    """
                };
                // The PackageReference form names no source; besides the name, it carries only the
                // version.
                yield return new PackageInstallInstructions
                {
                    Id = Localization.FeedUrlProvider.NuGet.InstallInstructions.PackageReference.TabTitle.ToString(),
                    Name = Localization.FeedUrlProvider.NuGet.InstallInstructions.PackageReference.TabTitle.ToString(),
                    Instruction = $"""
                    {Localization.FeedUrlProvider.NuGet.InstallInstructions.PackageReference.Caption}
                    ```
                    {"<PackageReference Include=\"$PackageName\" Version=\"$PackageVersion\" />"}
                    ```

                    """
                };
            }
            else if (type == FeedType.Chocolatey)
            {
                // Chocolatey gets the same tail in its double-dash form.
                yield return new PackageInstallInstructions
                {
                    Id = Localization.FeedUrlProvider.NuGet.InstallInstructions.Chocolatey.TabTitle.ToString(),
                    Name = Localization.FeedUrlProvider.NuGet.InstallInstructions.Chocolatey.TabTitle.ToString(),
                    Instruction = $"""
                    {Localization.FeedUrlProvider.NuGet.InstallInstructions.Chocolatey.Caption("$PackageName")}
                    ```
                    {"choco install " + args}
                    ```

                    """
                };
            }
            else if (type == FeedType.PowerShell)
            {
                // The module install names its repository by the feed name, the same name under
                // which the Register-PSRepository entry below registers it.
                yield return new PackageInstallInstructions
                {
                    Id = Localization.FeedUrlProvider.NuGet.InstallInstructions.PowerShellModule.TabTitle.ToString(),
                    Name = Localization.FeedUrlProvider.NuGet.InstallInstructions.PowerShellModule.TabTitle.ToString(),
                    Instruction = $"""
                    {Localization.FeedUrlProvider.NuGet.InstallInstructions.PowerShellRepository.Caption("$PackageName")}
                    ```
                    {"Install-Module -Name \"$PackageName\" -RequiredVersion \"$PackageVersion\" -Repository \"" + this.Feed.FeedName + "\""}
                    ```

                    """
                };
                yield return new PackageInstallInstructions
                {
                    Id = Localization.FeedUrlProvider.NuGet.InstallInstructions.PowerShellRepository.TabTitle.ToString(),
                    Name = Localization.FeedUrlProvider.NuGet.InstallInstructions.PowerShellRepository.TabTitle.ToString(),
                    Instruction = $"""
                    {Localization.FeedUrlProvider.NuGet.InstallInstructions.Client.Caption(this.Feed.FeedName)}
                    ```
                    {$"Register-PSRepository -Name \"{this.Feed.FeedName}\" -SourceLocation \"{this.Feed.ApiEndpointUrl}\""}
                    ```

                    """
                };
            }
        }
        /// <summary>
        /// The usage entries follow the same three branches as the install templates, and each is
        /// marked IsCustom false.
        /// </summary>
        public override IEnumerable<FeedUsageInstruction> GetDefaultFeedUsageInstructions()
        {
            var type = this.Feed.FeedType;

            // As with the install instructions, a feed type other than these three yields no
            // default usage instruction.
            if (type == FeedType.NuGet)
            {
                // Step 3 holds the API endpoint URL. The tutorial and docs links are produced by
                // helper calls when the entry is built.
                yield return new FeedUsageInstruction
                {
                    Id = "Set Up Visual Studio",
                    Name = "Set Up Visual Studio",
                    Instruction = $"""
                        To configure Visual Studio to use this NuGet feed:
                        1. Go to _Tools > NuGet Package Manager > Package Manager Settings > Package Sources_
                        2. Add a new package source by clicking the "+" icon in the upper right corner
                        3. Enter a name and set the source URL to {this.Feed.ApiEndpointUrl}
                        4. Click the _Update_ button to the right of the source URL

                        Once you've done that, you can install packages from this feed instead of the public gallery. Check the {PrivobexDotComLinks.NuGetTutorial("Getting Started with NuGet Feeds in ProGet and Visual Studio Tutorial", null)} to learn more.

                        See our {this.Feed.DocsUrl()}  documentation for more information.
                        """,
                    IsCustom = false,
                };
            }
            else if (type == FeedType.PowerShell)
            {
                // The same Register-PSRepository command appears in the PowerShell install
                // templates, so both register the repository under the feed name.
                yield return new FeedUsageInstruction
                {
                    Id = "Set Up PowerShell",
                    Name = "Set Up PowerShell",
                    Instruction = $"""
                        To configure PowerShell to use this PowerShell feed, open a PowerShell prompt and run the following command:
                        ```
                        Register-PSRepository -Name "{this.Feed.FeedName}" -SourceLocation "{this.Feed.ApiEndpointUrl}"
                        ```

                        See our {this.Feed.DocsUrl()}  documentation for more information.
                        """,
                    IsCustom = false,
                };
            }
            else if (type == FeedType.Chocolatey)
            {
                // Chocolatey feeds get only the docs pointer.
                yield return new FeedUsageInstruction
                {
                    Id = "Set Up Chocolatey",
                    Name = "Set Up Chocolatey",
                    Instruction = $"""
                        See our {this.Feed.DocsUrl()}  documentation for more information.
                        """,
                    IsCustom = false,
                };
            }
        }
    }
    /// <summary>
    /// Wrapper for OpenVsxFeed. It returns one usage entry and one install entry, and its install
    /// text has no placeholders.
    /// </summary>
    private sealed class OpenVsxWebAss(OpenVsxFeed feed) : PackageFeedWebAss<OpenVsxFeed, IOpenVsxPackage>(feed)
    {
        protected override Func<int, string> AddPackageUrlFactory => Pages.OpenVsx.Packages.AddPackagePage.BuildUrl;
        /// <summary>
        /// $$ is needed because both the JSON and the {publisher}/{name} URL templates in the
        /// snippet use single braces that must stay literal.
        /// </summary>
        public override IEnumerable<FeedUsageInstruction> GetDefaultFeedUsageInstructions()
        {
            // A collection expression is returned here instead of an iterator. The entries are
            // built once per call.
            return
            [
                new FeedUsageInstruction
                {
                    // All four URLs start with the API endpoint URL, followed directly by vscode,
                    // gallery or unpkg paths, so that URL is expected to end with a slash.
                    Id = "Set Up Code/VSCodium",
                    Name = "Set Up Code/VSCodium",
                    Instruction = $$"""
                        Add the following property to your `product.json` file:
                        ```
                        "extensionsGallery": {
                          "serviceUrl": "{{this.Feed.ApiEndpointUrl}}vscode/gallery",
                          "itemUrl": "{{this.Feed.ApiEndpointUrl}}vscode/item",
                          "extensionUrlTemplate": "{{this.Feed.ApiEndpointUrl}}gallery/{publisher}/{name}/latest",
                          "resourceUrlTemplate": "{{this.Feed.ApiEndpointUrl}}unpkg/{publisher}/{name}/{version}/{path}",
                          "cacheUrl": "",
                          "controlUrl": ""
                        }
                        ```
                        Note that the official Microsoft-published Visual Studio Code does not support directly
                        using a private extension repository in this way. See our {{this.Feed.DocsUrl()}} documentation
                        for more information. 
                        """
                }
            ];
        }

        /// <summary>
        /// The single install entry has no placeholders, so per-package substitution leaves it
        /// unchanged.
        /// </summary>
        public override IEnumerable<PackageInstallInstructions> GetDefaultPackageInstallInstructions()
        {
            return
            [
                new PackageInstallInstructions
                {
                    Id = "Code/VSCodium",
                    Name = "Code/VSCodium",
                    Instruction = "Install the extension from the Extensions tab."
                }
            ];
        }
    }
    /// <summary>
    /// Wrapper for PubFeed, with one usage entry, two install templates and the base per-package
    /// substitution.
    /// </summary>
    private sealed class PubWebAss(PubFeed feed) : PackageFeedWebAss<PubFeed, IPubPackage>(feed)
    {
        protected override Func<int, string> AddPackageUrlFactory => Pages.Pub.Packages.AddPubPackagePage.BuildUrl;
        /// <summary>
        /// The single usage entry sets PUB_HOSTED_URL to the base URL.
        /// </summary>
        public override IEnumerable<FeedUsageInstruction> GetDefaultFeedUsageInstructions()
        {
            var feed = Feed;
            yield return new FeedUsageInstruction
            {
                Id = "Set as pub mirror",
                Name = "Set as pub mirror",
                Instruction = $"""
                    To add the **{feed.FeedName}** repository as the default pub repository,
                    set the `PUB_HOSTED_URL` environment variable:

                    ```
                    $PUB_HOSTED_URL={feed.ProGetBaseUrl}
                    ```

                    It is not recommended to change the default repository unless your feed has
                    a connector to pub.dev.

                    See our {feed.DocsUrl()} documentation for more information.
                    """
            };
        }
        /// <summary>
        /// Two templates, a dart pub add command and a pubspec.yaml block. Both pin
        /// ^$PackageVersion and name the base URL as the host.
        /// </summary>
        public override IEnumerable<PackageInstallInstructions> GetDefaultPackageInstallInstructions()
        {
            var feed = Feed;
            // $$ keeps the braces of the JSON host descriptor literal; for example, version
            // "1.2.0" gives "version":"^1.2.0" after substitution.
            yield return new PackageInstallInstructions
            {
                Id = "dart pub",
                Name = "dart pub",
                Instruction = $$"""
                Run this command to add the dependency to your `pubspec.yaml` file:

                ```
                dart pub add '$PackageName:{"hosted":"{{feed.ProGetBaseUrl}}","version":"^$PackageVersion"}'
                ```
                """
            };
            yield return new PackageInstallInstructions
            {
                Id = "pubspec.yaml",
                Name = "pubspec.yaml",
                Instruction = $"""
                Add this to the `dependencies` section of your `pubspec.yaml` file:

                ```yaml
                $PackageName:
                 hosted: {feed.ProGetBaseUrl}
                 version: ^$PackageVersion
                ```
                """
            };
        }
    }
    /// <summary>
    /// Wrapper for PypiFeed, with one docs-only usage entry, one pip template and the base
    /// per-package substitution.
    /// </summary>
    private sealed class PyPiWebAss(PypiFeed feed) : PackageFeedWebAss<PypiFeed, IPypiPackage>(feed)
    {
        protected override Func<int, string> AddPackageUrlFactory => Pages.Pypi.Packages.AddPypiPackagePage.BuildUrl;
        public override IEnumerable<FeedUsageInstruction> GetDefaultFeedUsageInstructions()
        {
            yield return new FeedUsageInstruction
            {
                Id = "Set Up PyPi",
                Name = "Set Up PyPi",
                Instruction = $"""
                    See our {Feed.DocsUrl()}  documentation for more information.
                    """
            };
        }
        /// <summary>
        /// The pip index is the base URL followed by "simple", so the base URL is expected to end
        /// with a slash; a base ending in "/pypi/f/" gives "/pypi/f/simple".
        /// </summary>
        public override IEnumerable<PackageInstallInstructions> GetDefaultPackageInstallInstructions()
        {
            yield return new PackageInstallInstructions
            {
                Id = Localization.FeedUrlProvider.Pypi.InstallInstructions.Pip.TabTitle.ToString(),
                Name = Localization.FeedUrlProvider.Pypi.InstallInstructions.Pip.TabTitle.ToString(),
                Instruction = $"""
                {Localization.FeedUrlProvider.Pypi.InstallInstructions.Pip.Caption("$PackageName")}
                ```
                {"pip install $PackageName==$PackageVersion -i " + this.Feed.ProGetBaseUrl + "simple"}
                ```

                """
            };
        }
    }
    /// <summary>
    /// Wrapper for RpmFeed, with one yum usage entry, one install template and the base per-package
    /// substitution.
    /// </summary>
    private sealed class RpmWebAss(RpmFeed feed) : PackageFeedWebAss<RpmFeed, IRpmPackage>(feed)
    {
        protected override Func<int, string> AddPackageUrlFactory => Pages.Rpm.Packages.AddRpmPackagePage.BuildUrl;
        /// <summary>
        /// The repo file name, section name and display name are all the raw feed name, and the
        /// suggested file sets gpgcheck=0 and enabled=1.
        /// </summary>
        public override IEnumerable<FeedUsageInstruction> GetDefaultFeedUsageInstructions()
        {
            var feed = this.Feed;
            yield return new FeedUsageInstruction
            {
                Id = "Integrate with Yum",
                Name = "Integrate with Yum",
                Instruction = $"""

                    To configure yum to use the **
                                    {feed.FeedName}** ProGet feed, create `/etc/yum.repos.d/{feed.FeedName}.repo` with the content:

                    ```
                    [{feed.FeedName}]
                    name={feed.FeedName}
                    baseurl={feed.ProGetBaseUrl}
                    gpgcheck=0
                    enabled=1
                    ```

                    Note that it is not necessary to use the exact name specified here, but including the ProGet feed name is recommended to make the source easier to identify.

                    See our {feed.DocsUrl()}  documentation for more information.

                    """
            };
        }
        /// <summary>
        /// yum install takes name-version, so name "tool" and version "1.4.2" give "tool-1.4.2".
        /// </summary>
        public override IEnumerable<PackageInstallInstructions> GetDefaultPackageInstallInstructions()
        {
            yield return new PackageInstallInstructions
            {
                Id = Localization.FeedUrlProvider.Rpm.InstallInstructions.Yum.TabTitle.ToString(),
                Name = Localization.FeedUrlProvider.Rpm.InstallInstructions.Yum.TabTitle.ToString(),
                Instruction = $"""
                {Localization.FeedUrlProvider.Rpm.InstallInstructions.Yum.Caption("$PackageName")}
                ```
                {"yum install $PackageName-$PackageVersion"}
                ```

                """
            };
        }
    }
    /// <summary>
    /// Wrapper for RubyGemsFeed. It adds an edit link and overrides the per-package step so the
    /// platform is filled as well.
    /// </summary>
    private sealed class RubyGemsWebAss(RubyGemsFeed feed) : PackageFeedWebAss<RubyGemsFeed, IRubyGemPackage>(feed)
    {
        protected override Func<int, string> AddPackageUrlFactory => Pages.RubyGems.Gems.AddGemPage.BuildUrl;
        /// <summary>
        /// At most one modal edit link. Local is tested first, so remote and cached packages skip
        /// the privilege lookup.
        /// </summary>
        protected override IEnumerable<A> GetPackageExtraLinks(IRubyGemPackage package)
        {
            // Extended gem data can be edited only for normal packages, and only by users with
            // FeedManage.
            if (package.PackageState == FeedPackageState.Local && WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.FeedManage, this.Feed.FeedId))
            {
                yield return new ModalHyperLink(Pages.RubyGems.Gems.EditGemExtendedDataPage.BuildUrl(this.Feed.FeedId, package.Name), Localization.FeedUrlProvider.Ruby.EditGem) { ID = "btnEditPackage" };
            }
        }
        /// <summary>
        /// One usage entry that shows a plain sources command, then a second command with
        /// credentials inserted after the scheme.
        /// </summary>
        public override IEnumerable<FeedUsageInstruction> GetDefaultFeedUsageInstructions()
        {
            var feed = this.Feed;
            var secure = feed.ProGetBaseUrl.StartsWith("https://");
            yield return new FeedUsageInstruction
            {
                Id = "Integrate with Gem",
                Name = "Integrate with Gem",
                Instruction = $"""

                    To configure Gem to use the **{feed.FeedName}** ProGet feed, run the following command:

                    ```
                    gem sources --add {feed.ProGetBaseUrl}
                    ```

                    **Note: the trailing / in the feed URL is required.**

                    To configure Gem to work with authenticated feeds, you will need to append login credentials in the URL.  To do that, run the following command:

                    ```
                    gem sources --add {(secure ? "https://" : "http://")}<username>:<password>@{feed.ProGetBaseUrl.Replace("http://", string.Empty).Replace("https://", string.Empty)}
                    ```

                    To use an API key, use _api_ as the username and the api key as the password.

                    See our {feed.DocsUrl()}  documentation for more information.

                    """
            };
        }

        /// <summary>
        /// The command comes from GetGemInstallCommand, called with the placeholder names
        /// themselves, so its result still holds $PackageName and $PackageVersion.
        /// </summary>
        public override IEnumerable<PackageInstallInstructions> GetDefaultPackageInstallInstructions()
        {
            yield return new PackageInstallInstructions
            {
                Id = Localization.FeedUrlProvider.Ruby.InstallInstructions.Gem.TabTitle.ToString(),
                Name = Localization.FeedUrlProvider.Ruby.InstallInstructions.Gem.TabTitle.ToString(),
                Instruction = $"{Localization.FeedUrlProvider.Ruby.InstallInstructions.Gem.Caption("$PackageName")}\n```\n{GetGemInstallCommand("$PackageName", "$PackageVersion", "$PackagePlatform")}\n```\n                "
            };
        }
        /// <summary>
        /// Name and version come from the package URL name and the version's ToString, not from the
        /// readable name and original string that the base step uses.
        /// </summary>
        public override IEnumerable<PackageInstallInstructions> GetInstallInstructionsForPackage(IRubyGemPackage package)
        {
            foreach (var i in this.GetAllPackageInstallInstructions())
            {
                // The gem platform is kept in the package URL group, so it fills
                // "$PackagePlatform".
                i.Instruction = i.Instruction
                    .Replace("$PackageName", package.PUrl.Name.Name)
                    .Replace("$PackagePlatform", package.PUrl.Name.Group)
                    .Replace("$PackageVersion", package.Version.ToString());
                yield return i;
            }
        }
        /// <summary>
        /// Builds "gem install &lt;name&gt; -v &lt;version&gt;"; with the placeholder arguments it
        /// gives "gem install $PackageName -v $PackageVersion".
        /// </summary>
        private static string GetGemInstallCommand(string name, string version, string platform)
        {
            var release = new StringBuilder();
            release.Append("gem install ");
            release.Append(name);
            release.Append(" -v ");
            release.Append(version);
            return release.ToString();
        }
    }
    /// <summary>
    /// Wrapper for TerraformFeed. It adds a contents link and replaces the per-package step with
    /// one that splits the module name.
    /// </summary>
    private sealed class TerraformWebAss(TerraformFeed feed) : PackageFeedWebAss<TerraformFeed, ITerraformModule>(feed)
    {
        protected override Func<int, string> AddPackageUrlFactory => Pages.Terraform.Modules.AddTerraformModulePage.BuildUrl;
        protected override IEnumerable<A> GetPackageExtraLinks(ITerraformModule package)
        {
            // Terraform modules always get a contents link. No state or privilege check is made
            // for it.
            yield return new A(this.Feed.RelativeFeedApiUrl + package.ContentDownloadUrl, "Download Contents");
        }
        /// <summary>
        /// One usage entry keyed by host name, with a connector note appended when the feed has any
        /// connector.
        /// </summary>
        public override IEnumerable<FeedUsageInstruction> GetDefaultFeedUsageInstructions()
        {
            var feed = this.Feed;

            string hostName;
            // Terraform credentials are keyed by host name. When the base URL is not absolute,
            // "UNKNOWN" is shown so the instruction still renders.
            if (Uri.TryCreate(feed.ProGetBaseUrl, UriKind.Absolute, out var uri))
                hostName = uri.Host;
            else
                hostName = "UNKNOWN";

            // The connector note is shown whenever the feed has any connector at all, whichever
            // registry it points to.
            var note = feed.Connectors.Any() ? """
                ### Connector to Terraform Module Registry
                This feed has a connector to a remote module registry. Currently, only connectors to registry.terraform.io support listing/searching packages in the UI.

                Modules accessed through this connector will be stored as Universal Packages named `«namespace»/«name».«provider»`.  For example, the module `terraform-aws-modules/vpc` module for `aws` will be stored as `terraform-aws-modules/vpc.aws`.
                """
                : null;

            // https://developer.hashicorp.com/terraform/tutorials/modules/module-registry#share-the-module-to-the-private-registry
            yield return new FeedUsageInstruction
            {
                Id = "Integrate with Terraform",
                Name = "Integrate with Terraform",
                Instruction = $$"""
                    If this feed requires authentication, you can either set an environment variable with your API Key (`TF_TOKEN_{{hostName}}=«api-key»`) or add the following to your CLI Configuration File (`.terraformrc` or `terraform.rc`):

                    ```
                    credentials "{{hostName}}" {
                      token = "«api-key»"
                    }

                    ```

                    Note that only one API Key per host name is possible. See our {{feed.DocsUrl()}}  documentation for more information.
                    {{note}}
                    """
            };
        }
        /// <summary>
        /// $$ keeps the HCL module braces literal. Its placeholders, $ModuleName, $ModulePrefix,
        /// $Namespace, $Provider and $Version, belong to this format and are filled only by the
        /// override below. The Id is fixed text while the Name is localized.
        /// </summary>
        public override IEnumerable<PackageInstallInstructions> GetDefaultPackageInstallInstructions()
        {
            yield return new PackageInstallInstructions
            {
                Id = "Provision Instructions",
                Name = Localization.FeedUrlProvider.Terraform.InstallInstructions.Terraform.TabTitle.ToString(),
                Instruction = $$"""

                    To provision this module, add the following into your Terraform configuration, insert the variables, and run `terraform init`:

                    ```
                    module "$ModuleName" {
                      source  = "$ModulePrefix$Namespace/$ModuleName/$Provider"
                      version = "$Version"
                    }
                    ```

                    """
            };
        }
        public override IEnumerable<PackageInstallInstructions> GetInstallInstructionsForPackage(ITerraformModule package)
        {
            // The module name must be "<module>.<provider>", for example "vpc.aws", which gives
            // module "vpc" and provider "aws". Any other number of dots, or a missing group, gives
            // one explanatory entry and no install instructions.
            var nameParts = package.Name.Split('.');
            if (string.IsNullOrEmpty(package.PUrl.Name.Group) || nameParts.Length != 2)
            {
                // This entry has no Id, and the text in braces is plain text, because the string
                // is not interpolated.
                yield return new PackageInstallInstructions
                {
                    Name = "Invalid Package Name",
                    Instruction = """Terraform packages must have a group ("{namespace}") and a two-part name ("{moduleName}.{provider}") in order to be installed using the terraform client."""
                };
                // Stops here so that no template with unfilled placeholders is returned.
                yield break;
            }

            // For example, group "acme" and name "vpc.aws" give the source made of the API
            // endpoint URL followed by "acme/vpc/aws". A null Version makes Replace remove the
            // $Version placeholder.
            foreach (var i in this.GetAllPackageInstallInstructions())
            {
                // The module source is built from the API endpoint URL, the namespace, the module
                // and the provider, in that order.
                i.Instruction = i.Instruction
                    .Replace("$ModulePrefix", this.Feed.ApiEndpointUrl)
                    .Replace("$Namespace", package.PUrl.Name.Group)
                    .Replace("$ModuleName", nameParts[0])
                    .Replace("$Provider", nameParts[1])
                    .Replace("$Version", package.Version?.ToNormalizedUniqueString());
                yield return i;
            }
        }
    }
    /// <summary>
    /// Wrapper for UPackFeed. It adds download and edit links and overrides the per-package step to
    /// fill a group, a full name and a download URL.
    /// </summary>
    private sealed class UpackWebAss(UPackFeed feed) : PackageFeedWebAss<UPackFeed, IUniversalPackage>(feed)
    {
        protected override Func<int, string> AddPackageUrlFactory => Pages.Universal.Packages.AddPackagePage.BuildUrl;
        /// <summary>
        /// Yields a zip link for every package, a metadata link for virtual packages, and an edit
        /// link for local packages when the user has FeedManage.
        /// </summary>
        protected override IEnumerable<A> GetPackageExtraLinks(IUniversalPackage package)
        {
            // Packages without a group have no group segment, so the URL has no empty "//" part.
            // The group itself is not escaped here.
            var groupUrl = string.IsNullOrEmpty(package.PUrl.Name.Group) ? string.Empty : package.PUrl.Name.Group + "/";

            // The contentOnly=zip query asks for the contents only, as a zip.
            var zipDownloadUrl = $"{this.Feed.RelativeFeedApiUrl}download/{groupUrl}{Uri.EscapeDataString(package.PUrl.Name.Name)}/{Uri.EscapeDataString(package.Version.ToNormalizedUniqueString())}?contentOnly=zip";
            // For example, no group, name "app" and version "1.0.0" give the relative feed API URL
            // followed by "download/app/1.0.0?contentOnly=zip".
            var zipLink = new A(zipDownloadUrl, Localization.FeedUrlProvider.UPack.DownloadZipPackage.ToString()) { ID = "btnDownloadAsZip" };
            yield return zipLink;

            // Only virtual packages have a vpack metadata file. The download attribute names it
            // "<name>-<version>.vpack".
            if (package.PackageState == FeedPackageState.Virtual)
            {
                // The path has the same shape as the zip link, under download-vpack and with no
                // query.
                var vpackDownloadUrl = $"{this.Feed.RelativeFeedApiUrl}download-vpack/{groupUrl}{Uri.EscapeDataString(package.PUrl.Name.Name)}/{Uri.EscapeDataString(package.Version.ToNormalizedUniqueString())}";
                // For example, name "app" at version "1.0.0" is saved as "app-1.0.0.vpack".
                yield return new A(Localization.FeedUrlProvider.UPack.DownloadPackageMetadata) { ID = "btnDownloadMetadata", Attributes = { ["download"] = package.Name + "-" + package.Version.ToNormalizedUniqueString() + ".vpack" }, Href = vpackDownloadUrl };
            }

            // Editing is offered only for normal packages, and only to users with FeedManage.
            if (package.PackageState == FeedPackageState.Local && WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.FeedManage, this.Feed.FeedId))
            {
                yield return new A(Pages.Universal.Packages.EditUniversalPackagePage.BuildUrl(this.Feed.FeedId, package.PUrl), "Edit Package") { ID = "btnEdit" }.ToModalLink();
            }
        }
        /// <summary>
        /// The single usage entry is a docs pointer.
        /// </summary>
        public override IEnumerable<FeedUsageInstruction> GetDefaultFeedUsageInstructions()
        {
            yield return new FeedUsageInstruction
            {
                Id = "Set Up Universal Packages",
                Name = "Set Up Universal Packages",
                Instruction = $"""
                    See our {this.Feed.DocsUrl()}  documentation for more information.
                    """
            };
        }
        /// <summary>
        /// Three templates: the upack client, curl and PowerShell. The client command gets the base
        /// URL without its trailing slash; the other two use $DownloadUrl, filled by the override
        /// below. The bracketed [?contentOnly=[zip|tgz]] and [zip|tgz] parts are choices for the
        /// user, not placeholders.
        /// </summary>
        public override IEnumerable<PackageInstallInstructions> GetDefaultPackageInstallInstructions()
        {
            var feed = Feed;

            yield return new PackageInstallInstructions
            {
                Id = Localization.FeedUrlProvider.UPack.InstallInstructions.Client.TabTitle.ToString(),
                Name = Localization.FeedUrlProvider.UPack.InstallInstructions.Client.TabTitle.ToString(),
                Instruction = $"""
                    {Localization.FeedUrlProvider.UPack.InstallInstructions.Client.Caption("$PackageFullName")}
                    ```
                    {"upack install $PackageFullName $PackageVersion --source=" + feed.ProGetBaseUrl.TrimEnd('/') + " --target=<directory> --user=<user>:<password>"}
                    ```

                    """
            };
            yield return new PackageInstallInstructions
            {
                Id = Localization.FeedUrlProvider.UPack.InstallInstructions.Curl.TabTitle.ToString(),
                Name = Localization.FeedUrlProvider.UPack.InstallInstructions.Curl.TabTitle.ToString(),
                Instruction = $"""
                    {Localization.FeedUrlProvider.UPack.InstallInstructions.Curl.Caption("$PackageFullName")}
                    ```
                    {"curl $DownloadUrl[?contentOnly=[zip|tgz]] --output $PackageName.$PackageVersion.[zip|tgz] --user <user>:<password>"}
                    ```

                    """
            };
            yield return new PackageInstallInstructions
            {
                Id = Localization.FeedUrlProvider.UPack.InstallInstructions.PowerShell.TabTitle.ToString(),
                Name = Localization.FeedUrlProvider.UPack.InstallInstructions.PowerShell.TabTitle.ToString(),
                Instruction = $"""
                    {Localization.FeedUrlProvider.UPack.InstallInstructions.PowerShell.Caption("$PackageFullName")}
                    ```
                    {"Invoke-WebRequest $DownloadUrl[?contentOnly=[zip|tgz]] -Headers @{\"AUTHORIZATION\"=\"Basic \" + [System.Convert]::ToBase64String([System.Text.Encoding]::UTF8.GetBytes(\"<user>:<password>\"))} -OutFile $PackageName.$PackageVersion.[zip|tgz]"}
                    ```

                    """
            };
        }
        /// <summary>
        /// Fills name, group, full name, version and download URL. $PackageVersion uses the plain
        /// ToString, while the URL uses the normalized unique string.
        /// </summary>
        public override IEnumerable<PackageInstallInstructions> GetInstallInstructionsForPackage(IUniversalPackage package)
        {
            // Here the group is escaped, and the trailing slash is part of the segment. With no
            // group the segment is null, and it drops out of the interpolated string.
            var groupUrl = string.IsNullOrEmpty(package.PUrl.Name.Group) ? null : (Uri.EscapeDataString(package.PUrl.Name.Group) + "/").TrimStart('/');
            // The download URL is absolute and goes into the curl and PowerShell templates. Name
            // and version are escaped as single path segments.
            var downloadUrl = $"{this.Feed.ProGetBaseUrl.TrimEnd('/')}/download/{groupUrl}{Uri.EscapeDataString(package.PUrl.Name.Name)}/{Uri.EscapeDataString(package.Version.ToNormalizedUniqueString())}";

            // For example, group "tools", name "app" and version "1.0.0" give $PackageFullName
            // "tools/app" and a URL of the trimmed base URL plus "/download/tools/app/1.0.0"; with
            // no group, $PackageFullName is "app".
            foreach (var i in this.GetAllPackageInstallInstructions())
            {
                // No placeholder name here is a prefix of another, so the order of these Replace
                // calls does not change the result.
                i.Instruction = i.Instruction
                    .Replace("$PackageName", package.PUrl.Name.Name)
                    .Replace("$PackageGroup", package.PUrl.Name.Group)
                    .Replace("$PackageFullName", (package.PUrl.Name.Group + "/" + package.PUrl.Name.Name).TrimStart('/'))
                    .Replace("$PackageVersion", package.Version.ToString())
                    .Replace("$DownloadUrl", downloadUrl);
                yield return i;
            }
        }
    }
    /// <summary>
    /// Wrapper for VsixFeed, with one usage entry, one fixed install sentence and the base
    /// per-package substitution.
    /// </summary>
    private sealed class VsixWebAss(VsixFeed feed) : PackageFeedWebAss<VsixFeed, IVsixPackage>(feed)
    {
        protected override Func<int, string> AddPackageUrlFactory => Pages.Vsix.Packages.AddPackagePage.BuildUrl;
        /// <summary>
        /// The single usage entry gives the API endpoint URL as the extension gallery URL to enter
        /// in the IDE.
        /// </summary>
        public override IEnumerable<FeedUsageInstruction> GetDefaultFeedUsageInstructions()
        {
            yield return new FeedUsageInstruction
            {
                Id = "Set Up Visual Studio",
                Name = "Set Up Visual Studio",
                Instruction = $"""
                    To add a VSIX Feed to Visual Studio, an additional extension gallery will need to be added. To do this:
                    1. Navigate to _Tools > Options > Environment > Extensions_
                    2. Click the _Add_ button under Additional Extension Galleries
                    3. Fill out the name and set the URL to {this.Feed.ApiEndpointUrl}

                    This will allow you to install your VSIX Feed's extensions in addition to the extensions in the built-in galleries using the Manage Extensions window.

                    See our {this.Feed.DocsUrl()}  documentation for more information.
                    """
            };
        }
        /// <summary>
        /// A fixed sentence with no placeholders, so per-package substitution leaves it unchanged.
        /// </summary>
        public override IEnumerable<PackageInstallInstructions> GetDefaultPackageInstallInstructions()
        {
            yield return new PackageInstallInstructions
            {
                Id = "Visual Studio",
                Name = "Visual Studio",
                Instruction = "Visual Studio Extensions may installed within Visual Studio via the 'Tools' > 'Extensions and Updates...' menu, or by downloading the .vsix file and opening it directly."
            };
        }
    }

    /// <summary>
    /// A non-generic view of a wrapper, so the static methods can handle any format through one
    /// type. Members that take a package accept IPackageMetadata, and the generic base casts it.
    /// </summary>
    private interface IPackageFeedWebAss
    {
        A GetAddPackageLink();
        IAsyncEnumerable<A> GetPackageLinksAsync(IPackageMetadata package, CancellationToken cancellationToken);
        IEnumerable<FeedUsageInstruction> GetAllFeedUsageInstructions();
        IEnumerable<PackageInstallInstructions> GetAllPackageInstallInstructions();
        /// <summary>
        /// The Default members return built-in entries only; the All members add the feed's stored
        /// custom entries after them.
        /// </summary>
        IEnumerable<FeedUsageInstruction> GetDefaultFeedUsageInstructions();
        IEnumerable<PackageInstallInstructions> GetDefaultPackageInstallInstructions();
        IEnumerable<PackageInstallInstructions> GetInstallInstructionsForPackage(IPackageMetadata package);
    }
    /// <summary>
    /// Shared base for every format wrapper. TFeed must be both a Feed and an IPackageFeed, and the
    /// factory registers subclasses by TFeed, so each wrapper serves exactly one concrete feed
    /// class. TPackage is the format's package metadata type, which the explicit interface members
    /// cast to.
    /// </summary>
    private abstract class PackageFeedWebAss<TFeed, TPackage>(TFeed feed) : IPackageFeedWebAss
        where TFeed : Feed, IPackageFeed
        where TPackage : IPackageMetadata
    {
        /// <summary>
        /// This is the feed the wrapper was built for. The factory passes in an instance whose
        /// runtime type is TFeed.
        /// </summary>
        protected TFeed Feed { get; } = feed;
        /// <summary>
        /// Each subclass returns the BuildUrl method of its add page, which receives the feed id.
        /// </summary>
        protected abstract Func<int, string> AddPackageUrlFactory { get; }

        /// <summary>
        /// A subclass may return an iterator or a collection; GetAllFeedUsageInstructions
        /// enumerates it once per call.
        /// </summary>
        public abstract IEnumerable<FeedUsageInstruction> GetDefaultFeedUsageInstructions();
        /// <summary>
        /// Per-package substitution assigns Instruction on the returned objects, so each call must
        /// hand out new instances, as the iterator methods and per-call collection expressions here
        /// do.
        /// </summary>
        public abstract IEnumerable<PackageInstallInstructions> GetDefaultPackageInstallInstructions();

        /// <summary>
        /// The Add link URL comes from each subclass's page factory, keyed by feed id. The link
        /// text uses the package type name of the feed.
        /// </summary>
        public virtual A GetAddPackageLink()
        {
            // The link becomes a modal link with the fixed ID "btnAddPackage".
            return new A(AddPackageUrlFactory(this.Feed.FeedId), $"Add {this.Feed.TypeInfo.PackageTypeName}") { ID = "btnAddPackage" }.ToModalLink();
        }

        /// <summary>
        /// By default there are no extra links. Subclasses yield their own links, and these appear
        /// between the download link and the common management links.
        /// </summary>
        protected virtual IEnumerable<A> GetPackageExtraLinks(TPackage package) => [];

        /// <summary>
        /// Has three outcomes. With no block reason it returns a plain download link. A blocked
        /// package on the free edition, an edge node or an invalid licence still gets a usable
        /// link, with a warning title. In every other blocked case it returns a non-navigating
        /// BlockedA that carries the reason. All three use the ID "btnDownload", so the page sees
        /// one button whichever case applies.
        /// </summary>
        private async Task<A> VerifyDownloadAllowed(IPackageMetadata package, string url, object text, CancellationToken cancellationToken)
        {
            // The block reason is awaited for each package view; a null reason means no rule
            // blocks the download.
            var blockReason = await PackageAnalyzer.GetDownloadBlockReasonAsync(this.Feed, package, cancellationToken);
            if (blockReason == null)
                return new A(text) { ID = "btnDownload", Href = url };

            if (LicensingInformation.IsFreeEditionEdgeNodeOrInvalid)
                return new WarnedA(url, text) { ID = "btnDownload", Title = Localization.FeedUrlProvider.Global.DownloadBlockedReasonFreeEdition(blockReason).Value };

            // The blocked link has no Href, so the reason reaches the user only through its title.
            return new BlockedA(Localization.FeedUrlProvider.Global.DownloadBlocked) { ID = "btnDownload", Title = Localization.FeedUrlProvider.Global.DownloadBlockedReason(blockReason).Value };
        }

        /// <summary>
        /// Yields in this order: the download link, the format links, then the delete, status,
        /// repackage and pull links as state and privileges allow. Each privilege is checked only
        /// when enumeration reaches its link.
        /// </summary>
        public async IAsyncEnumerable<A> GetPackageLinksAsync(TPackage package, [EnumeratorCancellation] CancellationToken cancellationToken)
        {
            // Feeds holding several packages per version have no single file to point at, so no
            // download link is offered for them.
            if (!this.Feed.HasMultiplePackagesPerVersion)
            {
                // One slash is trimmed from each side before a single slash is added back, so the
                // pieces join correctly however they are written. For example, "/feeds/f/" and
                // "/pkg/a/1.0" give "/feeds/f/pkg/a/1.0". A null part becomes an empty string, not
                // an exception.
                var downloadUrl = this.Feed.RelativeFeedApiUrl?.TrimEnd('/') + "/" + package.DownloadUrl?.TrimStart('/');
                // Awaited in place, so the block check finishes before any later link is produced.
                yield return await this.VerifyDownloadAllowed(package, downloadUrl, $"Download {this.Feed.TypeInfo.PackageTypeName}", cancellationToken);
            }

            // Format-specific links come after the download link and before the management links,
            // which fixes their order on the page.
            foreach (var link in this.GetPackageExtraLinks(package))
            {
                yield return link;
            }

            // Remote packages are never offered for deletion, since they exist only upstream.
            // Cached copies get their own label so the user knows only the local cache is removed.
            if (package.PackageState != FeedPackageState.Remote && WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.FeedDelete, this.Feed.FeedId))
            {
                // Local and cached packages get the same target and ID; only the label differs.
                yield return new A(DeletePackagePage.BuildUrl(this.Feed.FeedId, package.PUrl.Name, package.PUrl.Version, false), package.PackageState == FeedPackageState.Cached ? $"Delete Cached {this.Feed.TypeInfo.PackageTypeName}" : $"Delete {this.Feed.TypeInfo.PackageTypeName}")
                {
                    ID = "btnDelete"
                }.ToModalLink();
            }

            // A status can be set only on normal, locally stored packages.
            if (package.PackageState == FeedPackageState.Local && WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.PackageUnlist, this.Feed.FeedId))
            {
                // This link depends on the PackageUnlist privilege, not FeedManage, and cached or
                // remote packages never get it.
                yield return new A(SetPackageStatusPage.BuildUrl(this.Feed.FeedId, package.PUrl), $"Set {this.Feed.TypeInfo.PackageTypeName} Status")
                {
                    ID = "btnUnlistPackage"
                }.ToModalLink();
            }

            // Repackaging needs the feed to implement IRepackageFeed, a normal package and the
            // FeedManage privilege, all at once.
            if (this.Feed is IRepackageFeed && package.PackageState == FeedPackageState.Local && WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.FeedManage, this.Feed.FeedId))
            {
                yield return new A(RepackagePage.BuildUrl(this.Feed.FeedId, package.PUrl), $"Repackage {this.Feed.TypeInfo.PackageTypeName}")
                {
                    ID = "btnRepackage"
                }.ToModalLink();
            }

            // Pulling stores a copy in this feed, so both the pull and the push privileges are
            // required. Packages that are already local never show this link.
            if (package.PackageState != FeedPackageState.Local &&
                WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.FeedPull, this.Feed.FeedId) &&
                WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.FeedPush, this.Feed.FeedId))
            {
                // Applies to every state except Local, including cached and remote packages. The
                // pull page receives the whole package object.
                yield return new A(PullPackagePage.BuildUrl(this.Feed.FeedId, package), "Pull to ProGet")
                {
                    ID = "btnPullToProGet"
                }.ToModalLink();
            }
        }

        /// <summary>
        /// The built-in entries always come first and the feed's custom entries follow. Custom Ids
        /// are database ids turned into strings, so they never collide with the text Ids of the
        /// built-in entries.
        /// </summary>
        public IEnumerable<FeedUsageInstruction> GetAllFeedUsageInstructions()
        {
            foreach (var i in this.GetDefaultFeedUsageInstructions())
                yield return i;
            // The DB call runs only once the caller has consumed every default entry, and it runs
            // again on each new enumeration.
            foreach (var i in DB.FeedUsageInstructions_GetUsageInstructions(this.Feed.FeedId))
            {
                yield return new FeedUsageInstruction
                {
                    Id = i.FeedUsageInstruction_Id.ToString(),
                    Name = i.FeedUsageInstruction_Name,
                    Instruction = i.FeedUsageInstruction_Instructions,
                    IsCustom = true,
                };
            }
        }
        /// <summary>
        /// The ordering is the same as for usage instructions: defaults first, then the feed's
        /// stored custom entries, marked IsCustom.
        /// </summary>
        public IEnumerable<PackageInstallInstructions> GetAllPackageInstallInstructions()
        {
            foreach (var i in this.GetDefaultPackageInstallInstructions())
                yield return i;
            // As with usage instructions, this query runs only after enumeration gets past the
            // defaults, so a caller that stops early never triggers it.
            foreach (var i in DB.Packages_GetInstallInstructions(this.Feed.FeedId))
            {
                yield return new PackageInstallInstructions
                {
                    Id = i.PackageInstallInstruction_Id.ToString(),
                    Name = i.PackageInstallInstruction_Name,
                    Instruction = i.PackageInstallInstruction_Instructions,
                    IsCustom = true
                };
            }
        }

        /// <summary>
        /// Replaces placeholders in instruction objects built afresh on each enumeration, because
        /// the defaults come from iterator methods. The edit therefore does not leak into later
        /// calls. Custom instructions stored for the feed get the same substitution.
        /// </summary>
        public virtual IEnumerable<PackageInstallInstructions> GetInstallInstructionsForPackage(TPackage package)
        {
            foreach (var i in this.GetAllPackageInstallInstructions())
            {
                // The name is the readable form of the package URL name, and the version is its
                // original string, not a normalized one.
                i.Instruction = i.Instruction
                    .Replace("$PackageName", package.PUrl.Name.ToReadableName())
                    .Replace("$PackageVersion", package.Version.OriginalString);
                yield return i;
            }
        }
        /// <summary>
        /// The explicit interface members cast to TPackage. Metadata of another package type makes
        /// this throw InvalidCastException rather than produce wrong instructions.
        /// </summary>
        IEnumerable<PackageInstallInstructions> IPackageFeedWebAss.GetInstallInstructionsForPackage(IPackageMetadata package) => this.GetInstallInstructionsForPackage((TPackage)package);

        /// <summary>
        /// Like the install instructions above, this casts to TPackage, so callers must pass
        /// package metadata of the same format as the feed.
        /// </summary>
        IAsyncEnumerable<A> IPackageFeedWebAss.GetPackageLinksAsync(IPackageMetadata package, CancellationToken cancellationToken) => this.GetPackageLinksAsync((TPackage)package, cancellationToken);
    }
}

/*
 * Holds the fixed list of feed types that the web application offers. Each FeedTypeInfo entry
 * pairs a FeedType with the localization keys for its name and description, an icon path and, for
 * some entries, the name of a public gallery. Name and Description are looked up again on every
 * read, so they follow the current culture and are not stored. HasPublicGallery and IsNuGetType
 * are not stored on each entry either; they are checked against two static sets, and these sets
 * must be kept in step with the list by hand.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Privobex.ProGet.Data.Domains;
using Privobex.ProGet.Feeds;

namespace Privobex.ProGet.WebApplication;

public sealed class FeedTypeInfo
{
    /// <summary>
    /// Feed types whose HasPublicGallery is true. The types here are the same 16 that are given a
    /// GalleryName in the list below, so a type added to one place must also be added to the other.
    /// </summary>
    private static readonly SortedSet<FeedType> publicGalleries =
    [
        FeedType.NuGet,
        FeedType.PowerShell,
        FeedType.Chocolatey,
        FeedType.Npm,
        FeedType.Maven,
        FeedType.Jenkins,
        FeedType.Rubygems,
        FeedType.Pypi,
        FeedType.Pub,
        FeedType.Conda,
        FeedType.Helm,
        FeedType.Cran,
        FeedType.Terraform,
        FeedType.Cargo,
        FeedType.Composer,
        FeedType.Conan,
    ];

    /// <summary>
    /// The three feed types that report IsNuGetType as true. For every other type it is false.
    /// </summary>
    private static readonly SortedSet<FeedType> nuGetTypes =
    [
        FeedType.NuGet,
        FeedType.Chocolatey,
        FeedType.PowerShell
    ];

    /// <summary>
    /// The only FeedTypeInfo instances that exist, because the constructor is private. GetFeedTypes
    /// returns them in the order they are declared here. Jenkins uses the Maven keys and icon, and
    /// Cultivate uses the Debian ones, so those pairs show the same name and icon.
    /// </summary>
    static readonly ReadOnlyCollection<FeedTypeInfo> types = Array.AsReadOnly<FeedTypeInfo>(
    [
        new(FeedType.NuGet,		    "FeedTypes/NuGet/Name",			"FeedTypes/NuGet/Description",			"/Resources/Images/Icons/feed-nuget.svg",		"NuGet.org"),
        new(FeedType.Chocolatey,    "FeedTypes/Chocolatey/Name",    "FeedTypes/Chocolatey/Description",     "/Resources/Images/Icons/feed-chocolatey.svg",	"Chocolatey.org"),
        new(FeedType.Npm,		    "FeedTypes/Npm/Name",			"FeedTypes/Npm/Description",			"/Resources/Images/Icons/feed-npm.svg",		    "NpmJs.org"),
        new(FeedType.Bower,         "FeedTypes/Bower/Name",         "FeedTypes/Bower/Description",          "/Resources/Images/Icons/feed-bower.svg"),
        new(FeedType.Maven,         "FeedTypes/Maven/Name",         "FeedTypes/Maven/Description",          "/Resources/Images/Icons/feed-maven.svg",       "Maven Central"),
        new(FeedType.Jenkins,       "FeedTypes/Maven/Name",         "FeedTypes/Maven/Description",          "/Resources/Images/Icons/feed-maven.svg",       "Maven Central"),
        new(FeedType.Universal,     "FeedTypes/Universal/Name",     "FeedTypes/Universal/Description",      "/Resources/Images/Icons/feed-proget.svg"),
        new(FeedType.PowerShell,    "FeedTypes/PowerShell/Name",    "FeedTypes/PowerShell/Description",     "/Resources/Images/Icons/feed-powershell.svg",  "PowerShell Gallery"),
        new(FeedType.Docker,        "FeedTypes/Docker/Name",        "FeedTypes/Docker/Description",         "/Resources/Images/Icons/feed-docker.svg"),
        new(FeedType.Rubygems,      "FeedTypes/RubyGems/Name",      "FeedTypes/RubyGems/Description",       "/Resources/Images/Icons/feed-rubygems.svg",    "RubyGems.org"),
        new(FeedType.Vsix,          "FeedTypes/Vsix/Name",          "FeedTypes/Vsix/Description",           "/Resources/Images/Icons/feed-vsix.svg"),
        new(FeedType.Asset,         "FeedTypes/Asset/Name",         "FeedTypes/Asset/Description",          "/Resources/Images/Icons/asset-folder.svg"),
        new(FeedType.RleasePromotion, "FeedTypes/Romp/Name",        "FeedTypes/Romp/Description",           "/Resources/Images/Icons/feed-romp.svg"),
        new(FeedType.Debian,        "FeedTypes/Debian/Name",        "FeedTypes/Debian/Description",         "/Resources/Images/Icons/feed-debian.svg"),
        new(FeedType.Cultivate,     "FeedTypes/Debian/Name",        "FeedTypes/Debian/Description",         "/Resources/Images/Icons/feed-debian.svg"),
        new(FeedType.Pypi,          "FeedTypes/Pypi/Name",          "FeedTypes/Pypi/Description",           "/Resources/Images/Icons/feed-pypi.svg",         "PyPI.org"),
        new(FeedType.Helm,          "FeedTypes/Helm/Name",          "FeedTypes/Helm/Description",           "/Resources/Images/Icons/feed-helm.svg",         "Artifact Hub"),
        new(FeedType.Rpm,           "FeedTypes/Rpm/Name",           "FeedTypes/Rpm/Description",            "/Resources/Images/Icons/feed-rpm.svg"),
        new(FeedType.Conda,         "FeedTypes/Conda/Name",         "FeedTypes/Conda/Description",          "/Resources/Images/Icons/feed-conda.svg",        "Anaconda Packages"),
        new(FeedType.Cran,          "FeedTypes/Cran/Name",          "FeedTypes/Cran/Description",           "/Resources/Images/Icons/feed-cran.svg",         "Official CRAN Repository"),
        new(FeedType.Apk,           "FeedTypes/Apk/Name",           "FeedTypes/Apk/Description",            "/Resources/Images/Icons/feed-apk.svg"),
        new(FeedType.Pub,           "FeedTypes/Pub/Name",           "FeedTypes/Pub/Description",            "/Resources/Images/Icons/feed-pub.svg",          "pub.dev"),
        new(FeedType.Terraform,			"FeedTypes/Terraform/Name",			"FeedTypes/Terraform/Description",		"/Resources/Images/Icons/feed-terraform.svg",   "registry.terraform.io"),
        new(FeedType.Cargo,         "FeedTypes/Cargo/Name",         "FeedTypes/Cargo/Description",          "/Resources/Images/Icons/feed-cargo.svg",        "crates.io"),
        new(FeedType.Composer,      "FeedTypes/Composer/Name",      "FeedTypes/Composer/Description",       "/Resources/Images/Icons/feed-composer.svg",     "packagist.org"),
        new(FeedType.Conan,         "FeedTypes/Conan/Name",         "FeedTypes/Conan/Description",          "/Resources/Images/Icons/feed-conan.svg",        "conan.io"),
    ]);

    /// <summary>
    /// GalleryName defaults to null. Entries without a public upstream gallery leave it out.
    /// </summary>
    private FeedTypeInfo(
        FeedType type,
        string nameKey, 
        string descriptionKey,
        string iconUrl,
        string galleryName = null
    )
    {
        this.Type = type;
        this.nameKey = nameKey;
        this.descriptionKey = descriptionKey;
        this.IconUrl = iconUrl;
        this.GalleryName = galleryName;
    }

    public FeedType Type { get; }
    /// <summary>
    /// Each read calls LocalizationHelpers.GetValue. A page that is rendered under another culture
    /// therefore gets text in that culture, with no instance needing to change.
    /// </summary>
    public LocalizedString Name => LocalizationHelpers.GetValue(this.nameKey);
    public LocalizedString Description => LocalizationHelpers.GetValue(this.descriptionKey);
    public string IconUrl { get; }
    public string GalleryName { get; }
    /// <summary>
    /// Contains on a SortedSet is a lookup by the enum's sort order, so no list is scanned.
    /// </summary>
    public bool HasPublicGallery => publicGalleries.Contains(this.Type);
    public bool IsNuGetType => nuGetTypes.Contains(this.Type);
    /// <summary>
    /// The domain-level name comes from the FeedTypes mapping, not from the localization keys.
    /// </summary>
    public string DomainTypeName => FeedTypes.FromFeedType(this.Type);
    /// <summary>
    /// Returns the shared read-only collection itself, so callers cannot add or remove entries.
    /// </summary>
    public static IEnumerable<FeedTypeInfo> GetFeedTypes() => types;

    private readonly string nameKey;
    private readonly string descriptionKey;
}

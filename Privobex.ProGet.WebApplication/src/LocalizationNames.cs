/*
 * Builds a tree of nested static classes whose string constants each spell out their own place in
 * that tree as slash-joined names, for example "CreateNewFeedPage/ConfigurePage/Cran/Heading".
 * Every value is a constant interpolated string made only of nameof operands and literal slashes,
 * so the compiler folds each one into a plain literal and nothing runs at load time. There is no
 * shared state and there are no methods; other code only reads the constants. The nesting and each
 * string's prefix stay in step only by hand, because every interpolation spells out its enclosing
 * class names instead of deriving them.
 */
namespace Privobex.ProGet.WebApplication;

/// <summary>
/// Pure container: its own name is never interpolated, so every value starts at the first nested
/// class, as in "Global/LogIn". Because the members are public const, their values are copied into
/// each compiled caller, so a changed string reaches another assembly only when that assembly is
/// rebuilt. Being compile-time constants, any of them may also serve as an attribute argument or a
/// switch case label.
/// </summary>
public static class LocalizationNames
{
    /// <summary>
    /// Single-member group whose one key has just two segments.
    /// </summary>
    public static class Breadcrumb
    {
        /// <summary>
        /// Evaluates to "Breadcrumb/Feeds". Constants with the same last name exist under Global
        /// and under RootPage.FeedsTable, and only the differing prefixes keep the three strings
        /// apart: "Global/Feeds" and "RootPage/FeedsTable/Feeds".
        /// </summary>
        public const string Feeds = $"{nameof(Breadcrumb)}/{nameof(Feeds)}";
    }

    /// <summary>
    /// Every member below, however deeply nested, repeats CreateNewFeedPage as its first nameof.
    /// The compiler does not check that this prefix matches the real nesting, so moving a nested
    /// class out of here leaves the old prefix in its strings until each interpolation is edited.
    /// </summary>
    public static class CreateNewFeedPage
    {
        /// <summary>
        /// Sits directly under the page and yields "CreateNewFeedPage/Title"; deeper members named
        /// Title carry more segments, such as
        /// "CreateNewFeedPage/ConfigurePage/FeedUsage/Mixed/Title", so a member name alone does not
        /// identify a key.
        /// </summary>
        public const string Title = $"{nameof(CreateNewFeedPage)}/{nameof(Title)}";

        /// <summary>
        /// Its direct constants have three segments while those of its nested classes have four or
        /// five, so the number of slashes in a value varies even within one page.
        /// </summary>
        public static class ConfigurePage
        {
            /// <summary>
            /// Resolves to "CreateNewFeedPage/ConfigurePage/InvalidName". It and NonUniqueName are
            /// separate keys, so each can be mapped on its own.
            /// </summary>
            public const string InvalidName = $"{nameof(CreateNewFeedPage)}/{nameof(ConfigurePage)}/{nameof(InvalidName)}";
            public const string NonUniqueName = $"{nameof(CreateNewFeedPage)}/{nameof(ConfigurePage)}/{nameof(NonUniqueName)}";
            /// <summary>
            /// Distinct from FormFields.Description further down: this gives
            /// "CreateNewFeedPage/ConfigurePage/DescriptionPlaceholder", that one
            /// "CreateNewFeedPage/ConfigurePage/FormFields/Description".
            /// </summary>
            public const string DescriptionPlaceholder = $"{nameof(CreateNewFeedPage)}/{nameof(ConfigurePage)}/{nameof(DescriptionPlaceholder)}";
            /// <summary>
            /// A different class from the top-level FeedTypes.Cran. Both nameof calls give "Cran"
            /// and only the prefixes differ: "CreateNewFeedPage/ConfigurePage/Cran/Heading" here
            /// against "FeedTypes/Cran/Name" there.
            /// </summary>
            public static class Cran
            {
                public const string Heading = $"{nameof(CreateNewFeedPage)}/{nameof(ConfigurePage)}/{nameof(Cran)}/{nameof(Heading)}";
                /// <summary>
                /// The digits belong to the identifiers, so nameof carries them into the values,
                /// e.g. "CreateNewFeedPage/ConfigurePage/Cran/Description2". A fourth numbered key
                /// would need a new identifier and its own string.
                /// </summary>
                public const string Description1 = $"{nameof(CreateNewFeedPage)}/{nameof(ConfigurePage)}/{nameof(Cran)}/{nameof(Description1)}";
                public const string Description2 = $"{nameof(CreateNewFeedPage)}/{nameof(ConfigurePage)}/{nameof(Cran)}/{nameof(Description2)}";
                public const string Description3 = $"{nameof(CreateNewFeedPage)}/{nameof(ConfigurePage)}/{nameof(Cran)}/{nameof(Description3)}";
            }
            /// <summary>
            /// Four sibling classes with the same pair of members, so their keys differ only in the
            /// fourth segment. Inside this class nameof(FeedUsage) binds to the class itself; the
            /// FormFields.FeedUsage constant below is an unrelated member that merely shares the
            /// segment.
            /// </summary>
            public static class FeedUsage
            {
                /// <summary>
                /// Gives "CreateNewFeedPage/ConfigurePage/FeedUsage/Mixed/Title" and the matching
                /// key ending in "Mixed/Description".
                /// </summary>
                public static class Mixed
                {
                    public const string Title = $"{nameof(CreateNewFeedPage)}/{nameof(ConfigurePage)}/{nameof(FeedUsage)}/{nameof(Mixed)}/{nameof(Title)}";
                    public const string Description = $"{nameof(CreateNewFeedPage)}/{nameof(ConfigurePage)}/{nameof(FeedUsage)}/{nameof(Mixed)}/{nameof(Description)}";
                }
                /// <summary>
                /// Same shape as Mixed; only the fourth segment changes, to "OpenSource", keeping
                /// its inner capital because nameof copies the identifier exactly.
                /// </summary>
                public static class OpenSource
                {
                    public const string Title = $"{nameof(CreateNewFeedPage)}/{nameof(ConfigurePage)}/{nameof(FeedUsage)}/{nameof(OpenSource)}/{nameof(Title)}";
                    public const string Description = $"{nameof(CreateNewFeedPage)}/{nameof(ConfigurePage)}/{nameof(FeedUsage)}/{nameof(OpenSource)}/{nameof(Description)}";
                }
                /// <summary>
                /// Private is an ordinary identifier here, since the C# access modifier is lower
                /// case; nameof(Private) yields "Private", so the key is
                /// "CreateNewFeedPage/ConfigurePage/FeedUsage/Private/Title".
                /// </summary>
                public static class Private
                {
                    public const string Title = $"{nameof(CreateNewFeedPage)}/{nameof(ConfigurePage)}/{nameof(FeedUsage)}/{nameof(Private)}/{nameof(Title)}";
                    public const string Description = $"{nameof(CreateNewFeedPage)}/{nameof(ConfigurePage)}/{nameof(FeedUsage)}/{nameof(Private)}/{nameof(Description)}";
                }
                /// <summary>
                /// Last of the four siblings, with keys ending in "Validated/Title" and
                /// "Validated/Description".
                /// </summary>
                public static class Validated
                {
                    public const string Title = $"{nameof(CreateNewFeedPage)}/{nameof(ConfigurePage)}/{nameof(FeedUsage)}/{nameof(Validated)}/{nameof(Title)}";
                    public const string Description = $"{nameof(CreateNewFeedPage)}/{nameof(ConfigurePage)}/{nameof(FeedUsage)}/{nameof(Validated)}/{nameof(Description)}";
                }
            }
            /// <summary>
            /// Four keys at depth four, one per member name.
            /// </summary>
            public static class FormFields
            {
                public const string FeedType = $"{nameof(CreateNewFeedPage)}/{nameof(ConfigurePage)}/{nameof(FormFields)}/{nameof(FeedType)}";
                public const string FeedName = $"{nameof(CreateNewFeedPage)}/{nameof(ConfigurePage)}/{nameof(FormFields)}/{nameof(FeedName)}";
                public const string Description = $"{nameof(CreateNewFeedPage)}/{nameof(ConfigurePage)}/{nameof(FormFields)}/{nameof(Description)}";
                /// <summary>
                /// Inside FormFields the simple name FeedUsage finds this constant before the
                /// sibling class, but nameof returns "FeedUsage" whichever symbol it binds. The
                /// value is "CreateNewFeedPage/ConfigurePage/FormFields/FeedUsage", four segments,
                /// so it cannot equal any key of the FeedUsage class, which all have five.
                /// </summary>
                public const string FeedUsage = $"{nameof(CreateNewFeedPage)}/{nameof(ConfigurePage)}/{nameof(FormFields)}/{nameof(FeedUsage)}";
            }
            /// <summary>
            /// Final segments here reuse identifiers found elsewhere in the tree, yet the strings
            /// stay separate: "CreateNewFeedPage/ConfigurePage/SuggestedName/Docker" against
            /// "FeedTypes/Docker/Name".
            /// </summary>
            public static class SuggestedName
            {
                public const string Docker = $"{nameof(CreateNewFeedPage)}/{nameof(ConfigurePage)}/{nameof(SuggestedName)}/{nameof(Docker)}";
                public const string Universal = $"{nameof(CreateNewFeedPage)}/{nameof(ConfigurePage)}/{nameof(SuggestedName)}/{nameof(Universal)}";
                public const string Asset = $"{nameof(CreateNewFeedPage)}/{nameof(ConfigurePage)}/{nameof(SuggestedName)}/{nameof(Asset)}";
                /// <summary>
                /// Public and Internal are capitalised identifiers, not access modifiers, so nameof
                /// yields the words "Public" and "Internal" as the last segments.
                /// </summary>
                public const string Public = $"{nameof(CreateNewFeedPage)}/{nameof(ConfigurePage)}/{nameof(SuggestedName)}/{nameof(Public)}";
                public const string Internal = $"{nameof(CreateNewFeedPage)}/{nameof(ConfigurePage)}/{nameof(SuggestedName)}/{nameof(Internal)}";
            }
        }

        /// <summary>
        /// Shares its simple name with the top-level FeedTypes. Inside CreateNewFeedPage an
        /// unqualified FeedTypes means this nested class, outside it the top-level one. Both nameof
        /// results are "FeedTypes", so only the prefix keeps "CreateNewFeedPage/FeedTypes/Other"
        /// apart from keys like "FeedTypes/Apk/Name".
        /// </summary>
        public static class FeedTypes
        {
            public const string MostCommon = $"{nameof(CreateNewFeedPage)}/{nameof(FeedTypes)}/{nameof(MostCommon)}";
            public const string DeveloperLibraries = $"{nameof(CreateNewFeedPage)}/{nameof(FeedTypes)}/{nameof(DeveloperLibraries)}";
            /// <summary>
            /// A member named System hides the System namespace for simple-name lookup inside this
            /// class, so any code added here that needs the namespace must write global::System.
            /// The value itself is "CreateNewFeedPage/FeedTypes/System".
            /// </summary>
            public const string System = $"{nameof(CreateNewFeedPage)}/{nameof(FeedTypes)}/{nameof(System)}";
            public const string Containers = $"{nameof(CreateNewFeedPage)}/{nameof(FeedTypes)}/{nameof(Containers)}";
            public const string Other = $"{nameof(CreateNewFeedPage)}/{nameof(FeedTypes)}/{nameof(Other)}";
        }

        /// <summary>
        /// Three keys sharing the prefix "CreateNewFeedPage/WhatIsAFeed/", e.g.
        /// "CreateNewFeedPage/WhatIsAFeed/CallToAction".
        /// </summary>
        public static class WhatIsAFeed
        {
            public const string Heading = $"{nameof(CreateNewFeedPage)}/{nameof(WhatIsAFeed)}/{nameof(Heading)}";
            public const string Description = $"{nameof(CreateNewFeedPage)}/{nameof(WhatIsAFeed)}/{nameof(Description)}";
            public const string CallToAction = $"{nameof(CreateNewFeedPage)}/{nameof(WhatIsAFeed)}/{nameof(CallToAction)}";
        }
    }


    /// <summary>
    /// Holds 24 classes in alphabetical order, each with exactly Name and Description, so every key
    /// here has the form "FeedTypes/&lt;class&gt;/Name" or "FeedTypes/&lt;class&gt;/Description",
    /// 48 in all. A new type written in the same shape slots in without touching the others.
    /// </summary>
    public static class FeedTypes
    {
        /// <summary>
        /// First entry, giving "FeedTypes/Apk/Name" and "FeedTypes/Apk/Description"; the segment
        /// keeps the identifier's mixed case rather than an upper-case form.
        /// </summary>
        public static class Apk
        {
            public const string Name = $"{nameof(FeedTypes)}/{nameof(Apk)}/{nameof(Name)}";
            public const string Description = $"{nameof(FeedTypes)}/{nameof(Apk)}/{nameof(Description)}";
        }

        /// <summary>
        /// Its Name key "FeedTypes/Asset/Name" is separate from
        /// "CreateNewFeedPage/ConfigurePage/SuggestedName/Asset", though both contain the same
        /// identifier.
        /// </summary>
        public static class Asset
        {
            public const string Name = $"{nameof(FeedTypes)}/{nameof(Asset)}/{nameof(Name)}";
            public const string Description = $"{nameof(FeedTypes)}/{nameof(Asset)}/{nameof(Description)}";
        }

        /// <summary>
        /// Keys here and the action keys under FeedUrlProvider.Bower share the Bower segment but
        /// never the first segment, so they cannot collide.
        /// </summary>
        public static class Bower
        {
            public const string Name = $"{nameof(FeedTypes)}/{nameof(Bower)}/{nameof(Name)}";
            public const string Description = $"{nameof(FeedTypes)}/{nameof(Bower)}/{nameof(Description)}";
        }

        public static class Cargo
        {
            public const string Name = $"{nameof(FeedTypes)}/{nameof(Cargo)}/{nameof(Name)}";
            public const string Description = $"{nameof(FeedTypes)}/{nameof(Cargo)}/{nameof(Description)}";
        }

        /// <summary>
        /// Chocolatey also names an install tab class under
        /// FeedUrlProvider.NuGet.InstallInstructions; that key,
        /// "FeedUrlProvider/NuGet/InstallInstructions/Chocolatey/TabTitle", is unrelated to
        /// "FeedTypes/Chocolatey/Name".
        /// </summary>
        public static class Chocolatey
        {
            public const string Name = $"{nameof(FeedTypes)}/{nameof(Chocolatey)}/{nameof(Name)}";
            public const string Description = $"{nameof(FeedTypes)}/{nameof(Chocolatey)}/{nameof(Description)}";
        }

        public static class Composer
        {
            public const string Name = $"{nameof(FeedTypes)}/{nameof(Composer)}/{nameof(Name)}";
            public const string Description = $"{nameof(FeedTypes)}/{nameof(Composer)}/{nameof(Description)}";
        }

        public static class Conan
        {
            public const string Name = $"{nameof(FeedTypes)}/{nameof(Conan)}/{nameof(Name)}";
            public const string Description = $"{nameof(FeedTypes)}/{nameof(Conan)}/{nameof(Description)}";
        }

        public static class Conda
        {
            public const string Name = $"{nameof(FeedTypes)}/{nameof(Conda)}/{nameof(Name)}";
            public const string Description = $"{nameof(FeedTypes)}/{nameof(Conda)}/{nameof(Description)}";
        }

        /// <summary>
        /// Within the top-level FeedTypes an unqualified Cran means this class, not
        /// CreateNewFeedPage.ConfigurePage.Cran.
        /// </summary>
        public static class Cran
        {
            public const string Name = $"{nameof(FeedTypes)}/{nameof(Cran)}/{nameof(Name)}";
            public const string Description = $"{nameof(FeedTypes)}/{nameof(Cran)}/{nameof(Description)}";
        }

        public static class Debian
        {
            public const string Name = $"{nameof(FeedTypes)}/{nameof(Debian)}/{nameof(Name)}";
            public const string Description = $"{nameof(FeedTypes)}/{nameof(Debian)}/{nameof(Description)}";
        }

        /// <summary>
        /// Yields "FeedTypes/Docker/Name"; SuggestedName.Docker is a different key with the same
        /// last identifier.
        /// </summary>
        public static class Docker
        {
            public const string Name = $"{nameof(FeedTypes)}/{nameof(Docker)}/{nameof(Name)}";
            public const string Description = $"{nameof(FeedTypes)}/{nameof(Docker)}/{nameof(Description)}";
        }

        /// <summary>
        /// FeedUrlProvider.Helm, with its own inner Helm class, uses other prefixes, so none of its
        /// keys clash with "FeedTypes/Helm/Name".
        /// </summary>
        public static class Helm
        {
            public const string Name = $"{nameof(FeedTypes)}/{nameof(Helm)}/{nameof(Name)}";
            public const string Description = $"{nameof(FeedTypes)}/{nameof(Helm)}/{nameof(Description)}";
        }

        public static class Maven
        {
            public const string Name = $"{nameof(FeedTypes)}/{nameof(Maven)}/{nameof(Name)}";
            public const string Description = $"{nameof(FeedTypes)}/{nameof(Maven)}/{nameof(Description)}";
        }

        /// <summary>
        /// Casing follows the identifier, giving "FeedTypes/Npm/Description" with only the first
        /// letter capital.
        /// </summary>
        public static class Npm
        {
            public const string Name = $"{nameof(FeedTypes)}/{nameof(Npm)}/{nameof(Name)}";
            public const string Description = $"{nameof(FeedTypes)}/{nameof(Npm)}/{nameof(Description)}";
        }

        /// <summary>
        /// The segment is "NuGet" with a capital G because nameof copies the identifier; a
        /// case-sensitive comparison would not match a differently cased spelling.
        /// </summary>
        public static class NuGet
        {
            public const string Name = $"{nameof(FeedTypes)}/{nameof(NuGet)}/{nameof(Name)}";
            public const string Description = $"{nameof(FeedTypes)}/{nameof(NuGet)}/{nameof(Description)}";
        }

        /// <summary>
        /// "FeedTypes/PowerShell/Name" differs from
        /// "FeedUrlProvider/UPack/InstallInstructions/PowerShell/TabTitle", which comes from
        /// another class of the same name.
        /// </summary>
        public static class PowerShell
        {
            public const string Name = $"{nameof(FeedTypes)}/{nameof(PowerShell)}/{nameof(Name)}";
            public const string Description = $"{nameof(FeedTypes)}/{nameof(PowerShell)}/{nameof(Description)}";
        }

        public static class Pub
        {
            public const string Name = $"{nameof(FeedTypes)}/{nameof(Pub)}/{nameof(Name)}";
            public const string Description = $"{nameof(FeedTypes)}/{nameof(Pub)}/{nameof(Description)}";
        }

        /// <summary>
        /// Spelled "Pypi" here, while ListPackagesPage.PackageList nests a class spelled "PyPi", so
        /// the same letters appear with different case in the two trees.
        /// </summary>
        public static class Pypi
        {
            public const string Name = $"{nameof(FeedTypes)}/{nameof(Pypi)}/{nameof(Name)}";
            public const string Description = $"{nameof(FeedTypes)}/{nameof(Pypi)}/{nameof(Description)}";
        }

        /// <summary>
        /// Romp is also a tab class under FeedUrlProvider.UPack.InstallInstructions; each yields
        /// "Romp" as a segment, but in different trees.
        /// </summary>
        public static class Romp
        {
            public const string Name = $"{nameof(FeedTypes)}/{nameof(Romp)}/{nameof(Name)}";
            public const string Description = $"{nameof(FeedTypes)}/{nameof(Romp)}/{nameof(Description)}";
        }

        public static class Rpm
        {
            public const string Name = $"{nameof(FeedTypes)}/{nameof(Rpm)}/{nameof(Name)}";
            public const string Description = $"{nameof(FeedTypes)}/{nameof(Rpm)}/{nameof(Description)}";
        }

        /// <summary>
        /// FeedUrlProvider has a class named Ruby and none named RubyGems, so a segment taken from
        /// here does not name a group there.
        /// </summary>
        public static class RubyGems
        {
            public const string Name = $"{nameof(FeedTypes)}/{nameof(RubyGems)}/{nameof(Name)}";
            public const string Description = $"{nameof(FeedTypes)}/{nameof(RubyGems)}/{nameof(Description)}";
        }

        /// <summary>
        /// Keys "FeedTypes/Terraform/Name" and "FeedTypes/Terraform/Description"; the two nested
        /// Terraform classes under FeedUrlProvider are separate types.
        /// </summary>
        public static class Terraform
        {
            public const string Name = $"{nameof(FeedTypes)}/{nameof(Terraform)}/{nameof(Name)}";
            public const string Description = $"{nameof(FeedTypes)}/{nameof(Terraform)}/{nameof(Description)}";
        }

        /// <summary>
        /// FeedUrlProvider has no class named Universal, so this segment has no counterpart group
        /// there.
        /// </summary>
        public static class Universal
        {
            public const string Name = $"{nameof(FeedTypes)}/{nameof(Universal)}/{nameof(Name)}";
            public const string Description = $"{nameof(FeedTypes)}/{nameof(Universal)}/{nameof(Description)}";
        }

        /// <summary>
        /// Last of the 24; "FeedTypes/Vsix/Description" ends the alphabetical run.
        /// </summary>
        public static class Vsix
        {
            public const string Name = $"{nameof(FeedTypes)}/{nameof(Vsix)}/{nameof(Name)}";
            public const string Description = $"{nameof(FeedTypes)}/{nameof(Vsix)}/{nameof(Description)}";
        }
    }


    /// <summary>
    /// Holds 14 classes, 13 named after feed kinds plus Global. The set does not match the
    /// top-level FeedTypes: Ruby and UPack have no same-named class there, and kinds such as Apk or
    /// Cargo have none here, so a key here cannot be formed by swapping the first segment of a
    /// FeedTypes key.
    /// </summary>
    public static class FeedUrlProvider
    {
        public static class Bower
        {
            /// <summary>
            /// Four action keys, including EditPackage, which among the FeedUrlProvider groups only
            /// Bower has; Ruby's EditGem is the only other edit key.
            /// </summary>
            public const string AddPackage = $"{nameof(FeedUrlProvider)}/{nameof(Bower)}/{nameof(AddPackage)}";
            public const string EditPackage = $"{nameof(FeedUrlProvider)}/{nameof(Bower)}/{nameof(EditPackage)}";
            public const string DeletePackage = $"{nameof(FeedUrlProvider)}/{nameof(Bower)}/{nameof(DeletePackage)}";
            public const string PullToProGet = $"{nameof(FeedUrlProvider)}/{nameof(Bower)}/{nameof(PullToProGet)}";
            /// <summary>
            /// Each InstallInstructions class nests one class per tab, and most of those hold
            /// TabTitle and Caption. Debian, Helm and Terraform tabs hold only TabTitle, and the
            /// Vsix tab pairs TabTitle with CommandText, so code naming a Caption for every tab
            /// would fail to compile for those four.
            /// </summary>
            public static class InstallInstructions
            {
                public static class Client
                {
                    /// <summary>
                    /// Gives "FeedUrlProvider/Bower/InstallInstructions/Client/TabTitle"; NuGet and
                    /// UPack also have a Client tab, told apart only by the second segment.
                    /// </summary>
                    public const string TabTitle = $"{nameof(FeedUrlProvider)}/{nameof(Bower)}/{nameof(InstallInstructions)}/{nameof(Client)}/{nameof(TabTitle)}";
                    public const string Caption = $"{nameof(FeedUrlProvider)}/{nameof(Bower)}/{nameof(InstallInstructions)}/{nameof(Client)}/{nameof(Caption)}";
                }
            }
        }

        /// <summary>
        /// Has no InstallInstructions class, but is one of five groups with DeleteCachedPackage,
        /// alongside Npm, NuGet, Pypi and UPack.
        /// </summary>
        public static class Conda
        {
            public const string AddPackage = $"{nameof(FeedUrlProvider)}/{nameof(Conda)}/{nameof(AddPackage)}";
            public const string DownloadPackage = $"{nameof(FeedUrlProvider)}/{nameof(Conda)}/{nameof(DownloadPackage)}";
            public const string DeletePackage = $"{nameof(FeedUrlProvider)}/{nameof(Conda)}/{nameof(DeletePackage)}";
            public const string DeleteCachedPackage = $"{nameof(FeedUrlProvider)}/{nameof(Conda)}/{nameof(DeleteCachedPackage)}";
        }

        /// <summary>
        /// Three plain package actions plus an install group with a single Apt tab.
        /// </summary>
        public static class Debian
        {
            public const string AddPackage = $"{nameof(FeedUrlProvider)}/{nameof(Debian)}/{nameof(AddPackage)}";
            public const string DownloadPackage = $"{nameof(FeedUrlProvider)}/{nameof(Debian)}/{nameof(DownloadPackage)}";
            public const string DeletePackage = $"{nameof(FeedUrlProvider)}/{nameof(Debian)}/{nameof(DeletePackage)}";
            public static class InstallInstructions
            {
                public static class Apt
                {
                    /// <summary>
                    /// The only member of Apt, so
                    /// "FeedUrlProvider/Debian/InstallInstructions/Apt/TabTitle" has no Caption
                    /// partner.
                    /// </summary>
                    public const string TabTitle = $"{nameof(FeedUrlProvider)}/{nameof(Debian)}/{nameof(InstallInstructions)}/{nameof(Apt)}/{nameof(TabTitle)}";
                }
            }
        }

        /// <summary>
        /// Not tied to a feed kind; the prefix "FeedUrlProvider/Global/" keeps these apart from the
        /// top-level Global keys, which have just two segments, such as "Global/HideWarning".
        /// </summary>
        public static class Global
        {
            public const string DownloadBlocked = $"{nameof(FeedUrlProvider)}/{nameof(Global)}/{nameof(DownloadBlocked)}";
            public const string DownloadBlockedReason = $"{nameof(FeedUrlProvider)}/{nameof(Global)}/{nameof(DownloadBlockedReason)}";
            /// <summary>
            /// The value of DownloadBlockedReason is a leading substring of this one,
            /// "FeedUrlProvider/Global/DownloadBlockedReasonFreeEdition", so the two are distinct
            /// only when compared whole.
            /// </summary>
            public const string DownloadBlockedReasonFreeEdition = $"{nameof(FeedUrlProvider)}/{nameof(Global)}/{nameof(DownloadBlockedReasonFreeEdition)}";
        }

        /// <summary>
        /// Uses Chart where other groups use Package in their action names.
        /// </summary>
        public static class Helm
        {
            public const string AddChart = $"{nameof(FeedUrlProvider)}/{nameof(Helm)}/{nameof(AddChart)}";
            public const string DownloadChart = $"{nameof(FeedUrlProvider)}/{nameof(Helm)}/{nameof(DownloadChart)}";
            public const string DeleteChart = $"{nameof(FeedUrlProvider)}/{nameof(Helm)}/{nameof(DeleteChart)}";
            public const string PullToProGet = $"{nameof(FeedUrlProvider)}/{nameof(Helm)}/{nameof(PullToProGet)}";

            public static class InstallInstructions
            {
                /// <summary>
                /// A class named Helm inside Helm.InstallInstructions: within it an unqualified
                /// Helm means this inner class, so reaching the outer one needs
                /// FeedUrlProvider.Helm. Both nameof calls give "Helm", so the key repeats the
                /// word: "FeedUrlProvider/Helm/InstallInstructions/Helm/TabTitle".
                /// </summary>
                public static class Helm
                {
                    public const string TabTitle = $"{nameof(FeedUrlProvider)}/{nameof(Helm)}/{nameof(InstallInstructions)}/{nameof(Helm)}/{nameof(TabTitle)}";
                }
            }
        }

        /// <summary>
        /// Action names speak of artifacts and files rather than packages, and there is no
        /// InstallInstructions class.
        /// </summary>
        public static class Maven
        {
            public const string AddArtifact = $"{nameof(FeedUrlProvider)}/{nameof(Maven)}/{nameof(AddArtifact)}";
            public const string AddFile = $"{nameof(FeedUrlProvider)}/{nameof(Maven)}/{nameof(AddFile)}";
            public const string DeleteArtifact = $"{nameof(FeedUrlProvider)}/{nameof(Maven)}/{nameof(DeleteArtifact)}";
            public const string PullToProGet = $"{nameof(FeedUrlProvider)}/{nameof(Maven)}/{nameof(PullToProGet)}";
        }

        /// <summary>
        /// Five action keys and two install tabs, Console and Yarn, each with TabTitle and Caption.
        /// </summary>
        public static class Npm
        {
            public const string AddPackage = $"{nameof(FeedUrlProvider)}/{nameof(Npm)}/{nameof(AddPackage)}";
            public const string DownloadPackage = $"{nameof(FeedUrlProvider)}/{nameof(Npm)}/{nameof(DownloadPackage)}";
            public const string DeletePackage = $"{nameof(FeedUrlProvider)}/{nameof(Npm)}/{nameof(DeletePackage)}";
            public const string DeleteCachedPackage = $"{nameof(FeedUrlProvider)}/{nameof(Npm)}/{nameof(DeleteCachedPackage)}";
            public const string PullToProGet = $"{nameof(FeedUrlProvider)}/{nameof(Npm)}/{nameof(PullToProGet)}";
            public static class InstallInstructions
            {
                /// <summary>
                /// Inside Npm.InstallInstructions this class hides System.Console for simple names,
                /// so code placed there that writes to the console must qualify it as
                /// System.Console.
                /// </summary>
                public static class Console
                {
                    public const string TabTitle = $"{nameof(FeedUrlProvider)}/{nameof(Npm)}/{nameof(InstallInstructions)}/{nameof(Console)}/{nameof(TabTitle)}";
                    public const string Caption = $"{nameof(FeedUrlProvider)}/{nameof(Npm)}/{nameof(InstallInstructions)}/{nameof(Console)}/{nameof(Caption)}";
                }
                public static class Yarn
                {
                    public const string TabTitle = $"{nameof(FeedUrlProvider)}/{nameof(Npm)}/{nameof(InstallInstructions)}/{nameof(Yarn)}/{nameof(TabTitle)}";
                    public const string Caption = $"{nameof(FeedUrlProvider)}/{nameof(Npm)}/{nameof(InstallInstructions)}/{nameof(Yarn)}/{nameof(Caption)}";
                }
            }
        }

        /// <summary>
        /// The largest action set, ten constants, holding both UnlistPackage and ListPackage, plus
        /// DownloadWithSymbols and SetStatus, which no other group defines.
        /// </summary>
        public static class NuGet
        {
            public const string AddPackage = $"{nameof(FeedUrlProvider)}/{nameof(NuGet)}/{nameof(AddPackage)}";
            public const string DownloadPackage = $"{nameof(FeedUrlProvider)}/{nameof(NuGet)}/{nameof(DownloadPackage)}";
            public const string DownloadWithSymbols = $"{nameof(FeedUrlProvider)}/{nameof(NuGet)}/{nameof(DownloadWithSymbols)}";
            public const string DeletePackage = $"{nameof(FeedUrlProvider)}/{nameof(NuGet)}/{nameof(DeletePackage)}";
            public const string DeleteCachedPackage = $"{nameof(FeedUrlProvider)}/{nameof(NuGet)}/{nameof(DeleteCachedPackage)}";
            public const string UnlistPackage = $"{nameof(FeedUrlProvider)}/{nameof(NuGet)}/{nameof(UnlistPackage)}";
            public const string ListPackage = $"{nameof(FeedUrlProvider)}/{nameof(NuGet)}/{nameof(ListPackage)}";
            public const string RePackage = $"{nameof(FeedUrlProvider)}/{nameof(NuGet)}/{nameof(RePackage)}";
            public const string PullToProGet = $"{nameof(FeedUrlProvider)}/{nameof(NuGet)}/{nameof(PullToProGet)}";
            public const string SetStatus = $"{nameof(FeedUrlProvider)}/{nameof(NuGet)}/{nameof(SetStatus)}";

            /// <summary>
            /// Six tabs, each with TabTitle and Caption: Chocolatey, Client, Console,
            /// PackageReference, PowerShellModule and PowerShellRepository.
            /// </summary>
            public static class InstallInstructions
            {
                public static class Chocolatey
                {
                    public const string TabTitle = $"{nameof(FeedUrlProvider)}/{nameof(NuGet)}/{nameof(InstallInstructions)}/{nameof(Chocolatey)}/{nameof(TabTitle)}";
                    public const string Caption = $"{nameof(FeedUrlProvider)}/{nameof(NuGet)}/{nameof(InstallInstructions)}/{nameof(Chocolatey)}/{nameof(Caption)}";
                }
                public static class Client
                {
                    public const string TabTitle = $"{nameof(FeedUrlProvider)}/{nameof(NuGet)}/{nameof(InstallInstructions)}/{nameof(Client)}/{nameof(TabTitle)}";
                    public const string Caption = $"{nameof(FeedUrlProvider)}/{nameof(NuGet)}/{nameof(InstallInstructions)}/{nameof(Client)}/{nameof(Caption)}";
                }
                /// <summary>
                /// Hides System.Console within NuGet.InstallInstructions, just as the Npm Console
                /// class does in its group.
                /// </summary>
                public static class Console
                {
                    public const string TabTitle = $"{nameof(FeedUrlProvider)}/{nameof(NuGet)}/{nameof(InstallInstructions)}/{nameof(Console)}/{nameof(TabTitle)}";
                    public const string Caption = $"{nameof(FeedUrlProvider)}/{nameof(NuGet)}/{nameof(InstallInstructions)}/{nameof(Console)}/{nameof(Caption)}";
                }
                /// <summary>
                /// Like every tab key here, five segments:
                /// "FeedUrlProvider/NuGet/InstallInstructions/PackageReference/Caption".
                /// </summary>
                public static class PackageReference
                {
                    public const string TabTitle = $"{nameof(FeedUrlProvider)}/{nameof(NuGet)}/{nameof(InstallInstructions)}/{nameof(PackageReference)}/{nameof(TabTitle)}";
                    public const string Caption = $"{nameof(FeedUrlProvider)}/{nameof(NuGet)}/{nameof(InstallInstructions)}/{nameof(PackageReference)}/{nameof(Caption)}";
                }
                /// <summary>
                /// PowerShellModule and PowerShellRepository are separate tabs; the UPack
                /// PowerShell tab is a third, with a different second segment.
                /// </summary>
                public static class PowerShellModule
                {
                    public const string TabTitle = $"{nameof(FeedUrlProvider)}/{nameof(NuGet)}/{nameof(InstallInstructions)}/{nameof(PowerShellModule)}/{nameof(TabTitle)}";
                    public const string Caption = $"{nameof(FeedUrlProvider)}/{nameof(NuGet)}/{nameof(InstallInstructions)}/{nameof(PowerShellModule)}/{nameof(Caption)}";
                }
                public static class PowerShellRepository
                {
                    public const string TabTitle = $"{nameof(FeedUrlProvider)}/{nameof(NuGet)}/{nameof(InstallInstructions)}/{nameof(PowerShellRepository)}/{nameof(TabTitle)}";
                    public const string Caption = $"{nameof(FeedUrlProvider)}/{nameof(NuGet)}/{nameof(InstallInstructions)}/{nameof(PowerShellRepository)}/{nameof(Caption)}";
                }
            }
        }

        /// <summary>
        /// Has add, delete, delete-cached and pull keys like Npm, but no download key.
        /// </summary>
        public static class Pypi
        {
            public const string AddPackage = $"{nameof(FeedUrlProvider)}/{nameof(Pypi)}/{nameof(AddPackage)}";
            public const string DeletePackage = $"{nameof(FeedUrlProvider)}/{nameof(Pypi)}/{nameof(DeletePackage)}";
            public const string DeleteCachedPackage = $"{nameof(FeedUrlProvider)}/{nameof(Pypi)}/{nameof(DeleteCachedPackage)}";
            public const string PullToProGet = $"{nameof(FeedUrlProvider)}/{nameof(Pypi)}/{nameof(PullToProGet)}";

            public static class InstallInstructions
            {
                /// <summary>
                /// One Pip tab with TabTitle and Caption.
                /// </summary>
                public static class Pip
                {
                    public const string TabTitle = $"{nameof(FeedUrlProvider)}/{nameof(Pypi)}/{nameof(InstallInstructions)}/{nameof(Pip)}/{nameof(TabTitle)}";
                    public const string Caption = $"{nameof(FeedUrlProvider)}/{nameof(Pypi)}/{nameof(InstallInstructions)}/{nameof(Pip)}/{nameof(Caption)}";
                }
            }
        }

        /// <summary>
        /// Same three actions as Debian and Vsix: AddPackage, DownloadPackage, DeletePackage.
        /// </summary>
        public static class Rpm
        {
            public const string AddPackage = $"{nameof(FeedUrlProvider)}/{nameof(Rpm)}/{nameof(AddPackage)}";
            public const string DownloadPackage = $"{nameof(FeedUrlProvider)}/{nameof(Rpm)}/{nameof(DownloadPackage)}";
            public const string DeletePackage = $"{nameof(FeedUrlProvider)}/{nameof(Rpm)}/{nameof(DeletePackage)}";
            public static class InstallInstructions
            {
                /// <summary>
                /// Unlike Debian's Apt tab, this one has a Caption as well.
                /// </summary>
                public static class Yum
                {
                    public const string TabTitle = $"{nameof(FeedUrlProvider)}/{nameof(Rpm)}/{nameof(InstallInstructions)}/{nameof(Yum)}/{nameof(TabTitle)}";
                    public const string Caption = $"{nameof(FeedUrlProvider)}/{nameof(Rpm)}/{nameof(InstallInstructions)}/{nameof(Yum)}/{nameof(Caption)}";
                }
                
            }
        }

        /// <summary>
        /// Gem-based action names, with YankGem and UnyankGem as two separate keys rather than one
        /// toggled value.
        /// </summary>
        public static class Ruby
        {
            public const string AddGem = $"{nameof(FeedUrlProvider)}/{nameof(Ruby)}/{nameof(AddGem)}";
            public const string DownloadGem = $"{nameof(FeedUrlProvider)}/{nameof(Ruby)}/{nameof(DownloadGem)}";
            public const string EditGem = $"{nameof(FeedUrlProvider)}/{nameof(Ruby)}/{nameof(EditGem)}";
            public const string DeleteGem = $"{nameof(FeedUrlProvider)}/{nameof(Ruby)}/{nameof(DeleteGem)}";
            public const string YankGem = $"{nameof(FeedUrlProvider)}/{nameof(Ruby)}/{nameof(YankGem)}";
            public const string UnyankGem = $"{nameof(FeedUrlProvider)}/{nameof(Ruby)}/{nameof(UnyankGem)}";
            public const string PullToProGet = $"{nameof(FeedUrlProvider)}/{nameof(Ruby)}/{nameof(PullToProGet)}";

            public static class InstallInstructions
            {
                /// <summary>
                /// The single tab; its Caption key is
                /// "FeedUrlProvider/Ruby/InstallInstructions/Gem/Caption".
                /// </summary>
                public static class Gem
                {
                    public const string TabTitle = $"{nameof(FeedUrlProvider)}/{nameof(Ruby)}/{nameof(InstallInstructions)}/{nameof(Gem)}/{nameof(TabTitle)}";
                    public const string Caption = $"{nameof(FeedUrlProvider)}/{nameof(Ruby)}/{nameof(InstallInstructions)}/{nameof(Gem)}/{nameof(Caption)}";
                }
            }
        }

        public static class Terraform
        {
            public const string AddModule = $"{nameof(FeedUrlProvider)}/{nameof(Terraform)}/{nameof(AddModule)}";
            /// <summary>
            /// The DownloadModule value, "FeedUrlProvider/Terraform/DownloadModule", is a leading
            /// substring of this one, so the two differ only when compared whole.
            /// </summary>
            public const string DownloadModuleContents = $"{nameof(FeedUrlProvider)}/{nameof(Terraform)}/{nameof(DownloadModuleContents)}";
            public const string DownloadModule = $"{nameof(FeedUrlProvider)}/{nameof(Terraform)}/{nameof(DownloadModule)}";
            public const string DeleteModule = $"{nameof(FeedUrlProvider)}/{nameof(Terraform)}/{nameof(DeleteModule)}";
            public const string PullToProGet = $"{nameof(FeedUrlProvider)}/{nameof(Terraform)}/{nameof(PullToProGet)}";

            public static class InstallInstructions
            {
                /// <summary>
                /// Like Helm, the inner class repeats its outer name, producing
                /// "FeedUrlProvider/Terraform/InstallInstructions/Terraform/TabTitle", and has no
                /// Caption.
                /// </summary>
                public static class Terraform
                {
                    public const string TabTitle = $"{nameof(FeedUrlProvider)}/{nameof(Terraform)}/{nameof(InstallInstructions)}/{nameof(Terraform)}/{nameof(TabTitle)}";
                }
            }
        }

        /// <summary>
        /// Eight action keys, second only to NuGet, and the only group with DownloadZipPackage and
        /// DownloadPackageMetadata.
        /// </summary>
        public static class UPack
        {
            public const string AddPackage = $"{nameof(FeedUrlProvider)}/{nameof(UPack)}/{nameof(AddPackage)}";
            public const string DownloadPackage = $"{nameof(FeedUrlProvider)}/{nameof(UPack)}/{nameof(DownloadPackage)}";
            public const string DownloadZipPackage = $"{nameof(FeedUrlProvider)}/{nameof(UPack)}/{nameof(DownloadZipPackage)}";
            public const string DownloadPackageMetadata = $"{nameof(FeedUrlProvider)}/{nameof(UPack)}/{nameof(DownloadPackageMetadata)}";
            public const string DeletePackage = $"{nameof(FeedUrlProvider)}/{nameof(UPack)}/{nameof(DeletePackage)}";
            public const string DeleteCachedPackage = $"{nameof(FeedUrlProvider)}/{nameof(UPack)}/{nameof(DeleteCachedPackage)}";
            public const string RePackage = $"{nameof(FeedUrlProvider)}/{nameof(UPack)}/{nameof(RePackage)}";
            public const string PullToProGet = $"{nameof(FeedUrlProvider)}/{nameof(UPack)}/{nameof(PullToProGet)}";

            /// <summary>
            /// Four tabs, Client, Curl, PowerShell and Romp, each with TabTitle and Caption.
            /// </summary>
            public static class InstallInstructions
            {
                public static class Client
                {
                    public const string TabTitle = $"{nameof(FeedUrlProvider)}/{nameof(UPack)}/{nameof(InstallInstructions)}/{nameof(Client)}/{nameof(TabTitle)}";
                    public const string Caption = $"{nameof(FeedUrlProvider)}/{nameof(UPack)}/{nameof(InstallInstructions)}/{nameof(Client)}/{nameof(Caption)}";
                }
                public static class Curl
                {
                    public const string TabTitle = $"{nameof(FeedUrlProvider)}/{nameof(UPack)}/{nameof(InstallInstructions)}/{nameof(Curl)}/{nameof(TabTitle)}";
                    public const string Caption = $"{nameof(FeedUrlProvider)}/{nameof(UPack)}/{nameof(InstallInstructions)}/{nameof(Curl)}/{nameof(Caption)}";
                }
                /// <summary>
                /// Inside UPack.InstallInstructions the simple name PowerShell means this class,
                /// not the top-level FeedTypes.PowerShell.
                /// </summary>
                public static class PowerShell
                {
                    public const string TabTitle = $"{nameof(FeedUrlProvider)}/{nameof(UPack)}/{nameof(InstallInstructions)}/{nameof(PowerShell)}/{nameof(TabTitle)}";
                    public const string Caption = $"{nameof(FeedUrlProvider)}/{nameof(UPack)}/{nameof(InstallInstructions)}/{nameof(PowerShell)}/{nameof(Caption)}";
                }
                public static class Romp
                {
                    public const string TabTitle = $"{nameof(FeedUrlProvider)}/{nameof(UPack)}/{nameof(InstallInstructions)}/{nameof(Romp)}/{nameof(TabTitle)}";
                    public const string Caption = $"{nameof(FeedUrlProvider)}/{nameof(UPack)}/{nameof(InstallInstructions)}/{nameof(Romp)}/{nameof(Caption)}";
                }
            }
        }

        /// <summary>
        /// Same three actions as Rpm and Debian.
        /// </summary>
        public static class Vsix
        {
            public const string AddPackage = $"{nameof(FeedUrlProvider)}/{nameof(Vsix)}/{nameof(AddPackage)}";
            public const string DownloadPackage = $"{nameof(FeedUrlProvider)}/{nameof(Vsix)}/{nameof(DownloadPackage)}";
            public const string DeletePackage = $"{nameof(FeedUrlProvider)}/{nameof(Vsix)}/{nameof(DeletePackage)}";
            public static class InstallInstructions
            {
                /// <summary>
                /// Holds CommandText where other tabs hold Caption, giving
                /// "FeedUrlProvider/Vsix/InstallInstructions/VisualStudio/CommandText".
                /// </summary>
                public static class VisualStudio
                {
                    public const string TabTitle = $"{nameof(FeedUrlProvider)}/{nameof(Vsix)}/{nameof(InstallInstructions)}/{nameof(VisualStudio)}/{nameof(TabTitle)}";
                    public const string CommandText = $"{nameof(FeedUrlProvider)}/{nameof(Vsix)}/{nameof(InstallInstructions)}/{nameof(VisualStudio)}/{nameof(CommandText)}";
                }
            }
        }
    }

    /// <summary>
    /// Twenty-two keys and no nested classes, so each value is "Global/" followed by the constant's
    /// own name.
    /// </summary>
    public static class Global
    {
        public const string HideWarning = $"{nameof(Global)}/{nameof(HideWarning)}";
        public const string LogIn = $"{nameof(Global)}/{nameof(LogIn)}";
        public const string ChangePassword = $"{nameof(Global)}/{nameof(ChangePassword)}";
        public const string PersonalApiKeys = $"{nameof(Global)}/{nameof(PersonalApiKeys)}";
        public const string UserPreferences = $"{nameof(Global)}/{nameof(UserPreferences)}";
        public const string Documentation = $"{nameof(Global)}/{nameof(Documentation)}";
        public const string LogOff = $"{nameof(Global)}/{nameof(LogOff)}";
        /// <summary>
        /// Same last segment as Breadcrumb.Feeds and RootPage.FeedsTable.Feeds, told apart only by
        /// prefix.
        /// </summary>
        public const string Feeds = $"{nameof(Global)}/{nameof(Feeds)}";
        public const string Packages = $"{nameof(Global)}/{nameof(Packages)}";
        public const string Assets = $"{nameof(Global)}/{nameof(Assets)}";
        public const string Containers = $"{nameof(Global)}/{nameof(Containers)}";
        public const string Licenses = $"{nameof(Global)}/{nameof(Licenses)}";
        public const string Vulnerabilities = $"{nameof(Global)}/{nameof(Vulnerabilities)}";
        public const string ReportingAndSCA = $"{nameof(Global)}/{nameof(ReportingAndSCA)}";
        public const string UpdatesAvailable = $"{nameof(Global)}/{nameof(UpdatesAvailable)}";
        public const string LicenseViolation = $"{nameof(Global)}/{nameof(LicenseViolation)}";
        public const string KeyExpired = $"{nameof(Global)}/{nameof(KeyExpired)}";
        public const string KeyWillExpire = $"{nameof(Global)}/{nameof(KeyWillExpire)}";
        public const string TrialWillExpire = $"{nameof(Global)}/{nameof(TrialWillExpire)}";
        public const string ExtensionLoadError = $"{nameof(Global)}/{nameof(ExtensionLoadError)}";
        public const string ExtensionDeprecatedError = $"{nameof(Global)}/{nameof(ExtensionDeprecatedError)}";
        public const string ContainerRestartNeeded = $"{nameof(Global)}/{nameof(ContainerRestartNeeded)}";
    }

    /// <summary>
    /// One Vulnerability class holding three constants and six status classes, Assessed, None,
    /// NotScanned, Severe, Unassessed and Vulnerable, each with Status and Title. The same six
    /// names recur under ListPackagesPage, ListRepositoriesPage and ListTagsPage, each copy with
    /// its own prefix, so editing one page's group leaves the others' keys unchanged.
    /// </summary>
    public static class ListImagesPage
    {
        public static class Vulnerability
        {
            public const string Vulnerabilities = $"{nameof(ListImagesPage)}/{nameof(Vulnerability)}/{nameof(Vulnerabilities)}";
            public const string AssessedLabel = $"{nameof(ListImagesPage)}/{nameof(Vulnerability)}/{nameof(AssessedLabel)}";
            public const string NotApplicable = $"{nameof(ListImagesPage)}/{nameof(Vulnerability)}/{nameof(NotApplicable)}";
            public static class Assessed
            {
                public const string Status = $"{nameof(ListImagesPage)}/{nameof(Vulnerability)}/{nameof(Assessed)}/{nameof(Status)}";
                public const string Title = $"{nameof(ListImagesPage)}/{nameof(Vulnerability)}/{nameof(Assessed)}/{nameof(Title)}";
            }
            /// <summary>
            /// None is an ordinary identifier in C#, so nameof(None) gives "None" and the key is
            /// "ListImagesPage/Vulnerability/None/Status".
            /// </summary>
            public static class None
            {
                public const string Status = $"{nameof(ListImagesPage)}/{nameof(Vulnerability)}/{nameof(None)}/{nameof(Status)}";
                public const string Title = $"{nameof(ListImagesPage)}/{nameof(Vulnerability)}/{nameof(None)}/{nameof(Title)}";
            }
            public static class NotScanned
            {
                public const string Status = $"{nameof(ListImagesPage)}/{nameof(Vulnerability)}/{nameof(NotScanned)}/{nameof(Status)}";
                public const string Title = $"{nameof(ListImagesPage)}/{nameof(Vulnerability)}/{nameof(NotScanned)}/{nameof(Title)}";
            }
            public static class Severe
            {
                public const string Status = $"{nameof(ListImagesPage)}/{nameof(Vulnerability)}/{nameof(Severe)}/{nameof(Status)}";
                public const string Title = $"{nameof(ListImagesPage)}/{nameof(Vulnerability)}/{nameof(Severe)}/{nameof(Title)}";
            }
            public static class Unassessed
            {
                public const string Status = $"{nameof(ListImagesPage)}/{nameof(Vulnerability)}/{nameof(Unassessed)}/{nameof(Status)}";
                public const string Title = $"{nameof(ListImagesPage)}/{nameof(Vulnerability)}/{nameof(Unassessed)}/{nameof(Title)}";
            }
            public static class Vulnerable
            {
                public const string Status = $"{nameof(ListImagesPage)}/{nameof(Vulnerability)}/{nameof(Vulnerable)}/{nameof(Status)}";
                public const string Title = $"{nameof(ListImagesPage)}/{nameof(Vulnerability)}/{nameof(Vulnerable)}/{nameof(Title)}";
            }
        }
    }

    public static class ListPackagesPage
    {
        /// <summary>
        /// The one constant directly under the page: "ListPackagesPage/LoadingPackagesMessage".
        /// </summary>
        public const string LoadingPackagesMessage = $"{nameof(ListPackagesPage)}/{nameof(LoadingPackagesMessage)}";

        /// <summary>
        /// Same two members as ListRepositoriesPage.Banner, which adds ImagePrefix; the keys differ
        /// by their first segment.
        /// </summary>
        public static class Banner
        {
            public const string Search = $"{nameof(ListPackagesPage)}/{nameof(Banner)}/{nameof(Search)}";
            public const string Count = $"{nameof(ListPackagesPage)}/{nameof(Banner)}/{nameof(Count)}";
        }

        /// <summary>
        /// ManageFeed only; ListRepositoriesPage.FeedButtons adds PushImage.
        /// </summary>
        public static class FeedButtons
        {
            public const string ManageFeed = $"{nameof(ListPackagesPage)}/{nameof(FeedButtons)}/{nameof(ManageFeed)}";
        }

        /// <summary>
        /// Five message keys plus the Maven, Package and PyPi subgroups.
        /// </summary>
        public static class PackageList
        {
            public const string ErrorListingPackages = $"{nameof(ListPackagesPage)}/{nameof(PackageList)}/{nameof(ErrorListingPackages)}";
            public const string ConnectorsError = $"{nameof(ListPackagesPage)}/{nameof(PackageList)}/{nameof(ConnectorsError)}";
            public const string NoLocalPackages = $"{nameof(ListPackagesPage)}/{nameof(PackageList)}/{nameof(NoLocalPackages)}";
            public const string NoSearchResults = $"{nameof(ListPackagesPage)}/{nameof(PackageList)}/{nameof(NoSearchResults)}";
            public const string NoPackagesWithConnectors = $"{nameof(ListPackagesPage)}/{nameof(PackageList)}/{nameof(NoPackagesWithConnectors)}";

            /// <summary>
            /// NoMavenListing sits at depth four, while NoArtifactsFound pushes its Title and
            /// Message to depth five.
            /// </summary>
            public static class Maven
            {
                public const string NoMavenListing = $"{nameof(ListPackagesPage)}/{nameof(PackageList)}/{nameof(Maven)}/{nameof(NoMavenListing)}";

                public static class NoArtifactsFound
                {
                    public const string Title = $"{nameof(ListPackagesPage)}/{nameof(PackageList)}/{nameof(Maven)}/{nameof(NoArtifactsFound)}/{nameof(Title)}";
                    public const string Message = $"{nameof(ListPackagesPage)}/{nameof(PackageList)}/{nameof(Maven)}/{nameof(NoArtifactsFound)}/{nameof(Message)}";

                }
            }

            public static class Package
            {
                public const string LatestVersion = $"{nameof(ListPackagesPage)}/{nameof(PackageList)}/{nameof(Package)}/{nameof(LatestVersion)}";
                public const string License = $"{nameof(ListPackagesPage)}/{nameof(PackageList)}/{nameof(Package)}/{nameof(License)}";
                /// <summary>
                /// Holds the deepest keys in the file, six segments, e.g.
                /// "ListPackagesPage/PackageList/Package/Vulnerability/Assessed/Status". Unlike the
                /// image, repository and tag versions, this Vulnerability class holds only the
                /// Vulnerabilities constant, with no AssessedLabel or NotApplicable.
                /// </summary>
                public static class Vulnerability
                {
                    public const string Vulnerabilities = $"{nameof(ListPackagesPage)}/{nameof(PackageList)}/{nameof(Package)}/{nameof(Vulnerability)}/{nameof(Vulnerabilities)}";
                    public static class Assessed
                    {
                        public const string Status = $"{nameof(ListPackagesPage)}/{nameof(PackageList)}/{nameof(Package)}/{nameof(Vulnerability)}/{nameof(Assessed)}/{nameof(Status)}";
                        public const string Title = $"{nameof(ListPackagesPage)}/{nameof(PackageList)}/{nameof(Package)}/{nameof(Vulnerability)}/{nameof(Assessed)}/{nameof(Title)}";
                    }
                    public static class None
                    {
                        public const string Status = $"{nameof(ListPackagesPage)}/{nameof(PackageList)}/{nameof(Package)}/{nameof(Vulnerability)}/{nameof(None)}/{nameof(Status)}";
                        public const string Title = $"{nameof(ListPackagesPage)}/{nameof(PackageList)}/{nameof(Package)}/{nameof(Vulnerability)}/{nameof(None)}/{nameof(Title)}";
                    }
                    public static class NotScanned
                    {
                        public const string Status = $"{nameof(ListPackagesPage)}/{nameof(PackageList)}/{nameof(Package)}/{nameof(Vulnerability)}/{nameof(NotScanned)}/{nameof(Status)}";
                        public const string Title = $"{nameof(ListPackagesPage)}/{nameof(PackageList)}/{nameof(Package)}/{nameof(Vulnerability)}/{nameof(NotScanned)}/{nameof(Title)}";
                    }
                    public static class Severe
                    {
                        public const string Status = $"{nameof(ListPackagesPage)}/{nameof(PackageList)}/{nameof(Package)}/{nameof(Vulnerability)}/{nameof(Severe)}/{nameof(Status)}";
                        public const string Title = $"{nameof(ListPackagesPage)}/{nameof(PackageList)}/{nameof(Package)}/{nameof(Vulnerability)}/{nameof(Severe)}/{nameof(Title)}";
                    }
                    public static class Unassessed
                    {
                        public const string Status = $"{nameof(ListPackagesPage)}/{nameof(PackageList)}/{nameof(Package)}/{nameof(Vulnerability)}/{nameof(Unassessed)}/{nameof(Status)}";
                        public const string Title = $"{nameof(ListPackagesPage)}/{nameof(PackageList)}/{nameof(Package)}/{nameof(Vulnerability)}/{nameof(Unassessed)}/{nameof(Title)}";
                    }
                    public static class Vulnerable
                    {
                        public const string Status = $"{nameof(ListPackagesPage)}/{nameof(PackageList)}/{nameof(Package)}/{nameof(Vulnerability)}/{nameof(Vulnerable)}/{nameof(Status)}";
                        public const string Title = $"{nameof(ListPackagesPage)}/{nameof(PackageList)}/{nameof(Package)}/{nameof(Vulnerability)}/{nameof(Vulnerable)}/{nameof(Title)}";
                    }
                }
            }
            /// <summary>
            /// Spelled "PyPi", so the value is "ListPackagesPage/PackageList/PyPi/NoPackagesFound",
            /// with an inner capital that the top-level FeedTypes.Pypi segment lacks.
            /// </summary>
            public static class PyPi
            {
                public const string NoPackagesFound = $"{nameof(ListPackagesPage)}/{nameof(PackageList)}/{nameof(PyPi)}/{nameof(NoPackagesFound)}";
            }
        }
    }

    public static class ListRepositoriesPage
    {
        /// <summary>
        /// Search and Count as in ListPackagesPage.Banner, plus ImagePrefix, which only this banner
        /// has.
        /// </summary>
        public static class Banner
        {
            public const string Search = $"{nameof(ListRepositoriesPage)}/{nameof(Banner)}/{nameof(Search)}";
            public const string Count = $"{nameof(ListRepositoriesPage)}/{nameof(Banner)}/{nameof(Count)}";
            public const string ImagePrefix = $"{nameof(ListRepositoriesPage)}/{nameof(Banner)}/{nameof(ImagePrefix)}";
        }

        /// <summary>
        /// ErrorMessage at depth three and a DockerRepositoryListing pair at depth four.
        /// </summary>
        public static class Connectors
        {
            public const string ErrorMessage = $"{nameof(ListRepositoriesPage)}/{nameof(Connectors)}/{nameof(ErrorMessage)}";

            public static class DockerRepositoryListing
            {
                public const string Title = $"{nameof(ListRepositoriesPage)}/{nameof(Connectors)}/{nameof(DockerRepositoryListing)}/{nameof(Title)}";
                public const string Message = $"{nameof(ListRepositoriesPage)}/{nameof(Connectors)}/{nameof(DockerRepositoryListing)}/{nameof(Message)}";
            }
        }

        /// <summary>
        /// PushImage gives "ListRepositoriesPage/FeedButtons/PushImage"; ManageFeed repeats the
        /// ListPackagesPage name under this page's prefix.
        /// </summary>
        public static class FeedButtons
        {
            public const string ManageFeed = $"{nameof(ListRepositoriesPage)}/{nameof(FeedButtons)}/{nameof(ManageFeed)}";
            public const string PushImage = $"{nameof(ListRepositoriesPage)}/{nameof(FeedButtons)}/{nameof(PushImage)}";
        }

        /// <summary>
        /// HideTip plus six tip classes; each has Title and Message, and all but NoDownloads add
        /// one or more further keys.
        /// </summary>
        public static class OOBE
        {
            public const string HideTip = $"{nameof(ListRepositoriesPage)}/{nameof(OOBE)}/{nameof(HideTip)}";

            public static class AggregateFeeds
            {
                public const string Title = $"{nameof(ListRepositoriesPage)}/{nameof(OOBE)}/{nameof(AggregateFeeds)}/{nameof(Title)}";
                public const string Message = $"{nameof(ListRepositoriesPage)}/{nameof(OOBE)}/{nameof(AggregateFeeds)}/{nameof(Message)}";
                /// <summary>
                /// Members ending in Link hold key strings, not addresses: this value is
                /// "ListRepositoriesPage/OOBE/AggregateFeeds/DocsLink".
                /// </summary>
                public const string DocsLink = $"{nameof(ListRepositoriesPage)}/{nameof(OOBE)}/{nameof(AggregateFeeds)}/{nameof(DocsLink)}";
                public const string ManageConnectorsLink = $"{nameof(ListRepositoriesPage)}/{nameof(OOBE)}/{nameof(AggregateFeeds)}/{nameof(ManageConnectorsLink)}";
            }

            public static class CreateAdditionalRegistry
            {
                public const string Title = $"{nameof(ListRepositoriesPage)}/{nameof(OOBE)}/{nameof(CreateAdditionalRegistry)}/{nameof(Title)}";
                public const string Message = $"{nameof(ListRepositoriesPage)}/{nameof(OOBE)}/{nameof(CreateAdditionalRegistry)}/{nameof(Message)}";
                public const string CreateRegistryLink = $"{nameof(ListRepositoriesPage)}/{nameof(OOBE)}/{nameof(CreateAdditionalRegistry)}/{nameof(CreateRegistryLink)}";
            }

            public static class EmptyFeed
            {
                public const string Title = $"{nameof(ListRepositoriesPage)}/{nameof(OOBE)}/{nameof(EmptyFeed)}/{nameof(Title)}";
                public const string Message = $"{nameof(ListRepositoriesPage)}/{nameof(OOBE)}/{nameof(EmptyFeed)}/{nameof(Message)}";
                public const string PushImageButtonLink = $"{nameof(ListRepositoriesPage)}/{nameof(OOBE)}/{nameof(EmptyFeed)}/{nameof(PushImageButtonLink)}";
            }

            public static class NoDownloads
            {
                public const string Title = $"{nameof(ListRepositoriesPage)}/{nameof(OOBE)}/{nameof(NoDownloads)}/{nameof(Title)}";
                public const string Message = $"{nameof(ListRepositoriesPage)}/{nameof(OOBE)}/{nameof(NoDownloads)}/{nameof(Message)}";
            }

            public static class ReTag
            {
                public const string Title = $"{nameof(ListRepositoriesPage)}/{nameof(OOBE)}/{nameof(ReTag)}/{nameof(Title)}";
                public const string Message = $"{nameof(ListRepositoriesPage)}/{nameof(OOBE)}/{nameof(ReTag)}/{nameof(Message)}";
                public const string ManageFeedLink = $"{nameof(ListRepositoriesPage)}/{nameof(OOBE)}/{nameof(ReTag)}/{nameof(ManageFeedLink)}";
            }

            /// <summary>
            /// The largest tip group, five keys, adding MoreInfo and two link keys to Title and
            /// Message.
            /// </summary>
            public static class RetentionRules
            {
                public const string Title = $"{nameof(ListRepositoriesPage)}/{nameof(OOBE)}/{nameof(RetentionRules)}/{nameof(Title)}";
                public const string Message = $"{nameof(ListRepositoriesPage)}/{nameof(OOBE)}/{nameof(RetentionRules)}/{nameof(Message)}";
                public const string MoreInfo = $"{nameof(ListRepositoriesPage)}/{nameof(OOBE)}/{nameof(RetentionRules)}/{nameof(MoreInfo)}";
                public const string RetentionRulesLink = $"{nameof(ListRepositoriesPage)}/{nameof(OOBE)}/{nameof(RetentionRules)}/{nameof(RetentionRulesLink)}";
                public const string ManageStorageLink = $"{nameof(ListRepositoriesPage)}/{nameof(OOBE)}/{nameof(RetentionRules)}/{nameof(ManageStorageLink)}";
            }
        }

        /// <summary>
        /// Six message keys and a Vulnerability subgroup; LatestTag is distinct from LatestVersion
        /// under ListPackagesPage.
        /// </summary>
        public static class RepositoryList
        {
            public const string NoRepositoriesFoundSearchMessage = $"{nameof(ListRepositoriesPage)}/{nameof(RepositoryList)}/{nameof(NoRepositoriesFoundSearchMessage)}";
            public const string NoRepositoriesFound = $"{nameof(ListRepositoriesPage)}/{nameof(RepositoryList)}/{nameof(NoRepositoriesFound)}";
            public const string RemoteDescription = $"{nameof(ListRepositoriesPage)}/{nameof(RepositoryList)}/{nameof(RemoteDescription)}";
            public const string CachedDescription = $"{nameof(ListRepositoriesPage)}/{nameof(RepositoryList)}/{nameof(CachedDescription)}";
            public const string LocalDescription = $"{nameof(ListRepositoriesPage)}/{nameof(RepositoryList)}/{nameof(LocalDescription)}";
            public const string LatestTag = $"{nameof(ListRepositoriesPage)}/{nameof(RepositoryList)}/{nameof(LatestTag)}";

            /// <summary>
            /// Vulnerabilities and AssessedLabel, but no NotApplicable, unlike ListImagesPage and
            /// ListTagsPage.
            /// </summary>
            public static class Vulnerability
            {
                public const string Vulnerabilities = $"{nameof(ListRepositoriesPage)}/{nameof(RepositoryList)}/{nameof(Vulnerability)}/{nameof(Vulnerabilities)}";
                public const string AssessedLabel = $"{nameof(ListRepositoriesPage)}/{nameof(RepositoryList)}/{nameof(Vulnerability)}/{nameof(AssessedLabel)}";

                public static class Assessed
                {
                    public const string Status = $"{nameof(ListRepositoriesPage)}/{nameof(RepositoryList)}/{nameof(Vulnerability)}/{nameof(Assessed)}/{nameof(Status)}";
                    public const string Title = $"{nameof(ListRepositoriesPage)}/{nameof(RepositoryList)}/{nameof(Vulnerability)}/{nameof(Assessed)}/{nameof(Title)}";
                }
                public static class None
                {
                    public const string Status = $"{nameof(ListRepositoriesPage)}/{nameof(RepositoryList)}/{nameof(Vulnerability)}/{nameof(None)}/{nameof(Status)}";
                    public const string Title = $"{nameof(ListRepositoriesPage)}/{nameof(RepositoryList)}/{nameof(Vulnerability)}/{nameof(None)}/{nameof(Title)}";
                }
                public static class NotScanned
                {
                    public const string Status = $"{nameof(ListRepositoriesPage)}/{nameof(RepositoryList)}/{nameof(Vulnerability)}/{nameof(NotScanned)}/{nameof(Status)}";
                    public const string Title = $"{nameof(ListRepositoriesPage)}/{nameof(RepositoryList)}/{nameof(Vulnerability)}/{nameof(NotScanned)}/{nameof(Title)}";
                }
                public static class Severe
                {
                    public const string Status = $"{nameof(ListRepositoriesPage)}/{nameof(RepositoryList)}/{nameof(Vulnerability)}/{nameof(Severe)}/{nameof(Status)}";
                    public const string Title = $"{nameof(ListRepositoriesPage)}/{nameof(RepositoryList)}/{nameof(Vulnerability)}/{nameof(Severe)}/{nameof(Title)}";
                }
                public static class Unassessed
                {
                    public const string Status = $"{nameof(ListRepositoriesPage)}/{nameof(RepositoryList)}/{nameof(Vulnerability)}/{nameof(Unassessed)}/{nameof(Status)}";
                    public const string Title = $"{nameof(ListRepositoriesPage)}/{nameof(RepositoryList)}/{nameof(Vulnerability)}/{nameof(Unassessed)}/{nameof(Title)}";
                }
                public static class Vulnerable
                {
                    public const string Status = $"{nameof(ListRepositoriesPage)}/{nameof(RepositoryList)}/{nameof(Vulnerability)}/{nameof(Vulnerable)}/{nameof(Status)}";
                    public const string Title = $"{nameof(ListRepositoriesPage)}/{nameof(RepositoryList)}/{nameof(Vulnerability)}/{nameof(Vulnerable)}/{nameof(Title)}";
                }
            }
        }
    }

    /// <summary>
    /// Mirrors ListImagesPage.Vulnerability member for member with only the first segment changed,
    /// e.g. "ListTagsPage/Vulnerability/NotApplicable".
    /// </summary>
    public static class ListTagsPage
    {
        public static class Vulnerability
        {
            public const string Vulnerabilities = $"{nameof(ListTagsPage)}/{nameof(Vulnerability)}/{nameof(Vulnerabilities)}";
            public const string AssessedLabel = $"{nameof(ListTagsPage)}/{nameof(Vulnerability)}/{nameof(AssessedLabel)}";
            public const string NotApplicable = $"{nameof(ListTagsPage)}/{nameof(Vulnerability)}/{nameof(NotApplicable)}";
            public static class Assessed
            {
                public const string Status = $"{nameof(ListTagsPage)}/{nameof(Vulnerability)}/{nameof(Assessed)}/{nameof(Status)}";
                public const string Title = $"{nameof(ListTagsPage)}/{nameof(Vulnerability)}/{nameof(Assessed)}/{nameof(Title)}";
            }
            public static class None
            {
                public const string Status = $"{nameof(ListTagsPage)}/{nameof(Vulnerability)}/{nameof(None)}/{nameof(Status)}";
                public const string Title = $"{nameof(ListTagsPage)}/{nameof(Vulnerability)}/{nameof(None)}/{nameof(Title)}";
            }
            public static class NotScanned
            {
                public const string Status = $"{nameof(ListTagsPage)}/{nameof(Vulnerability)}/{nameof(NotScanned)}/{nameof(Status)}";
                public const string Title = $"{nameof(ListTagsPage)}/{nameof(Vulnerability)}/{nameof(NotScanned)}/{nameof(Title)}";
            }
            public static class Severe
            {
                public const string Status = $"{nameof(ListTagsPage)}/{nameof(Vulnerability)}/{nameof(Severe)}/{nameof(Status)}";
                public const string Title = $"{nameof(ListTagsPage)}/{nameof(Vulnerability)}/{nameof(Severe)}/{nameof(Title)}";
            }
            public static class Unassessed
            {
                public const string Status = $"{nameof(ListTagsPage)}/{nameof(Vulnerability)}/{nameof(Unassessed)}/{nameof(Status)}";
                public const string Title = $"{nameof(ListTagsPage)}/{nameof(Vulnerability)}/{nameof(Unassessed)}/{nameof(Title)}";
            }
            public static class Vulnerable
            {
                public const string Status = $"{nameof(ListTagsPage)}/{nameof(Vulnerability)}/{nameof(Vulnerable)}/{nameof(Status)}";
                public const string Title = $"{nameof(ListTagsPage)}/{nameof(Vulnerability)}/{nameof(Vulnerable)}/{nameof(Title)}";
            }
        }
    }

    /// <summary>
    /// Five keys at depth two, then EditionTypes and Form.
    /// </summary>
    public static class RequestLicenseKeyPage
    {
        public const string RequestButton = $"{nameof(RequestLicenseKeyPage)}/{nameof(RequestButton)}";
        public const string Message = $"{nameof(RequestLicenseKeyPage)}/{nameof(Message)}";
        public const string EnterKeyMessage = $"{nameof(RequestLicenseKeyPage)}/{nameof(EnterKeyMessage)}";
        public const string EnterKeyLink = $"{nameof(RequestLicenseKeyPage)}/{nameof(EnterKeyLink)}";
        public const string ErrorMessage = $"{nameof(RequestLicenseKeyPage)}/{nameof(ErrorMessage)}";

        /// <summary>
        /// Free and Trial, e.g. "RequestLicenseKeyPage/EditionTypes/Trial".
        /// </summary>
        public static class EditionTypes
        {
            public const string Free = $"{nameof(RequestLicenseKeyPage)}/{nameof(EditionTypes)}/{nameof(Free)}";
            public const string Trial = $"{nameof(RequestLicenseKeyPage)}/{nameof(EditionTypes)}/{nameof(Trial)}";
        }

        public static class Form
        {
            public const string Email = $"{nameof(RequestLicenseKeyPage)}/{nameof(Form)}/{nameof(Email)}";
            public const string Name = $"{nameof(RequestLicenseKeyPage)}/{nameof(Form)}/{nameof(Name)}";
            /// <summary>
            /// "RequestLicenseKeyPage/Form/License" is independent of
            /// "ListPackagesPage/PackageList/Package/License".
            /// </summary>
            public const string License = $"{nameof(RequestLicenseKeyPage)}/{nameof(Form)}/{nameof(License)}";
        }
    }

    /// <summary>
    /// Three keys at depth two and seven groups below them.
    /// </summary>
    public static class RootPage
    {
        /// <summary>
        /// "RootPage/PageTitle"; FreeBookModal has its own PageTitle one segment deeper.
        /// </summary>
        public const string PageTitle = $"{nameof(RootPage)}/{nameof(PageTitle)}";
        public const string Welcome = $"{nameof(RootPage)}/{nameof(Welcome)}";
        public const string FeedDiskUsage = $"{nameof(RootPage)}/{nameof(FeedDiskUsage)}";

        /// <summary>
        /// Five keys, e.g. "RootPage/FeedsTable/NoFeedsAvailable".
        /// </summary>
        public static class FeedsTable
        {
            public const string Feeds = $"{nameof(RootPage)}/{nameof(FeedsTable)}/{nameof(Feeds)}";
            public const string Packages = $"{nameof(RootPage)}/{nameof(FeedsTable)}/{nameof(Packages)}";
            public const string Versions = $"{nameof(RootPage)}/{nameof(FeedsTable)}/{nameof(Versions)}";
            public const string Downloads = $"{nameof(RootPage)}/{nameof(FeedsTable)}/{nameof(Downloads)}";
            public const string NoFeedsAvailable = $"{nameof(RootPage)}/{nameof(FeedsTable)}/{nameof(NoFeedsAvailable)}";
        }

        public static class FreeBookModal
        {
            public const string PageTitle = $"{nameof(RootPage)}/{nameof(FreeBookModal)}/{nameof(PageTitle)}";
            public const string Title = $"{nameof(RootPage)}/{nameof(FreeBookModal)}/{nameof(Title)}";
            public const string Message = $"{nameof(RootPage)}/{nameof(FreeBookModal)}/{nameof(Message)}";
            public const string GetFreeCopyTitle = $"{nameof(RootPage)}/{nameof(FreeBookModal)}/{nameof(GetFreeCopyTitle)}";
            public const string GetCopyLink = $"{nameof(RootPage)}/{nameof(FreeBookModal)}/{nameof(GetCopyLink)}";
        }

        /// <summary>
        /// Six keys, all but Title ending in Link; DocsLink also appears under AggregateFeeds and
        /// VersionMismatchBox, and each value carries its own class path.
        /// </summary>
        public static class HelpAndSupport
        {
            public const string Title = $"{nameof(RootPage)}/{nameof(HelpAndSupport)}/{nameof(Title)}";
            public const string SupportPortalLink = $"{nameof(RootPage)}/{nameof(HelpAndSupport)}/{nameof(SupportPortalLink)}";
            public const string DocsLink = $"{nameof(RootPage)}/{nameof(HelpAndSupport)}/{nameof(DocsLink)}";
            public const string QALink = $"{nameof(RootPage)}/{nameof(HelpAndSupport)}/{nameof(QALink)}";
            public const string TutorialsLink = $"{nameof(RootPage)}/{nameof(HelpAndSupport)}/{nameof(TutorialsLink)}";
            public const string CreateSupportTicketLink = $"{nameof(RootPage)}/{nameof(HelpAndSupport)}/{nameof(CreateSupportTicketLink)}";
        }

        /// <summary>
        /// Seven keys; Today through Older are names only, with no day counts or boundaries stored
        /// alongside them.
        /// </summary>
        public static class LatestFromPrivobex
        {
            public const string Title = $"{nameof(RootPage)}/{nameof(LatestFromPrivobex)}/{nameof(Title)}";
            public const string UnableToConnect = $"{nameof(RootPage)}/{nameof(LatestFromPrivobex)}/{nameof(UnableToConnect)}";
            public const string Today = $"{nameof(RootPage)}/{nameof(LatestFromPrivobex)}/{nameof(Today)}";
            public const string Yesterday = $"{nameof(RootPage)}/{nameof(LatestFromPrivobex)}/{nameof(Yesterday)}";
            public const string WeekAgo = $"{nameof(RootPage)}/{nameof(LatestFromPrivobex)}/{nameof(WeekAgo)}";
            public const string MonthAgo = $"{nameof(RootPage)}/{nameof(LatestFromPrivobex)}/{nameof(MonthAgo)}";
            public const string Older = $"{nameof(RootPage)}/{nameof(LatestFromPrivobex)}/{nameof(Older)}";
        }

        /// <summary>
        /// Two message keys at depth three.
        /// </summary>
        public static class PrivilegesBox
        {
            public const string IsAnonymousMessage = $"{nameof(RootPage)}/{nameof(PrivilegesBox)}/{nameof(IsAnonymousMessage)}";
            public const string NoPrivilegesMessage = $"{nameof(RootPage)}/{nameof(PrivilegesBox)}/{nameof(NoPrivilegesMessage)}";
        }

        public static class RecentPackages
        {
            /// <summary>
            /// Member order inside a class does not affect any value, so NoRecentlyUploadedPackages
            /// may precede Title.
            /// </summary>
            public const string NoRecentlyUploadedPackages = $"{nameof(RootPage)}/{nameof(RecentPackages)}/{nameof(NoRecentlyUploadedPackages)}";
            public const string Title = $"{nameof(RootPage)}/{nameof(RecentPackages)}/{nameof(Title)}";
        }

        /// <summary>
        /// Three keys, including a DocsLink distinct from the others of that name.
        /// </summary>
        public static class VersionMismatchBox
        {
            public const string Message = $"{nameof(RootPage)}/{nameof(VersionMismatchBox)}/{nameof(Message)}";
            public const string MoreInfo = $"{nameof(RootPage)}/{nameof(VersionMismatchBox)}/{nameof(MoreInfo)}";
            public const string DocsLink = $"{nameof(RootPage)}/{nameof(VersionMismatchBox)}/{nameof(DocsLink)}";
        }
    }

    /// <summary>
    /// Four keys at depth two, then ImagesTable and VulnerabilityDetail.
    /// </summary>
    public static class VulnerableTagsPage
    {
        public const string Title = $"{nameof(VulnerableTagsPage)}/{nameof(Title)}";
        public const string ManualSource = $"{nameof(VulnerableTagsPage)}/{nameof(ManualSource)}";
        public const string ImagesInSourceTitle = $"{nameof(VulnerableTagsPage)}/{nameof(ImagesInSourceTitle)}";
        public const string ImagesNotInSourceTitle = $"{nameof(VulnerableTagsPage)}/{nameof(ImagesNotInSourceTitle)}";

        /// <summary>
        /// Here Assessed and Unassessed are constants holding whole keys, such as
        /// "VulnerableTagsPage/ImagesTable/Assessed", whereas in the list pages the same names are
        /// classes whose names appear only in the middle of longer keys.
        /// </summary>
        public static class ImagesTable
        {
            public const string Feed = $"{nameof(VulnerableTagsPage)}/{nameof(ImagesTable)}/{nameof(Feed)}";
            public const string Repository = $"{nameof(VulnerableTagsPage)}/{nameof(ImagesTable)}/{nameof(Repository)}";
            public const string Tag = $"{nameof(VulnerableTagsPage)}/{nameof(ImagesTable)}/{nameof(Tag)}";
            public const string Assessed = $"{nameof(VulnerableTagsPage)}/{nameof(ImagesTable)}/{nameof(Assessed)}";
            public const string Unassessed = $"{nameof(VulnerableTagsPage)}/{nameof(ImagesTable)}/{nameof(Unassessed)}";
            public const string Empty = $"{nameof(VulnerableTagsPage)}/{nameof(ImagesTable)}/{nameof(Empty)}";
        }

        /// <summary>
        /// Five keys plus AssessmentDetail; Expiration and ExpirationDescription are separate
        /// constants.
        /// </summary>
        public static class VulnerabilityDetail
        {
            public const string Title = $"{nameof(VulnerableTagsPage)}/{nameof(VulnerabilityDetail)}/{nameof(Title)}";
            public const string Description = $"{nameof(VulnerableTagsPage)}/{nameof(VulnerabilityDetail)}/{nameof(Description)}";
            public const string Assessment = $"{nameof(VulnerableTagsPage)}/{nameof(VulnerabilityDetail)}/{nameof(Assessment)}";
            public const string Expiration = $"{nameof(VulnerableTagsPage)}/{nameof(VulnerabilityDetail)}/{nameof(Expiration)}";
            public const string ExpirationDescription = $"{nameof(VulnerableTagsPage)}/{nameof(VulnerabilityDetail)}/{nameof(ExpirationDescription)}";

            /// <summary>
            /// Its Description,
            /// "VulnerableTagsPage/VulnerabilityDetail/AssessmentDetail/Description", is one
            /// segment longer than the parent's Description key.
            /// </summary>
            public static class AssessmentDetail
            {
                public const string Description = $"{nameof(VulnerableTagsPage)}/{nameof(VulnerabilityDetail)}/{nameof(AssessmentDetail)}/{nameof(Description)}";
                public const string UnknownUser = $"{nameof(VulnerableTagsPage)}/{nameof(VulnerabilityDetail)}/{nameof(AssessmentDetail)}/{nameof(UnknownUser)}";
            }
        }
    }
}

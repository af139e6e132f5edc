/*
 * Provides typed access to the web application's translated interface text. Nested static classes
 * group entries by page or feature, and each member passes a fixed slash-separated key, which
 * follows that nesting, to LocalizationHelpers.GetValue and returns the LocalizedString it gives
 * back. Members with no inputs are expression-bodied properties, so nothing is stored here and
 * every read makes a new call. Members with inputs are methods: each argument is turned into text
 * with ToString and passed in parameter order, paired with its placeholder name. Nullable
 * annotations are off, so the compiler does not warn when a null reaches those ToString calls.
 */
#nullable disable
namespace Privobex.ProGet.WebApplication
{
    /// <summary>
    /// The root class name is not part of any key. Keys begin at the second level, so
    /// RootPage.Welcome sends "RootPage/Welcome" and not "Localization/RootPage/Welcome". Calling
    /// code has to walk the full class path, for example
    /// Localization.CreateNewFeedPage.ConfigurePage.FormFields.FeedName.
    /// </summary>
    public static class Localization
    {
        /// <summary>
        /// Inside this class the nested FeedTypes below hides the top-level Localization.FeedTypes.
        /// Code added here that needs a feed type's Name or Description must write
        /// Localization.FeedTypes, because the nearer class has no NuGet, Docker or other type
        /// groups.
        /// </summary>
        public static class CreateNewFeedPage
        {
            /// <summary>
            /// Nothing is cached. Two reads of this property make two GetValue calls, and nothing
            /// in this file promises that both calls return the same object.
            /// </summary>
            public static LocalizedString Title => LocalizationHelpers.GetValue(
                key: "CreateNewFeedPage/Title"
            );

            /// <summary>
            /// Each key literal is written out in full and is not built from the class names.
            /// Renaming this class or moving a member therefore leaves the key as it was. To fetch
            /// different text, the string itself must change.
            /// </summary>
            public static class WhatIsAFeed
            {
                public static LocalizedString Heading => LocalizationHelpers.GetValue(
                    key: "CreateNewFeedPage/WhatIsAFeed/Heading"
                );

                public static LocalizedString Description => LocalizationHelpers.GetValue(
                    key: "CreateNewFeedPage/WhatIsAFeed/Description"
                );

                public static LocalizedString CallToAction => LocalizationHelpers.GetValue(
                    key: "CreateNewFeedPage/WhatIsAFeed/CallToAction"
                );
            }

            /// <summary>
            /// This group is separate from Localization.FeedTypes. Its keys start
            /// "CreateNewFeedPage/FeedTypes/" and the other group's keys start "FeedTypes/", so
            /// changing the text of one does not touch the other. The members here are category
            /// labels and not feed-type names.
            /// </summary>
            public static class FeedTypes
            {
                public static LocalizedString MostCommon => LocalizationHelpers.GetValue(
                    key: "CreateNewFeedPage/FeedTypes/MostCommon"
                );

                public static LocalizedString DeveloperLibraries => LocalizationHelpers.GetValue(
                    key: "CreateNewFeedPage/FeedTypes/DeveloperLibraries"
                );

                /// <summary>
                /// Inside this class a bare System resolves to this property and not to the
                /// namespace. Any code added here that names a framework type must write
                /// global::System or use a using directive outside the class.
                /// </summary>
                public static LocalizedString System => LocalizationHelpers.GetValue(
                    key: "CreateNewFeedPage/FeedTypes/System"
                );

                public static LocalizedString Containers => LocalizationHelpers.GetValue(
                    key: "CreateNewFeedPage/FeedTypes/Containers"
                );

                public static LocalizedString Other => LocalizationHelpers.GetValue(
                    key: "CreateNewFeedPage/FeedTypes/Other"
                );
            }

            /// <summary>
            /// This group mixes direct entries with several nested groups. Members that share a
            /// name in different groups, such as Description in FormFields and in
            /// FeedUsage.OpenSource, have different keys and fetch different text.
            /// </summary>
            public static class ConfigurePage
            {
                /// <summary>
                /// InvalidName takes no arguments, so its text cannot contain the name that was
                /// rejected. Adding one would turn this property into a method, and every caller
                /// would need changing from property syntax to call syntax.
                /// </summary>
                public static LocalizedString InvalidName => LocalizationHelpers.GetValue(
                    key: "CreateNewFeedPage/ConfigurePage/InvalidName"
                );

                /// <summary>
                /// Like InvalidName, this is a plain property. Which of the two messages to show,
                /// and when, is decided by the caller.
                /// </summary>
                public static LocalizedString NonUniqueName => LocalizationHelpers.GetValue(
                    key: "CreateNewFeedPage/ConfigurePage/NonUniqueName"
                );

                /// <summary>
                /// Only placeholder text is fetched here. No default description is built from the
                /// feed type.
                /// </summary>
                public static LocalizedString DescriptionPlaceholder => LocalizationHelpers.GetValue(
                    key: "CreateNewFeedPage/ConfigurePage/DescriptionPlaceholder"
                );

                /// <summary>
                /// This Cran group is separate from Localization.FeedTypes.Cran and has its own key
                /// prefix. Its three numbered descriptions are three separate keys. The order in
                /// which they appear on the page is set by the caller.
                /// </summary>
                public static class Cran
                {
                    public static LocalizedString Heading => LocalizationHelpers.GetValue(
                        key: "CreateNewFeedPage/ConfigurePage/Cran/Heading"
                    );

                    public static LocalizedString Description1 => LocalizationHelpers.GetValue(
                        key: "CreateNewFeedPage/ConfigurePage/Cran/Description1"
                    );

                    public static LocalizedString Description2 => LocalizationHelpers.GetValue(
                        key: "CreateNewFeedPage/ConfigurePage/Cran/Description2"
                    );

                    public static LocalizedString Description3 => LocalizationHelpers.GetValue(
                        key: "CreateNewFeedPage/ConfigurePage/Cran/Description3"
                    );
                }

                /// <summary>
                /// Three entries here are fixed and two are methods that take one value. Any choice
                /// between them, based on feed type or usage, happens in the caller.
                /// </summary>
                public static class SuggestedName
                {
                    public static LocalizedString Docker => LocalizationHelpers.GetValue(
                        key: "CreateNewFeedPage/ConfigurePage/SuggestedName/Docker"
                    );

                    public static LocalizedString Universal => LocalizationHelpers.GetValue(
                        key: "CreateNewFeedPage/ConfigurePage/SuggestedName/Universal"
                    );

                    public static LocalizedString Asset => LocalizationHelpers.GetValue(
                        key: "CreateNewFeedPage/ConfigurePage/SuggestedName/Asset"
                    );

                    /// <summary>
                    /// The value is inserted as given under the placeholder "feedTypeLower". No
                    /// lowercasing happens here, so passing "NuGet" inserts "NuGet" unchanged and
                    /// the caller must lowercase it first.
                    /// </summary>
                    public static LocalizedString Public(object feedTypeLower) => LocalizationHelpers.GetValue(
                        key: "CreateNewFeedPage/ConfigurePage/SuggestedName/Public",
                        arguments: [("feedTypeLower", feedTypeLower.ToString())]
                    );

                    /// <summary>
                    /// This uses the same placeholder name as Public, so one prepared value can be
                    /// passed to both when the caller offers each suggestion.
                    /// </summary>
                    public static LocalizedString Internal(object feedTypeLower) => LocalizationHelpers.GetValue(
                        key: "CreateNewFeedPage/ConfigurePage/SuggestedName/Internal",
                        arguments: [("feedTypeLower", feedTypeLower.ToString())]
                    );
                }

                /// <summary>
                /// Inside this class the name FeedUsage refers to the property below and not to the
                /// sibling FeedUsage class. Code here that needs the usage options must write
                /// ConfigurePage.FeedUsage.
                /// </summary>
                public static class FormFields
                {
                    public static LocalizedString FeedType => LocalizationHelpers.GetValue(
                        key: "CreateNewFeedPage/ConfigurePage/FormFields/FeedType"
                    );

                    public static LocalizedString FeedName => LocalizationHelpers.GetValue(
                        key: "CreateNewFeedPage/ConfigurePage/FormFields/FeedName"
                    );

                    public static LocalizedString Description => LocalizationHelpers.GetValue(
                        key: "CreateNewFeedPage/ConfigurePage/FormFields/Description"
                    );

                    /// <summary>
                    /// This is the field label only. The option texts are in the sibling FeedUsage
                    /// class, which has the same name but different keys.
                    /// </summary>
                    public static LocalizedString FeedUsage => LocalizationHelpers.GetValue(
                        key: "CreateNewFeedPage/ConfigurePage/FormFields/FeedUsage"
                    );
                }

                /// <summary>
                /// There are four usage options, each with a Title and a Description. Their keys
                /// differ only in the option segment, for example ".../FeedUsage/Mixed/Title" and
                /// ".../FeedUsage/Private/Title". Adding an option means adding a class here and
                /// two matching keys.
                /// </summary>
                public static class FeedUsage
                {
                    public static class OpenSource
                    {
                        public static LocalizedString Title => LocalizationHelpers.GetValue(
                            key: "CreateNewFeedPage/ConfigurePage/FeedUsage/OpenSource/Title"
                        );

                        public static LocalizedString Description => LocalizationHelpers.GetValue(
                            key: "CreateNewFeedPage/ConfigurePage/FeedUsage/OpenSource/Description"
                        );
                    }

                    /// <summary>
                    /// The C# keyword is lowercase private, so this capitalised class name is an
                    /// ordinary identifier.
                    /// </summary>
                    public static class Private
                    {
                        public static LocalizedString Title => LocalizationHelpers.GetValue(
                            key: "CreateNewFeedPage/ConfigurePage/FeedUsage/Private/Title"
                        );

                        public static LocalizedString Description => LocalizationHelpers.GetValue(
                            key: "CreateNewFeedPage/ConfigurePage/FeedUsage/Private/Description"
                        );
                    }

                    /// <summary>
                    /// This has the same shape as its siblings. Callers that build the option list
                    /// must name each class explicitly, because nothing here lists the options.
                    /// </summary>
                    public static class Validated
                    {
                        public static LocalizedString Title => LocalizationHelpers.GetValue(
                            key: "CreateNewFeedPage/ConfigurePage/FeedUsage/Validated/Title"
                        );

                        public static LocalizedString Description => LocalizationHelpers.GetValue(
                            key: "CreateNewFeedPage/ConfigurePage/FeedUsage/Validated/Description"
                        );
                    }

                    public static class Mixed
                    {
                        public static LocalizedString Title => LocalizationHelpers.GetValue(
                            key: "CreateNewFeedPage/ConfigurePage/FeedUsage/Mixed/Title"
                        );

                        public static LocalizedString Description => LocalizationHelpers.GetValue(
                            key: "CreateNewFeedPage/ConfigurePage/FeedUsage/Mixed/Description"
                        );
                    }
                }
            }
        }

        /// <summary>
        /// This groups the text for the package list page under "ListPackagesPage/". Vulnerability
        /// wording here is kept apart from the near-identical groups on the repository, tag and
        /// image pages.
        /// </summary>
        public static class ListPackagesPage
        {
            /// <summary>
            /// The caller supplies the plural wording already formed, because nothing here adds a
            /// plural ending. A number passed by mistake, such as 3, becomes "3" through ToString.
            /// </summary>
            public static LocalizedString LoadingPackagesMessage(object packageTypeNamePlural) => LocalizationHelpers.GetValue(
                key: "ListPackagesPage/LoadingPackagesMessage",
                arguments: [("packageTypeNamePlural", packageTypeNamePlural.ToString())]
            );

            /// <summary>
            /// The two banner entries differ in shape: Search is a method and Count is a property.
            /// </summary>
            public static class Banner
            {
                /// <summary>
                /// The placeholder name is "packagesTypeNamePlural", taken as it stands. It is
                /// spelled differently from the "packageTypeNamePlural" used by the other members
                /// on this page.
                /// </summary>
                public static LocalizedString Search(object packagesTypeNamePlural) => LocalizationHelpers.GetValue(
                    key: "ListPackagesPage/Banner/Search",
                    arguments: [("packagesTypeNamePlural", packagesTypeNamePlural.ToString())]
                );

                /// <summary>
                /// Count takes no inputs, so any number shown next to this label is rendered by the
                /// caller and is not inserted into the text.
                /// </summary>
                public static LocalizedString Count => LocalizationHelpers.GetValue(
                    key: "ListPackagesPage/Banner/Count"
                );
            }

            /// <summary>
            /// This page's ManageFeed has its own key and is separate from
            /// ListRepositoriesPage.FeedButtons.ManageFeed.
            /// </summary>
            public static class FeedButtons
            {
                public static LocalizedString ManageFeed => LocalizationHelpers.GetValue(
                    key: "ListPackagesPage/FeedButtons/ManageFeed"
                );
            }

            public static class PackageList
            {
                /// <summary>
                /// The argument is typed object and turned into text with ToString. If an Exception
                /// is passed instead of its Message, Exception.ToString includes the type name and
                /// the stack trace, and all of that is inserted.
                /// </summary>
                public static LocalizedString ErrorListingPackages(object errorMessage) => LocalizationHelpers.GetValue(
                    key: "ListPackagesPage/PackageList/ErrorListingPackages",
                    arguments: [("errorMessage", errorMessage.ToString())]
                );

                /// <summary>
                /// This is a plain property, so no connector name or error detail is added to the
                /// text, unlike ErrorListingPackages above.
                /// </summary>
                public static LocalizedString ConnectorsError => LocalizationHelpers.GetValue(
                    key: "ListPackagesPage/PackageList/ConnectorsError"
                );

                /// <summary>
                /// This is the empty-feed case when no search is active. Choosing it over
                /// NoSearchResults or NoPackagesWithConnectors is up to the caller.
                /// </summary>
                public static LocalizedString NoLocalPackages(object packageTypeNamePlural) => LocalizationHelpers.GetValue(
                    key: "ListPackagesPage/PackageList/NoLocalPackages",
                    arguments: [("packageTypeNamePlural", packageTypeNamePlural.ToString())]
                );

                /// <summary>
                /// Two pairs are passed in parameter order. For example, arguments "packages" and
                /// "left" give [("packageTypeNamePlural","packages"),("search","left")]. An empty
                /// search string is passed through as empty text, because nothing here checks it.
                /// </summary>
                public static LocalizedString NoSearchResults(object packageTypeNamePlural, object search) => LocalizationHelpers.GetValue(
                    key: "ListPackagesPage/PackageList/NoSearchResults",
                    arguments: [("packageTypeNamePlural", packageTypeNamePlural.ToString()), ("search", search.ToString())]
                );

                /// <summary>
                /// This takes the same single placeholder as NoLocalPackages, so one plural name
                /// can serve both messages.
                /// </summary>
                public static LocalizedString NoPackagesWithConnectors(object packageTypeNamePlural) => LocalizationHelpers.GetValue(
                    key: "ListPackagesPage/PackageList/NoPackagesWithConnectors",
                    arguments: [("packageTypeNamePlural", packageTypeNamePlural.ToString())]
                );

                /// <summary>
                /// Inside PackageList this class hides Localization.FeedTypes.Maven. Code here that
                /// needs the feed-type name must qualify it fully.
                /// </summary>
                public static class Maven
                {
                    public static LocalizedString NoMavenListing => LocalizationHelpers.GetValue(
                        key: "ListPackagesPage/PackageList/Maven/NoMavenListing"
                    );

                    public static class NoArtifactsFound
                    {
                        /// <summary>
                        /// Only the search term is inserted, under "search". The fixed explanation
                        /// is in the Message property beside it.
                        /// </summary>
                        public static LocalizedString Title(object search) => LocalizationHelpers.GetValue(
                            key: "ListPackagesPage/PackageList/Maven/NoArtifactsFound/Title",
                            arguments: [("search", search.ToString())]
                        );

                        public static LocalizedString Message => LocalizationHelpers.GetValue(
                            key: "ListPackagesPage/PackageList/Maven/NoArtifactsFound/Message"
                        );
                    }
                }

                /// <summary>
                /// This is spelled PyPi, while FeedTypes and FeedUrlProvider spell it Pypi. C#
                /// names are case-sensitive, so these are different classes with keys of different
                /// casing.
                /// </summary>
                public static class PyPi
                {
                    public static LocalizedString NoPackagesFound => LocalizationHelpers.GetValue(
                        key: "ListPackagesPage/PackageList/PyPi/NoPackagesFound"
                    );
                }

                /// <summary>
                /// These are the labels for a single package row. The values shown beside them come
                /// from the caller.
                /// </summary>
                public static class Package
                {
                    public static LocalizedString LatestVersion => LocalizationHelpers.GetValue(
                        key: "ListPackagesPage/PackageList/Package/LatestVersion"
                    );

                    public static LocalizedString License => LocalizationHelpers.GetValue(
                        key: "ListPackagesPage/PackageList/Package/License"
                    );

                    /// <summary>
                    /// There are six status groups, each with a short Status and a longer Title.
                    /// The caller picks one group per package, because nothing here maps a scan
                    /// result to a group. The same set repeats on other pages under separate keys.
                    /// </summary>
                    public static class Vulnerability
                    {
                        public static LocalizedString Vulnerabilities => LocalizationHelpers.GetValue(
                            key: "ListPackagesPage/PackageList/Package/Vulnerability/Vulnerabilities"
                        );

                        /// <summary>
                        /// This is for packages that were never scanned, as opposed to None below,
                        /// which is for scans that found nothing. The two are separate keys.
                        /// </summary>
                        public static class NotScanned
                        {
                            public static LocalizedString Status => LocalizationHelpers.GetValue(
                                key: "ListPackagesPage/PackageList/Package/Vulnerability/NotScanned/Status"
                            );

                            public static LocalizedString Title => LocalizationHelpers.GetValue(
                                key: "ListPackagesPage/PackageList/Package/Vulnerability/NotScanned/Title"
                            );
                        }

                        /// <summary>
                        /// The class name None is an ordinary identifier in C#, with no special
                        /// meaning.
                        /// </summary>
                        public static class None
                        {
                            public static LocalizedString Status => LocalizationHelpers.GetValue(
                                key: "ListPackagesPage/PackageList/Package/Vulnerability/None/Status"
                            );

                            public static LocalizedString Title => LocalizationHelpers.GetValue(
                                key: "ListPackagesPage/PackageList/Package/Vulnerability/None/Title"
                            );
                        }

                        /// <summary>
                        /// Status is the short badge text and Title is the longer text. The two
                        /// keys are looked up separately, so they can be translated independently.
                        /// </summary>
                        public static class Severe
                        {
                            public static LocalizedString Status => LocalizationHelpers.GetValue(
                                key: "ListPackagesPage/PackageList/Package/Vulnerability/Severe/Status"
                            );

                            public static LocalizedString Title => LocalizationHelpers.GetValue(
                                key: "ListPackagesPage/PackageList/Package/Vulnerability/Severe/Title"
                            );
                        }

                        /// <summary>
                        /// Unassessed and Assessed below form a pair. Which one applies is decided
                        /// outside this file.
                        /// </summary>
                        public static class Unassessed
                        {
                            public static LocalizedString Status => LocalizationHelpers.GetValue(
                                key: "ListPackagesPage/PackageList/Package/Vulnerability/Unassessed/Status"
                            );

                            public static LocalizedString Title => LocalizationHelpers.GetValue(
                                key: "ListPackagesPage/PackageList/Package/Vulnerability/Unassessed/Title"
                            );
                        }

                        public static class Assessed
                        {
                            public static LocalizedString Status => LocalizationHelpers.GetValue(
                                key: "ListPackagesPage/PackageList/Package/Vulnerability/Assessed/Status"
                            );

                            public static LocalizedString Title => LocalizationHelpers.GetValue(
                                key: "ListPackagesPage/PackageList/Package/Vulnerability/Assessed/Title"
                            );
                        }

                        /// <summary>
                        /// This is the last status group on this page. The repository, tag and
                        /// image pages each define their own Vulnerable group with their own key
                        /// prefix.
                        /// </summary>
                        public static class Vulnerable
                        {
                            public static LocalizedString Status => LocalizationHelpers.GetValue(
                                key: "ListPackagesPage/PackageList/Package/Vulnerability/Vulnerable/Status"
                            );

                            public static LocalizedString Title => LocalizationHelpers.GetValue(
                                key: "ListPackagesPage/PackageList/Package/Vulnerability/Vulnerable/Title"
                            );
                        }
                    }
                }
            }
        }

        /// <summary>
        /// This groups the home page text under "RootPage/". Most entries are fixed labels, and
        /// only the version and privilege messages take inputs.
        /// </summary>
        public static class RootPage
        {
            public static LocalizedString PageTitle => LocalizationHelpers.GetValue(
                key: "RootPage/PageTitle"
            );

            /// <summary>
            /// This is a plain property, so no user name is inserted. Personal wording uses
            /// PrivilegesBox.NoPrivilegesMessage instead.
            /// </summary>
            public static LocalizedString Welcome => LocalizationHelpers.GetValue(
                key: "RootPage/Welcome"
            );

            /// <summary>
            /// This is a label only. The disk usage figures are formatted by the caller.
            /// </summary>
            public static LocalizedString FeedDiskUsage => LocalizationHelpers.GetValue(
                key: "RootPage/FeedDiskUsage"
            );

            /// <summary>
            /// NoRecentlyUploadedPackages covers the empty list. The caller shows it instead of, or
            /// next to, Title.
            /// </summary>
            public static class RecentPackages
            {
                public static LocalizedString NoRecentlyUploadedPackages => LocalizationHelpers.GetValue(
                    key: "RootPage/RecentPackages/NoRecentlyUploadedPackages"
                );

                public static LocalizedString Title => LocalizationHelpers.GetValue(
                    key: "RootPage/RecentPackages/Title"
                );
            }

            /// <summary>
            /// These are the column headers and the empty-table message. The counts in the columns
            /// are not passed through these members.
            /// </summary>
            public static class FeedsTable
            {
                public static LocalizedString Feeds => LocalizationHelpers.GetValue(
                    key: "RootPage/FeedsTable/Feeds"
                );

                public static LocalizedString Packages => LocalizationHelpers.GetValue(
                    key: "RootPage/FeedsTable/Packages"
                );

                public static LocalizedString Versions => LocalizationHelpers.GetValue(
                    key: "RootPage/FeedsTable/Versions"
                );

                public static LocalizedString Downloads => LocalizationHelpers.GetValue(
                    key: "RootPage/FeedsTable/Downloads"
                );

                public static LocalizedString NoFeedsAvailable => LocalizationHelpers.GetValue(
                    key: "RootPage/FeedsTable/NoFeedsAvailable"
                );
            }

            public static class VersionMismatchBox
            {
                /// <summary>
                /// Two pairs are passed in parameter order. If System.Version values are passed,
                /// new Version(6,0,1).ToString() gives "6.0.1", and that text is inserted under
                /// "appVersion" or "dbVersion".
                /// </summary>
                public static LocalizedString Message(object appVersion, object dbVersion) => LocalizationHelpers.GetValue(
                    key: "RootPage/VersionMismatchBox/Message",
                    arguments: [("appVersion", appVersion.ToString()), ("dbVersion", dbVersion.ToString())]
                );

                /// <summary>
                /// The argument is object, so the DocsLink property below can be passed directly.
                /// It is inserted as whatever its ToString returns.
                /// </summary>
                public static LocalizedString MoreInfo(object docsLink) => LocalizationHelpers.GetValue(
                    key: "RootPage/VersionMismatchBox/MoreInfo",
                    arguments: [("docsLink", docsLink.ToString())]
                );

                /// <summary>
                /// This is the link label. Any address it points to is not held here.
                /// </summary>
                public static LocalizedString DocsLink => LocalizationHelpers.GetValue(
                    key: "RootPage/VersionMismatchBox/DocsLink"
                );
            }

            public static class PrivilegesBox
            {
                /// <summary>
                /// This is a plain property for anonymous visitors. Signed-in users get
                /// NoPrivilegesMessage, which needs a name.
                /// </summary>
                public static LocalizedString IsAnonymousMessage => LocalizationHelpers.GetValue(
                    key: "RootPage/PrivilegesBox/IsAnonymousMessage"
                );

                /// <summary>
                /// A null userName fails in ToString before GetValue is reached, so a caller with
                /// no user must choose IsAnonymousMessage instead.
                /// </summary>
                public static LocalizedString NoPrivilegesMessage(object userName) => LocalizationHelpers.GetValue(
                    key: "RootPage/PrivilegesBox/NoPrivilegesMessage",
                    arguments: [("userName", userName.ToString())]
                );
            }

            /// <summary>
            /// These are six link labels. None of them takes a target address, so the addresses are
            /// set wherever the links are rendered.
            /// </summary>
            public static class HelpAndSupport
            {
                public static LocalizedString Title => LocalizationHelpers.GetValue(
                    key: "RootPage/HelpAndSupport/Title"
                );

                public static LocalizedString SupportPortalLink => LocalizationHelpers.GetValue(
                    key: "RootPage/HelpAndSupport/SupportPortalLink"
                );

                public static LocalizedString DocsLink => LocalizationHelpers.GetValue(
                    key: "RootPage/HelpAndSupport/DocsLink"
                );

                public static LocalizedString QALink => LocalizationHelpers.GetValue(
                    key: "RootPage/HelpAndSupport/QALink"
                );

                public static LocalizedString TutorialsLink => LocalizationHelpers.GetValue(
                    key: "RootPage/HelpAndSupport/TutorialsLink"
                );

                public static LocalizedString CreateSupportTicketLink => LocalizationHelpers.GetValue(
                    key: "RootPage/HelpAndSupport/CreateSupportTicketLink"
                );
            }

            /// <summary>
            /// These are the section title, the connection failure text and five age labels. None
            /// of the age labels takes a count, so the caller picks one bucket for each item's
            /// date.
            /// </summary>
            public static class LatestFromPrivobex
            {
                public static LocalizedString Title => LocalizationHelpers.GetValue(
                    key: "RootPage/LatestFromPrivobex/Title"
                );

                public static LocalizedString UnableToConnect => LocalizationHelpers.GetValue(
                    key: "RootPage/LatestFromPrivobex/UnableToConnect"
                );

                /// <summary>
                /// Today, Yesterday, WeekAgo, MonthAgo and Older are fixed words. The cut-off
                /// between buckets, for example 8 days becoming WeekAgo or MonthAgo, is decided
                /// outside this file.
                /// </summary>
                public static LocalizedString Today => LocalizationHelpers.GetValue(
                    key: "RootPage/LatestFromPrivobex/Today"
                );

                public static LocalizedString Yesterday => LocalizationHelpers.GetValue(
                    key: "RootPage/LatestFromPrivobex/Yesterday"
                );

                public static LocalizedString WeekAgo => LocalizationHelpers.GetValue(
                    key: "RootPage/LatestFromPrivobex/WeekAgo"
                );

                public static LocalizedString MonthAgo => LocalizationHelpers.GetValue(
                    key: "RootPage/LatestFromPrivobex/MonthAgo"
                );

                public static LocalizedString Older => LocalizationHelpers.GetValue(
                    key: "RootPage/LatestFromPrivobex/Older"
                );
            }

            /// <summary>
            /// PageTitle and Title are separate keys, so the document title and the visible heading
            /// can be translated differently.
            /// </summary>
            public static class FreeBookModal
            {
                public static LocalizedString PageTitle => LocalizationHelpers.GetValue(
                    key: "RootPage/FreeBookModal/PageTitle"
                );

                public static LocalizedString Title => LocalizationHelpers.GetValue(
                    key: "RootPage/FreeBookModal/Title"
                );

                public static LocalizedString Message => LocalizationHelpers.GetValue(
                    key: "RootPage/FreeBookModal/Message"
                );

                public static LocalizedString GetFreeCopyTitle => LocalizationHelpers.GetValue(
                    key: "RootPage/FreeBookModal/GetFreeCopyTitle"
                );

                /// <summary>
                /// This is the link label. Its address is not held here.
                /// </summary>
                public static LocalizedString GetCopyLink => LocalizationHelpers.GetValue(
                    key: "RootPage/FreeBookModal/GetCopyLink"
                );
            }
        }

        public static class Breadcrumb
        {
            /// <summary>
            /// This is separate from Global.Feeds and RootPage.FeedsTable.Feeds. These are three
            /// keys that can carry different text.
            /// </summary>
            public static LocalizedString Feeds => LocalizationHelpers.GetValue(
                key: "Breadcrumb/Feeds"
            );
        }

        public static class VulnerableTagsPage
        {
            /// <summary>
            /// The digest is inserted whole under "blobDigest". Nothing here shortens or formats
            /// it.
            /// </summary>
            public static LocalizedString Title(object blobDigest) => LocalizationHelpers.GetValue(
                key: "VulnerableTagsPage/Title",
                arguments: [("blobDigest", blobDigest.ToString())]
            );

            /// <summary>
            /// This is a fixed label with no input. It sits alongside ImagesInSourceTitle, which
            /// does take a source name.
            /// </summary>
            public static LocalizedString ManualSource => LocalizationHelpers.GetValue(
                key: "VulnerableTagsPage/ManualSource"
            );

            /// <summary>
            /// This inserts the selected source's name. ImagesNotInSourceTitle below takes no
            /// arguments, so it cannot name the source.
            /// </summary>
            public static LocalizedString ImagesInSourceTitle(object selectedSourceName) => LocalizationHelpers.GetValue(
                key: "VulnerableTagsPage/ImagesInSourceTitle",
                arguments: [("selectedSourceName", selectedSourceName.ToString())]
            );

            public static LocalizedString ImagesNotInSourceTitle => LocalizationHelpers.GetValue(
                key: "VulnerableTagsPage/ImagesNotInSourceTitle"
            );

            /// <summary>
            /// These are labels for a single vulnerability's detail panel. Only
            /// ExpirationDescription and AssessmentDetail.Description take inputs.
            /// </summary>
            public static class VulnerabilityDetail
            {
                public static LocalizedString Title => LocalizationHelpers.GetValue(
                    key: "VulnerableTagsPage/VulnerabilityDetail/Title"
                );

                public static LocalizedString Description => LocalizationHelpers.GetValue(
                    key: "VulnerableTagsPage/VulnerabilityDetail/Description"
                );

                public static LocalizedString Assessment => LocalizationHelpers.GetValue(
                    key: "VulnerableTagsPage/VulnerabilityDetail/Assessment"
                );

                public static LocalizedString Expiration => LocalizationHelpers.GetValue(
                    key: "VulnerableTagsPage/VulnerabilityDetail/Expiration"
                );

                /// <summary>
                /// For example, days 30 goes in as "30" and -2 as "-2". There is no range check,
                /// and no singular or plural form is chosen here.
                /// </summary>
                public static LocalizedString ExpirationDescription(object days) => LocalizationHelpers.GetValue(
                    key: "VulnerableTagsPage/VulnerabilityDetail/ExpirationDescription",
                    arguments: [("days", days.ToString())]
                );

                /// <summary>
                /// Inside this class, Description names the method below and not
                /// VulnerabilityDetail.Description, which must be qualified from here.
                /// </summary>
                public static class AssessmentDetail
                {
                    /// <summary>
                    /// Three pairs are passed in parameter order. If a DateTime is passed as
                    /// assessmentDate, DateTime.ToString() formats it with the thread's current
                    /// culture, so the same date can read differently for different cultures.
                    /// </summary>
                    public static LocalizedString Description(object assessment, object user, object assessmentDate) => LocalizationHelpers.GetValue(
                        key: "VulnerableTagsPage/VulnerabilityDetail/AssessmentDetail/Description",
                        arguments: [("assessment", assessment.ToString()), ("user", user.ToString()), ("assessmentDate", assessmentDate.ToString())]
                    );

                    /// <summary>
                    /// A null user would fail in Description's ToString. This property is
                    /// object-compatible, so a caller can pass UnknownUser as the user argument.
                    /// </summary>
                    public static LocalizedString UnknownUser => LocalizationHelpers.GetValue(
                        key: "VulnerableTagsPage/VulnerabilityDetail/AssessmentDetail/UnknownUser"
                    );
                }
            }

            /// <summary>
            /// These are the column headers plus Empty for a table with no rows. Choosing Empty is
            /// the caller's decision.
            /// </summary>
            public static class ImagesTable
            {
                public static LocalizedString Feed => LocalizationHelpers.GetValue(
                    key: "VulnerableTagsPage/ImagesTable/Feed"
                );

                public static LocalizedString Repository => LocalizationHelpers.GetValue(
                    key: "VulnerableTagsPage/ImagesTable/Repository"
                );

                public static LocalizedString Tag => LocalizationHelpers.GetValue(
                    key: "VulnerableTagsPage/ImagesTable/Tag"
                );

                public static LocalizedString Assessed => LocalizationHelpers.GetValue(
                    key: "VulnerableTagsPage/ImagesTable/Assessed"
                );

                public static LocalizedString Unassessed => LocalizationHelpers.GetValue(
                    key: "VulnerableTagsPage/ImagesTable/Unassessed"
                );

                public static LocalizedString Empty => LocalizationHelpers.GetValue(
                    key: "VulnerableTagsPage/ImagesTable/Empty"
                );
            }
        }

        /// <summary>
        /// This groups the text for the license key request page. Message and ErrorMessage share a
        /// placeholder, and EnterKeyMessage has its own.
        /// </summary>
        public static class RequestLicenseKeyPage
        {
            /// <summary>
            /// This is the button caption only. It takes no edition or state input.
            /// </summary>
            public static LocalizedString RequestButton => LocalizationHelpers.GetValue(
                key: "RequestLicenseKeyPage/RequestButton"
            );

            /// <summary>
            /// myPrivobexLink is inserted as text under "myPrivobexLink". ErrorMessage uses the
            /// same placeholder name, so one prepared link can feed both.
            /// </summary>
            public static LocalizedString Message(object myPrivobexLink) => LocalizationHelpers.GetValue(
                key: "RequestLicenseKeyPage/Message",
                arguments: [("myPrivobexLink", myPrivobexLink.ToString())]
            );

            /// <summary>
            /// The sibling EnterKeyLink property can be passed here as the argument, and it goes in
            /// through ToString under "enterKeyLink".
            /// </summary>
            public static LocalizedString EnterKeyMessage(object enterKeyLink) => LocalizationHelpers.GetValue(
                key: "RequestLicenseKeyPage/EnterKeyMessage",
                arguments: [("enterKeyLink", enterKeyLink.ToString())]
            );

            public static LocalizedString EnterKeyLink => LocalizationHelpers.GetValue(
                key: "RequestLicenseKeyPage/EnterKeyLink"
            );

            /// <summary>
            /// The placeholder is "myPrivobexLink", the same as Message. A null argument throws
            /// before the lookup.
            /// </summary>
            public static LocalizedString ErrorMessage(object myPrivobexLink) => LocalizationHelpers.GetValue(
                key: "RequestLicenseKeyPage/ErrorMessage",
                arguments: [("myPrivobexLink", myPrivobexLink.ToString())]
            );

            /// <summary>
            /// These are two edition labels. Any other edition has no entry here.
            /// </summary>
            public static class EditionTypes
            {
                public static LocalizedString Free => LocalizationHelpers.GetValue(
                    key: "RequestLicenseKeyPage/EditionTypes/Free"
                );

                public static LocalizedString Trial => LocalizationHelpers.GetValue(
                    key: "RequestLicenseKeyPage/EditionTypes/Trial"
                );
            }

            /// <summary>
            /// These are the form field labels. Validation messages for these fields are not in
            /// this group.
            /// </summary>
            public static class Form
            {
                public static LocalizedString Email => LocalizationHelpers.GetValue(
                    key: "RequestLicenseKeyPage/Form/Email"
                );

                public static LocalizedString Name => LocalizationHelpers.GetValue(
                    key: "RequestLicenseKeyPage/Form/Name"
                );

                public static LocalizedString License => LocalizationHelpers.GetValue(
                    key: "RequestLicenseKeyPage/Form/License"
                );
            }
        }

        /// <summary>
        /// This holds site-wide text. Inside FeedUrlProvider a nested Global class hides this one,
        /// so code there must write Localization.Global to reach it.
        /// </summary>
        public static class Global
        {
            public static LocalizedString HideWarning => LocalizationHelpers.GetValue(
                key: "Global/HideWarning"
            );

            /// <summary>
            /// LogIn and LogOff are separate keys. Which one is shown for the current user is
            /// decided by the caller.
            /// </summary>
            public static LocalizedString LogIn => LocalizationHelpers.GetValue(
                key: "Global/LogIn"
            );

            public static LocalizedString ChangePassword => LocalizationHelpers.GetValue(
                key: "Global/ChangePassword"
            );

            public static LocalizedString PersonalApiKeys => LocalizationHelpers.GetValue(
                key: "Global/PersonalApiKeys"
            );

            public static LocalizedString UserPreferences => LocalizationHelpers.GetValue(
                key: "Global/UserPreferences"
            );

            public static LocalizedString Documentation => LocalizationHelpers.GetValue(
                key: "Global/Documentation"
            );

            public static LocalizedString LogOff => LocalizationHelpers.GetValue(
                key: "Global/LogOff"
            );

            /// <summary>
            /// This is separate from Breadcrumb.Feeds, which is a different key and can have
            /// different text.
            /// </summary>
            public static LocalizedString Feeds => LocalizationHelpers.GetValue(
                key: "Global/Feeds"
            );

            public static LocalizedString Packages => LocalizationHelpers.GetValue(
                key: "Global/Packages"
            );

            public static LocalizedString Assets => LocalizationHelpers.GetValue(
                key: "Global/Assets"
            );

            public static LocalizedString Containers => LocalizationHelpers.GetValue(
                key: "Global/Containers"
            );

            public static LocalizedString Licenses => LocalizationHelpers.GetValue(
                key: "Global/Licenses"
            );

            public static LocalizedString Vulnerabilities => LocalizationHelpers.GetValue(
                key: "Global/Vulnerabilities"
            );

            /// <summary>
            /// The name is used as it stands. The key repeats it exactly as
            /// "Global/ReportingAndSCA".
            /// </summary>
            public static LocalizedString ReportingAndSCA => LocalizationHelpers.GetValue(
                key: "Global/ReportingAndSCA"
            );

            public static LocalizedString UpdatesAvailable => LocalizationHelpers.GetValue(
                key: "Global/UpdatesAvailable"
            );

            /// <summary>
            /// This is a fixed banner text. No detail of the violation is inserted here.
            /// </summary>
            public static LocalizedString LicenseViolation => LocalizationHelpers.GetValue(
                key: "Global/LicenseViolation"
            );

            /// <summary>
            /// KeyExpired takes no count, while KeyWillExpire needs one. A caller with 0 days left
            /// must choose between them, because nothing here does.
            /// </summary>
            public static LocalizedString KeyExpired => LocalizationHelpers.GetValue(
                key: "Global/KeyExpired"
            );

            /// <summary>
            /// For example, days 5 goes in as "5". There is no check on sign or range, so -1 would
            /// go in as "-1".
            /// </summary>
            public static LocalizedString KeyWillExpire(object days) => LocalizationHelpers.GetValue(
                key: "Global/KeyWillExpire",
                arguments: [("days", days.ToString())]
            );

            /// <summary>
            /// Two pairs are passed in parameter order. basicOrEnt is inserted as given and days as
            /// its ToString text, for example 14 becomes "14".
            /// </summary>
            public static LocalizedString TrialWillExpire(object basicOrEnt, object days) => LocalizationHelpers.GetValue(
                key: "Global/TrialWillExpire",
                arguments: [("basicOrEnt", basicOrEnt.ToString()), ("days", days.ToString())]
            );

            /// <summary>
            /// ExtensionLoadError and ExtensionDeprecatedError are separate fixed texts. Neither
            /// one names the extension.
            /// </summary>
            public static LocalizedString ExtensionLoadError => LocalizationHelpers.GetValue(
                key: "Global/ExtensionLoadError"
            );

            public static LocalizedString ExtensionDeprecatedError => LocalizationHelpers.GetValue(
                key: "Global/ExtensionDeprecatedError"
            );

            /// <summary>
            /// This is a fixed message with no inputs.
            /// </summary>
            public static LocalizedString ContainerRestartNeeded => LocalizationHelpers.GetValue(
                key: "Global/ContainerRestartNeeded"
            );
        }

        /// <summary>
        /// This groups the container repository list page text under "ListRepositoriesPage/". It is
        /// kept apart from the package list page even where the names match.
        /// </summary>
        public static class ListRepositoriesPage
        {
            public static class Banner
            {
                /// <summary>
                /// Unlike ListPackagesPage.Banner.Search, this Search is a property with no
                /// placeholder, so no type name is inserted.
                /// </summary>
                public static LocalizedString Search => LocalizationHelpers.GetValue(
                    key: "ListRepositoriesPage/Banner/Search"
                );

                public static LocalizedString Count => LocalizationHelpers.GetValue(
                    key: "ListRepositoriesPage/Banner/Count"
                );

                /// <summary>
                /// This is a label only. The prefix value itself is produced outside this file.
                /// </summary>
                public static LocalizedString ImagePrefix => LocalizationHelpers.GetValue(
                    key: "ListRepositoriesPage/Banner/ImagePrefix"
                );
            }

            public static class FeedButtons
            {
                public static LocalizedString ManageFeed => LocalizationHelpers.GetValue(
                    key: "ListRepositoriesPage/FeedButtons/ManageFeed"
                );

                /// <summary>
                /// PushImage is fetched separately from ManageFeed. Adding a button means adding
                /// both a property and its key.
                /// </summary>
                public static LocalizedString PushImage => LocalizationHelpers.GetValue(
                    key: "ListRepositoriesPage/FeedButtons/PushImage"
                );
            }

            public static class Connectors
            {
                /// <summary>
                /// This is a plain property, so no connector name or error detail is added.
                /// </summary>
                public static LocalizedString ErrorMessage => LocalizationHelpers.GetValue(
                    key: "ListRepositoriesPage/Connectors/ErrorMessage"
                );

                /// <summary>
                /// These are the title and message for the case named by the class. The condition
                /// that shows them is checked by the caller.
                /// </summary>
                public static class DockerRepositoryListing
                {
                    public static LocalizedString Title => LocalizationHelpers.GetValue(
                        key: "ListRepositoriesPage/Connectors/DockerRepositoryListing/Title"
                    );

                    public static LocalizedString Message => LocalizationHelpers.GetValue(
                        key: "ListRepositoriesPage/Connectors/DockerRepositoryListing/Message"
                    );
                }
            }

            public static class RepositoryList
            {
                /// <summary>
                /// The placeholder name "serachTerm" is taken as it stands. Text written for this
                /// key has to use that exact spelling, because "search" here would be a different
                /// name.
                /// </summary>
                public static LocalizedString NoRepositoriesFoundSearchMessage(object packageTypeName, object serachTerm) => LocalizationHelpers.GetValue(
                    key: "ListRepositoriesPage/RepositoryList/NoRepositoriesFoundSearchMessage",
                    arguments: [("packageTypeName", packageTypeName.ToString()), ("serachTerm", serachTerm.ToString())]
                );

                /// <summary>
                /// This is the no-search variant, with a single pair. Choosing between this and the
                /// search message is up to the caller.
                /// </summary>
                public static LocalizedString NoRepositoriesFound(object packageTypeName) => LocalizationHelpers.GetValue(
                    key: "ListRepositoriesPage/RepositoryList/NoRepositoriesFound",
                    arguments: [("packageTypeName", packageTypeName.ToString())]
                );

                /// <summary>
                /// RemoteDescription, CachedDescription and LocalDescription are three separate
                /// keys. The repository's origin that picks one of them is decided by the caller.
                /// </summary>
                public static LocalizedString RemoteDescription => LocalizationHelpers.GetValue(
                    key: "ListRepositoriesPage/RepositoryList/RemoteDescription"
                );

                public static LocalizedString CachedDescription => LocalizationHelpers.GetValue(
                    key: "ListRepositoriesPage/RepositoryList/CachedDescription"
                );

                public static LocalizedString LocalDescription => LocalizationHelpers.GetValue(
                    key: "ListRepositoriesPage/RepositoryList/LocalDescription"
                );

                public static LocalizedString LatestTag => LocalizationHelpers.GetValue(
                    key: "ListRepositoriesPage/RepositoryList/LatestTag"
                );

                /// <summary>
                /// This set adds AssessedLabel to the six status groups, which the package page's
                /// set does not have. The keys carry this page's prefix.
                /// </summary>
                public static class Vulnerability
                {
                    public static LocalizedString Vulnerabilities => LocalizationHelpers.GetValue(
                        key: "ListRepositoriesPage/RepositoryList/Vulnerability/Vulnerabilities"
                    );

                    /// <summary>
                    /// For example, assessed 3 and total 7 go in as "3" and "7". Nothing checks
                    /// that assessed is at most total or that total is above 0.
                    /// </summary>
                    public static LocalizedString AssessedLabel(object assessed, object total) => LocalizationHelpers.GetValue(
                        key: "ListRepositoriesPage/RepositoryList/Vulnerability/AssessedLabel",
                        arguments: [("assessed", assessed.ToString()), ("total", total.ToString())]
                    );

                    /// <summary>
                    /// Here too, NotScanned and None are distinct. The first means no scan and the
                    /// second means a scan that found nothing.
                    /// </summary>
                    public static class NotScanned
                    {
                        public static LocalizedString Status => LocalizationHelpers.GetValue(
                            key: "ListRepositoriesPage/RepositoryList/Vulnerability/NotScanned/Status"
                        );

                        public static LocalizedString Title => LocalizationHelpers.GetValue(
                            key: "ListRepositoriesPage/RepositoryList/Vulnerability/NotScanned/Title"
                        );
                    }

                    public static class None
                    {
                        public static LocalizedString Status => LocalizationHelpers.GetValue(
                            key: "ListRepositoriesPage/RepositoryList/Vulnerability/None/Status"
                        );

                        public static LocalizedString Title => LocalizationHelpers.GetValue(
                            key: "ListRepositoriesPage/RepositoryList/Vulnerability/None/Title"
                        );
                    }

                    public static class Severe
                    {
                        public static LocalizedString Status => LocalizationHelpers.GetValue(
                            key: "ListRepositoriesPage/RepositoryList/Vulnerability/Severe/Status"
                        );

                        public static LocalizedString Title => LocalizationHelpers.GetValue(
                            key: "ListRepositoriesPage/RepositoryList/Vulnerability/Severe/Title"
                        );
                    }

                    public static class Unassessed
                    {
                        public static LocalizedString Status => LocalizationHelpers.GetValue(
                            key: "ListRepositoriesPage/RepositoryList/Vulnerability/Unassessed/Status"
                        );

                        public static LocalizedString Title => LocalizationHelpers.GetValue(
                            key: "ListRepositoriesPage/RepositoryList/Vulnerability/Unassessed/Title"
                        );
                    }

                    public static class Assessed
                    {
                        public static LocalizedString Status => LocalizationHelpers.GetValue(
                            key: "ListRepositoriesPage/RepositoryList/Vulnerability/Assessed/Status"
                        );

                        public static LocalizedString Title => LocalizationHelpers.GetValue(
                            key: "ListRepositoriesPage/RepositoryList/Vulnerability/Assessed/Title"
                        );
                    }

                    public static class Vulnerable
                    {
                        public static LocalizedString Status => LocalizationHelpers.GetValue(
                            key: "ListRepositoriesPage/RepositoryList/Vulnerability/Vulnerable/Status"
                        );

                        public static LocalizedString Title => LocalizationHelpers.GetValue(
                            key: "ListRepositoriesPage/RepositoryList/Vulnerability/Vulnerable/Title"
                        );
                    }
                }
            }

            /// <summary>
            /// This groups the tip texts under "ListRepositoriesPage/OOBE/", with the name taken as
            /// it stands. HideTip is shared, and each nested group is one tip.
            /// </summary>
            public static class OOBE
            {
                public static LocalizedString HideTip => LocalizationHelpers.GetValue(
                    key: "ListRepositoriesPage/OOBE/HideTip"
                );

                /// <summary>
                /// PushImageButtonLink is a plain label. No address is inserted into Message.
                /// </summary>
                public static class EmptyFeed
                {
                    public static LocalizedString Title => LocalizationHelpers.GetValue(
                        key: "ListRepositoriesPage/OOBE/EmptyFeed/Title"
                    );

                    public static LocalizedString Message => LocalizationHelpers.GetValue(
                        key: "ListRepositoriesPage/OOBE/EmptyFeed/Message"
                    );

                    public static LocalizedString PushImageButtonLink => LocalizationHelpers.GetValue(
                        key: "ListRepositoriesPage/OOBE/EmptyFeed/PushImageButtonLink"
                    );
                }

                /// <summary>
                /// This tip has no link entry, only a Title and a Message.
                /// </summary>
                public static class NoDownloads
                {
                    public static LocalizedString Title => LocalizationHelpers.GetValue(
                        key: "ListRepositoriesPage/OOBE/NoDownloads/Title"
                    );

                    public static LocalizedString Message => LocalizationHelpers.GetValue(
                        key: "ListRepositoriesPage/OOBE/NoDownloads/Message"
                    );
                }

                public static class ReTag
                {
                    public static LocalizedString Title => LocalizationHelpers.GetValue(
                        key: "ListRepositoriesPage/OOBE/ReTag/Title"
                    );

                    /// <summary>
                    /// Unlike most tip messages, this one is a method. The ManageFeedLink property
                    /// below can be passed in, and its ToString result is inserted.
                    /// </summary>
                    public static LocalizedString Message(object manageFeedLink) => LocalizationHelpers.GetValue(
                        key: "ListRepositoriesPage/OOBE/ReTag/Message",
                        arguments: [("manageFeedLink", manageFeedLink.ToString())]
                    );

                    public static LocalizedString ManageFeedLink => LocalizationHelpers.GetValue(
                        key: "ListRepositoriesPage/OOBE/ReTag/ManageFeedLink"
                    );
                }

                /// <summary>
                /// Message is a property and MoreInfo is a method. RetentionRulesLink fits
                /// MoreInfo's placeholder, while ManageStorageLink has no matching placeholder in
                /// this group.
                /// </summary>
                public static class RetentionRules
                {
                    public static LocalizedString Title => LocalizationHelpers.GetValue(
                        key: "ListRepositoriesPage/OOBE/RetentionRules/Title"
                    );

                    public static LocalizedString Message => LocalizationHelpers.GetValue(
                        key: "ListRepositoriesPage/OOBE/RetentionRules/Message"
                    );

                    /// <summary>
                    /// The inserted value is whatever ToString returns for the argument, under
                    /// "retentionRulesLink".
                    /// </summary>
                    public static LocalizedString MoreInfo(object retentionRulesLink) => LocalizationHelpers.GetValue(
                        key: "ListRepositoriesPage/OOBE/RetentionRules/MoreInfo",
                        arguments: [("retentionRulesLink", retentionRulesLink.ToString())]
                    );

                    public static LocalizedString RetentionRulesLink => LocalizationHelpers.GetValue(
                        key: "ListRepositoriesPage/OOBE/RetentionRules/RetentionRulesLink"
                    );

                    public static LocalizedString ManageStorageLink => LocalizationHelpers.GetValue(
                        key: "ListRepositoriesPage/OOBE/RetentionRules/ManageStorageLink"
                    );
                }

                /// <summary>
                /// This tip has only fixed entries, with no method.
                /// </summary>
                public static class CreateAdditionalRegistry
                {
                    public static LocalizedString Title => LocalizationHelpers.GetValue(
                        key: "ListRepositoriesPage/OOBE/CreateAdditionalRegistry/Title"
                    );

                    public static LocalizedString Message => LocalizationHelpers.GetValue(
                        key: "ListRepositoriesPage/OOBE/CreateAdditionalRegistry/Message"
                    );

                    public static LocalizedString CreateRegistryLink => LocalizationHelpers.GetValue(
                        key: "ListRepositoriesPage/OOBE/CreateAdditionalRegistry/CreateRegistryLink"
                    );
                }

                public static class AggregateFeeds
                {
                    public static LocalizedString Title => LocalizationHelpers.GetValue(
                        key: "ListRepositoriesPage/OOBE/AggregateFeeds/Title"
                    );

                    /// <summary>
                    /// Here Message is a method taking docsLink, while in the RetentionRules group
                    /// the link goes through MoreInfo instead. Callers must use the form each group
                    /// defines.
                    /// </summary>
                    public static LocalizedString Message(object docsLink) => LocalizationHelpers.GetValue(
                        key: "ListRepositoriesPage/OOBE/AggregateFeeds/Message",
                        arguments: [("docsLink", docsLink.ToString())]
                    );

                    public static LocalizedString DocsLink => LocalizationHelpers.GetValue(
                        key: "ListRepositoriesPage/OOBE/AggregateFeeds/DocsLink"
                    );

                    /// <summary>
                    /// ManageConnectorsLink is a separate label. It is not a placeholder of
                    /// Message.
                    /// </summary>
                    public static LocalizedString ManageConnectorsLink => LocalizationHelpers.GetValue(
                        key: "ListRepositoriesPage/OOBE/AggregateFeeds/ManageConnectorsLink"
                    );
                }
            }
        }

        /// <summary>
        /// This set adds NotApplicable to AssessedLabel and the six status groups. The repository
        /// page's set has no NotApplicable.
        /// </summary>
        public static class ListTagsPage
        {
            public static class Vulnerability
            {
                public static LocalizedString Vulnerabilities => LocalizationHelpers.GetValue(
                    key: "ListTagsPage/Vulnerability/Vulnerabilities"
                );

                /// <summary>
                /// This has the same placeholders as the repository page's AssessedLabel but its
                /// own key, so the two texts can differ.
                /// </summary>
                public static LocalizedString AssessedLabel(object assessed, object total) => LocalizationHelpers.GetValue(
                    key: "ListTagsPage/Vulnerability/AssessedLabel",
                    arguments: [("assessed", assessed.ToString()), ("total", total.ToString())]
                );

                /// <summary>
                /// This is a fixed label. When it applies rather than a status group is decided
                /// outside this file.
                /// </summary>
                public static LocalizedString NotApplicable => LocalizationHelpers.GetValue(
                    key: "ListTagsPage/Vulnerability/NotApplicable"
                );

                public static class NotScanned
                {
                    public static LocalizedString Status => LocalizationHelpers.GetValue(
                        key: "ListTagsPage/Vulnerability/NotScanned/Status"
                    );

                    public static LocalizedString Title => LocalizationHelpers.GetValue(
                        key: "ListTagsPage/Vulnerability/NotScanned/Title"
                    );
                }

                /// <summary>
                /// This group follows the same Status and Title pattern. Its keys are built on
                /// "ListTagsPage/Vulnerability/".
                /// </summary>
                public static class None
                {
                    public static LocalizedString Status => LocalizationHelpers.GetValue(
                        key: "ListTagsPage/Vulnerability/None/Status"
                    );

                    public static LocalizedString Title => LocalizationHelpers.GetValue(
                        key: "ListTagsPage/Vulnerability/None/Title"
                    );
                }

                public static class Severe
                {
                    public static LocalizedString Status => LocalizationHelpers.GetValue(
                        key: "ListTagsPage/Vulnerability/Severe/Status"
                    );

                    public static LocalizedString Title => LocalizationHelpers.GetValue(
                        key: "ListTagsPage/Vulnerability/Severe/Title"
                    );
                }

                public static class Unassessed
                {
                    public static LocalizedString Status => LocalizationHelpers.GetValue(
                        key: "ListTagsPage/Vulnerability/Unassessed/Status"
                    );

                    public static LocalizedString Title => LocalizationHelpers.GetValue(
                        key: "ListTagsPage/Vulnerability/Unassessed/Title"
                    );
                }

                public static class Assessed
                {
                    public static LocalizedString Status => LocalizationHelpers.GetValue(
                        key: "ListTagsPage/Vulnerability/Assessed/Status"
                    );

                    public static LocalizedString Title => LocalizationHelpers.GetValue(
                        key: "ListTagsPage/Vulnerability/Assessed/Title"
                    );
                }

                /// <summary>
                /// This is the last status group on the tag page. The image page below repeats the
                /// whole set under its own prefix.
                /// </summary>
                public static class Vulnerable
                {
                    public static LocalizedString Status => LocalizationHelpers.GetValue(
                        key: "ListTagsPage/Vulnerability/Vulnerable/Status"
                    );

                    public static LocalizedString Title => LocalizationHelpers.GetValue(
                        key: "ListTagsPage/Vulnerability/Vulnerable/Title"
                    );
                }
            }
        }

        /// <summary>
        /// This has the same member set as ListTagsPage.Vulnerability, with keys under
        /// "ListImagesPage/". Changing one page's text does not touch the other's.
        /// </summary>
        public static class ListImagesPage
        {
            public static class Vulnerability
            {
                public static LocalizedString Vulnerabilities => LocalizationHelpers.GetValue(
                    key: "ListImagesPage/Vulnerability/Vulnerabilities"
                );

                /// <summary>
                /// For example, 0 and 0 go in as "0" and "0". No division or percentage is computed
                /// here.
                /// </summary>
                public static LocalizedString AssessedLabel(object assessed, object total) => LocalizationHelpers.GetValue(
                    key: "ListImagesPage/Vulnerability/AssessedLabel",
                    arguments: [("assessed", assessed.ToString()), ("total", total.ToString())]
                );

                public static LocalizedString NotApplicable => LocalizationHelpers.GetValue(
                    key: "ListImagesPage/Vulnerability/NotApplicable"
                );

                public static class NotScanned
                {
                    public static LocalizedString Status => LocalizationHelpers.GetValue(
                        key: "ListImagesPage/Vulnerability/NotScanned/Status"
                    );

                    public static LocalizedString Title => LocalizationHelpers.GetValue(
                        key: "ListImagesPage/Vulnerability/NotScanned/Title"
                    );
                }

                public static class None
                {
                    public static LocalizedString Status => LocalizationHelpers.GetValue(
                        key: "ListImagesPage/Vulnerability/None/Status"
                    );

                    public static LocalizedString Title => LocalizationHelpers.GetValue(
                        key: "ListImagesPage/Vulnerability/None/Title"
                    );
                }

                public static class Severe
                {
                    public static LocalizedString Status => LocalizationHelpers.GetValue(
                        key: "ListImagesPage/Vulnerability/Severe/Status"
                    );

                    public static LocalizedString Title => LocalizationHelpers.GetValue(
                        key: "ListImagesPage/Vulnerability/Severe/Title"
                    );
                }

                public static class Unassessed
                {
                    public static LocalizedString Status => LocalizationHelpers.GetValue(
                        key: "ListImagesPage/Vulnerability/Unassessed/Status"
                    );

                    public static LocalizedString Title => LocalizationHelpers.GetValue(
                        key: "ListImagesPage/Vulnerability/Unassessed/Title"
                    );
                }

                public static class Assessed
                {
                    public static LocalizedString Status => LocalizationHelpers.GetValue(
                        key: "ListImagesPage/Vulnerability/Assessed/Status"
                    );

                    public static LocalizedString Title => LocalizationHelpers.GetValue(
                        key: "ListImagesPage/Vulnerability/Assessed/Title"
                    );
                }

                /// <summary>
                /// The image page's version of this group has its own two keys.
                /// </summary>
                public static class Vulnerable
                {
                    public static LocalizedString Status => LocalizationHelpers.GetValue(
                        key: "ListImagesPage/Vulnerability/Vulnerable/Status"
                    );

                    public static LocalizedString Title => LocalizationHelpers.GetValue(
                        key: "ListImagesPage/Vulnerability/Vulnerable/Title"
                    );
                }
            }
        }

        /// <summary>
        /// Each feed type has a Name and a Description. There is no lookup from a feed type value
        /// to its group here, so callers name the class directly or map to it themselves.
        /// </summary>
        public static class FeedTypes
        {
            /// <summary>
            /// This feed type's Name is fetched by key like any other entry. Nothing ties it to the
            /// FeedUrlProvider.NuGet group below.
            /// </summary>
            public static class NuGet
            {
                public static LocalizedString Name => LocalizationHelpers.GetValue(
                    key: "FeedTypes/NuGet/Name"
                );

                public static LocalizedString Description => LocalizationHelpers.GetValue(
                    key: "FeedTypes/NuGet/Description"
                );
            }

            public static class Chocolatey
            {
                public static LocalizedString Name => LocalizationHelpers.GetValue(
                    key: "FeedTypes/Chocolatey/Name"
                );

                public static LocalizedString Description => LocalizationHelpers.GetValue(
                    key: "FeedTypes/Chocolatey/Description"
                );
            }

            public static class Npm
            {
                public static LocalizedString Name => LocalizationHelpers.GetValue(
                    key: "FeedTypes/Npm/Name"
                );

                public static LocalizedString Description => LocalizationHelpers.GetValue(
                    key: "FeedTypes/Npm/Description"
                );
            }

            /// <summary>
            /// This group has the same two-entry shape. Adding a feed type means adding a class and
            /// both keys.
            /// </summary>
            public static class Bower
            {
                public static LocalizedString Name => LocalizationHelpers.GetValue(
                    key: "FeedTypes/Bower/Name"
                );

                public static LocalizedString Description => LocalizationHelpers.GetValue(
                    key: "FeedTypes/Bower/Description"
                );
            }

            public static class Maven
            {
                public static LocalizedString Name => LocalizationHelpers.GetValue(
                    key: "FeedTypes/Maven/Name"
                );

                public static LocalizedString Description => LocalizationHelpers.GetValue(
                    key: "FeedTypes/Maven/Description"
                );
            }

            public static class Universal
            {
                public static LocalizedString Name => LocalizationHelpers.GetValue(
                    key: "FeedTypes/Universal/Name"
                );

                public static LocalizedString Description => LocalizationHelpers.GetValue(
                    key: "FeedTypes/Universal/Description"
                );
            }

            public static class PowerShell
            {
                public static LocalizedString Name => LocalizationHelpers.GetValue(
                    key: "FeedTypes/PowerShell/Name"
                );

                public static LocalizedString Description => LocalizationHelpers.GetValue(
                    key: "FeedTypes/PowerShell/Description"
                );
            }

            /// <summary>
            /// This is separate from CreateNewFeedPage.ConfigurePage.SuggestedName.Docker, which is
            /// a suggested name and not the type name.
            /// </summary>
            public static class Docker
            {
                public static LocalizedString Name => LocalizationHelpers.GetValue(
                    key: "FeedTypes/Docker/Name"
                );

                public static LocalizedString Description => LocalizationHelpers.GetValue(
                    key: "FeedTypes/Docker/Description"
                );
            }

            public static class RubyGems
            {
                public static LocalizedString Name => LocalizationHelpers.GetValue(
                    key: "FeedTypes/RubyGems/Name"
                );

                public static LocalizedString Description => LocalizationHelpers.GetValue(
                    key: "FeedTypes/RubyGems/Description"
                );
            }

            public static class Vsix
            {
                public static LocalizedString Name => LocalizationHelpers.GetValue(
                    key: "FeedTypes/Vsix/Name"
                );

                public static LocalizedString Description => LocalizationHelpers.GetValue(
                    key: "FeedTypes/Vsix/Description"
                );
            }

            /// <summary>
            /// This is separate from SuggestedName.Asset and Global.Assets, each of which has its
            /// own key.
            /// </summary>
            public static class Asset
            {
                public static LocalizedString Name => LocalizationHelpers.GetValue(
                    key: "FeedTypes/Asset/Name"
                );

                public static LocalizedString Description => LocalizationHelpers.GetValue(
                    key: "FeedTypes/Asset/Description"
                );
            }

            /// <summary>
            /// The name is used as it stands. The UPack install instructions below also have a Romp
            /// tab with a separate key.
            /// </summary>
            public static class Romp
            {
                public static LocalizedString Name => LocalizationHelpers.GetValue(
                    key: "FeedTypes/Romp/Name"
                );

                public static LocalizedString Description => LocalizationHelpers.GetValue(
                    key: "FeedTypes/Romp/Description"
                );
            }

            public static class Debian
            {
                public static LocalizedString Name => LocalizationHelpers.GetValue(
                    key: "FeedTypes/Debian/Name"
                );

                public static LocalizedString Description => LocalizationHelpers.GetValue(
                    key: "FeedTypes/Debian/Description"
                );
            }

            /// <summary>
            /// Spelled Pypi here, unlike ListPackagesPage.PackageList.PyPi. The key uses
            /// "FeedTypes/Pypi/".
            /// </summary>
            public static class Pypi
            {
                public static LocalizedString Name => LocalizationHelpers.GetValue(
                    key: "FeedTypes/Pypi/Name"
                );

                public static LocalizedString Description => LocalizationHelpers.GetValue(
                    key: "FeedTypes/Pypi/Description"
                );
            }

            public static class Helm
            {
                public static LocalizedString Name => LocalizationHelpers.GetValue(
                    key: "FeedTypes/Helm/Name"
                );

                public static LocalizedString Description => LocalizationHelpers.GetValue(
                    key: "FeedTypes/Helm/Description"
                );
            }

            public static class Rpm
            {
                public static LocalizedString Name => LocalizationHelpers.GetValue(
                    key: "FeedTypes/Rpm/Name"
                );

                public static LocalizedString Description => LocalizationHelpers.GetValue(
                    key: "FeedTypes/Rpm/Description"
                );
            }

            public static class Conda
            {
                public static LocalizedString Name => LocalizationHelpers.GetValue(
                    key: "FeedTypes/Conda/Name"
                );

                public static LocalizedString Description => LocalizationHelpers.GetValue(
                    key: "FeedTypes/Conda/Description"
                );
            }

            /// <summary>
            /// This is distinct from CreateNewFeedPage.ConfigurePage.Cran, which holds the
            /// configure-page heading and descriptions.
            /// </summary>
            public static class Cran
            {
                public static LocalizedString Name => LocalizationHelpers.GetValue(
                    key: "FeedTypes/Cran/Name"
                );

                public static LocalizedString Description => LocalizationHelpers.GetValue(
                    key: "FeedTypes/Cran/Description"
                );
            }

            public static class Apk
            {
                public static LocalizedString Name => LocalizationHelpers.GetValue(
                    key: "FeedTypes/Apk/Name"
                );

                public static LocalizedString Description => LocalizationHelpers.GetValue(
                    key: "FeedTypes/Apk/Description"
                );
            }

            public static class Pub
            {
                public static LocalizedString Name => LocalizationHelpers.GetValue(
                    key: "FeedTypes/Pub/Name"
                );

                public static LocalizedString Description => LocalizationHelpers.GetValue(
                    key: "FeedTypes/Pub/Description"
                );
            }

            public static class Terraform
            {
                public static LocalizedString Name => LocalizationHelpers.GetValue(
                    key: "FeedTypes/Terraform/Name"
                );

                public static LocalizedString Description => LocalizationHelpers.GetValue(
                    key: "FeedTypes/Terraform/Description"
                );
            }

            /// <summary>
            /// Cargo has no matching FeedUrlProvider group in this file.
            /// </summary>
            public static class Cargo
            {
                public static LocalizedString Name => LocalizationHelpers.GetValue(
                    key: "FeedTypes/Cargo/Name"
                );

                public static LocalizedString Description => LocalizationHelpers.GetValue(
                    key: "FeedTypes/Cargo/Description"
                );
            }

            public static class Conan
            {
                public static LocalizedString Name => LocalizationHelpers.GetValue(
                    key: "FeedTypes/Conan/Name"
                );

                public static LocalizedString Description => LocalizationHelpers.GetValue(
                    key: "FeedTypes/Conan/Description"
                );
            }

            /// <summary>
            /// This is the last feed type. It is just a Name and a Description like the rest.
            /// </summary>
            public static class Composer
            {
                public static LocalizedString Name => LocalizationHelpers.GetValue(
                    key: "FeedTypes/Composer/Name"
                );

                public static LocalizedString Description => LocalizationHelpers.GetValue(
                    key: "FeedTypes/Composer/Description"
                );
            }
        }

        /// <summary>
        /// This groups action labels and install-instruction tab text by package format. The
        /// formats here do not match FeedTypes one-to-one, and several feed types have no group.
        /// </summary>
        public static class FeedUrlProvider
        {
            /// <summary>
            /// This hides Localization.Global for all code inside FeedUrlProvider.
            /// </summary>
            public static class Global
            {
                public static LocalizedString DownloadBlocked => LocalizationHelpers.GetValue(
                    key: "FeedUrlProvider/Global/DownloadBlocked"
                );

                /// <summary>
                /// DownloadBlockedReason and DownloadBlockedReasonFreeEdition use the same
                /// placeholder name, so one blocked message can be passed to either. The choice
                /// between them is the caller's.
                /// </summary>
                public static LocalizedString DownloadBlockedReason(object blockedMessage) => LocalizationHelpers.GetValue(
                    key: "FeedUrlProvider/Global/DownloadBlockedReason",
                    arguments: [("blockedMessage", blockedMessage.ToString())]
                );

                public static LocalizedString DownloadBlockedReasonFreeEdition(object blockedMessage) => LocalizationHelpers.GetValue(
                    key: "FeedUrlProvider/Global/DownloadBlockedReasonFreeEdition",
                    arguments: [("blockedMessage", blockedMessage.ToString())]
                );
            }

            /// <summary>
            /// These are action labels followed by install tabs. None of the actions takes an
            /// argument.
            /// </summary>
            public static class NuGet
            {
                public static LocalizedString AddPackage => LocalizationHelpers.GetValue(
                    key: "FeedUrlProvider/NuGet/AddPackage"
                );

                public static LocalizedString DownloadPackage => LocalizationHelpers.GetValue(
                    key: "FeedUrlProvider/NuGet/DownloadPackage"
                );

                public static LocalizedString DownloadWithSymbols => LocalizationHelpers.GetValue(
                    key: "FeedUrlProvider/NuGet/DownloadWithSymbols"
                );

                public static LocalizedString DeletePackage => LocalizationHelpers.GetValue(
                    key: "FeedUrlProvider/NuGet/DeletePackage"
                );

                public static LocalizedString DeleteCachedPackage => LocalizationHelpers.GetValue(
                    key: "FeedUrlProvider/NuGet/DeleteCachedPackage"
                );

                public static LocalizedString UnlistPackage => LocalizationHelpers.GetValue(
                    key: "FeedUrlProvider/NuGet/UnlistPackage"
                );

                public static LocalizedString ListPackage => LocalizationHelpers.GetValue(
                    key: "FeedUrlProvider/NuGet/ListPackage"
                );

                public static LocalizedString RePackage => LocalizationHelpers.GetValue(
                    key: "FeedUrlProvider/NuGet/RePackage"
                );

                public static LocalizedString PullToProGet => LocalizationHelpers.GetValue(
                    key: "FeedUrlProvider/NuGet/PullToProGet"
                );

                public static LocalizedString SetStatus => LocalizationHelpers.GetValue(
                    key: "FeedUrlProvider/NuGet/SetStatus"
                );

                /// <summary>
                /// Each tab has a TabTitle and usually a Caption. PackageReference.Caption is a
                /// property with no package name, and PowerShellRepository.Caption uses
                /// "packageFeedName" instead of "packageName".
                /// </summary>
                public static class InstallInstructions
                {
                    public static class Client
                    {
                        public static LocalizedString TabTitle => LocalizationHelpers.GetValue(
                            key: "FeedUrlProvider/NuGet/InstallInstructions/Client/TabTitle"
                        );

                        public static LocalizedString Caption(object packageName) => LocalizationHelpers.GetValue(
                            key: "FeedUrlProvider/NuGet/InstallInstructions/Client/Caption",
                            arguments: [("packageName", packageName.ToString())]
                        );
                    }

                    /// <summary>
                    /// Inside InstallInstructions this class hides System.Console, so code there
                    /// that writes Console means this class.
                    /// </summary>
                    public static class Console
                    {
                        public static LocalizedString TabTitle => LocalizationHelpers.GetValue(
                            key: "FeedUrlProvider/NuGet/InstallInstructions/Console/TabTitle"
                        );

                        public static LocalizedString Caption(object packageName) => LocalizationHelpers.GetValue(
                            key: "FeedUrlProvider/NuGet/InstallInstructions/Console/Caption",
                            arguments: [("packageName", packageName.ToString())]
                        );
                    }

                    public static class PackageReference
                    {
                        public static LocalizedString TabTitle => LocalizationHelpers.GetValue(
                            key: "FeedUrlProvider/NuGet/InstallInstructions/PackageReference/TabTitle"
                        );

                        /// <summary>
                        /// Unlike its sibling captions, this one takes no argument, so no package
                        /// name is inserted.
                        /// </summary>
                        public static LocalizedString Caption => LocalizationHelpers.GetValue(
                            key: "FeedUrlProvider/NuGet/InstallInstructions/PackageReference/Caption"
                        );
                    }

                    public static class Chocolatey
                    {
                        public static LocalizedString TabTitle => LocalizationHelpers.GetValue(
                            key: "FeedUrlProvider/NuGet/InstallInstructions/Chocolatey/TabTitle"
                        );

                        public static LocalizedString Caption(object packageName) => LocalizationHelpers.GetValue(
                            key: "FeedUrlProvider/NuGet/InstallInstructions/Chocolatey/Caption",
                            arguments: [("packageName", packageName.ToString())]
                        );
                    }

                    public static class PowerShellModule
                    {
                        public static LocalizedString TabTitle => LocalizationHelpers.GetValue(
                            key: "FeedUrlProvider/NuGet/InstallInstructions/PowerShellModule/TabTitle"
                        );

                        public static LocalizedString Caption(object packageName) => LocalizationHelpers.GetValue(
                            key: "FeedUrlProvider/NuGet/InstallInstructions/PowerShellModule/Caption",
                            arguments: [("packageName", packageName.ToString())]
                        );
                    }

                    public static class PowerShellRepository
                    {
                        public static LocalizedString TabTitle => LocalizationHelpers.GetValue(
                            key: "FeedUrlProvider/NuGet/InstallInstructions/PowerShellRepository/TabTitle"
                        );

                        /// <summary>
                        /// The placeholder here is "packageFeedName", not the "packageName" of the
                        /// sibling tabs.
                        /// </summary>
                        public static LocalizedString Caption(object packageFeedName) => LocalizationHelpers.GetValue(
                            key: "FeedUrlProvider/NuGet/InstallInstructions/PowerShellRepository/Caption",
                            arguments: [("packageFeedName", packageFeedName.ToString())]
                        );
                    }
                }
            }

            /// <summary>
            /// This has fewer actions than the NuGet group, and its install tabs are Console and
            /// Yarn.
            /// </summary>
            public static class Npm
            {
                public static LocalizedString AddPackage => LocalizationHelpers.GetValue(
                    key: "FeedUrlProvider/Npm/AddPackage"
                );

                public static LocalizedString DownloadPackage => LocalizationHelpers.GetValue(
                    key: "FeedUrlProvider/Npm/DownloadPackage"
                );

                public static LocalizedString DeletePackage => LocalizationHelpers.GetValue(
                    key: "FeedUrlProvider/Npm/DeletePackage"
                );

                public static LocalizedString DeleteCachedPackage => LocalizationHelpers.GetValue(
                    key: "FeedUrlProvider/Npm/DeleteCachedPackage"
                );

                public static LocalizedString PullToProGet => LocalizationHelpers.GetValue(
                    key: "FeedUrlProvider/Npm/PullToProGet"
                );

                public static class InstallInstructions
                {
                    /// <summary>
                    /// This hides System.Console inside this InstallInstructions too.
                    /// </summary>
                    public static class Console
                    {
                        public static LocalizedString TabTitle => LocalizationHelpers.GetValue(
                            key: "FeedUrlProvider/Npm/InstallInstructions/Console/TabTitle"
                        );

                        public static LocalizedString Caption(object packageName) => LocalizationHelpers.GetValue(
                            key: "FeedUrlProvider/Npm/InstallInstructions/Console/Caption",
                            arguments: [("packageName", packageName.ToString())]
                        );
                    }

                    public static class Yarn
                    {
                        public static LocalizedString TabTitle => LocalizationHelpers.GetValue(
                            key: "FeedUrlProvider/Npm/InstallInstructions/Yarn/TabTitle"
                        );

                        public static LocalizedString Caption(object packageName) => LocalizationHelpers.GetValue(
                            key: "FeedUrlProvider/Npm/InstallInstructions/Yarn/Caption",
                            arguments: [("packageName", packageName.ToString())]
                        );
                    }
                }
            }

            /// <summary>
            /// The install captions insert a single "qualifiedPackageNameAndVersion" value. The
            /// caller joins name and version into one string before the call.
            /// </summary>
            public static class UPack
            {
                public static LocalizedString AddPackage => LocalizationHelpers.GetValue(
                    key: "FeedUrlProvider/UPack/AddPackage"
                );

                public static LocalizedString DownloadPackage => LocalizationHelpers.GetValue(
                    key: "FeedUrlProvider/UPack/DownloadPackage"
                );

                public static LocalizedString DownloadZipPackage => LocalizationHelpers.GetValue(
                    key: "FeedUrlProvider/UPack/DownloadZipPackage"
                );

                public static LocalizedString DownloadPackageMetadata => LocalizationHelpers.GetValue(
                    key: "FeedUrlProvider/UPack/DownloadPackageMetadata"
                );

                public static LocalizedString DeletePackage => LocalizationHelpers.GetValue(
                    key: "FeedUrlProvider/UPack/DeletePackage"
                );

                public static LocalizedString DeleteCachedPackage => LocalizationHelpers.GetValue(
                    key: "FeedUrlProvider/UPack/DeleteCachedPackage"
                );

                public static LocalizedString RePackage => LocalizationHelpers.GetValue(
                    key: "FeedUrlProvider/UPack/RePackage"
                );

                public static LocalizedString PullToProGet => LocalizationHelpers.GetValue(
                    key: "FeedUrlProvider/UPack/PullToProGet"
                );

                public static class InstallInstructions
                {
                    /// <summary>
                    /// Each of the four tabs here takes the same single combined value, so one
                    /// prepared string can feed all four captions.
                    /// </summary>
                    public static class Romp
                    {
                        public static LocalizedString TabTitle => LocalizationHelpers.GetValue(
                            key: "FeedUrlProvider/UPack/InstallInstructions/Romp/TabTitle"
                        );

                        public static LocalizedString Caption(object qualifiedPackageNameAndVersion) => LocalizationHelpers.GetValue(
                            key: "FeedUrlProvider/UPack/InstallInstructions/Romp/Caption",
                            arguments: [("qualifiedPackageNameAndVersion", qualifiedPackageNameAndVersion.ToString())]
                        );
                    }

                    public static class Client
                    {
                        public static LocalizedString TabTitle => LocalizationHelpers.GetValue(
                            key: "FeedUrlProvider/UPack/InstallInstructions/Client/TabTitle"
                        );

                        public static LocalizedString Caption(object qualifiedPackageNameAndVersion) => LocalizationHelpers.GetValue(
                            key: "FeedUrlProvider/UPack/InstallInstructions/Client/Caption",
                            arguments: [("qualifiedPackageNameAndVersion", qualifiedPackageNameAndVersion.ToString())]
                        );
                    }

                    public static class Curl
                    {
                        public static LocalizedString TabTitle => LocalizationHelpers.GetValue(
                            key: "FeedUrlProvider/UPack/InstallInstructions/Curl/TabTitle"
                        );

                        public static LocalizedString Caption(object qualifiedPackageNameAndVersion) => LocalizationHelpers.GetValue(
                            key: "FeedUrlProvider/UPack/InstallInstructions/Curl/Caption",
                            arguments: [("qualifiedPackageNameAndVersion", qualifiedPackageNameAndVersion.ToString())]
                        );
                    }

                    public static class PowerShell
                    {
                        public static LocalizedString TabTitle => LocalizationHelpers.GetValue(
                            key: "FeedUrlProvider/UPack/InstallInstructions/PowerShell/TabTitle"
                        );

                        public static LocalizedString Caption(object qualifiedPackageNameAndVersion) => LocalizationHelpers.GetValue(
                            key: "FeedUrlProvider/UPack/InstallInstructions/PowerShell/Caption",
                            arguments: [("qualifiedPackageNameAndVersion", qualifiedPackageNameAndVersion.ToString())]
                        );
                    }
                }
            }

            /// <summary>
            /// This adds EditPackage, which most other groups lack. Its one install tab takes a
            /// package name.
            /// </summary>
            public static class Bower
            {
                public static LocalizedString AddPackage => LocalizationHelpers.GetValue(
                    key: "FeedUrlProvider/Bower/AddPackage"
                );

                public static LocalizedString EditPackage => LocalizationHelpers.GetValue(
                    key: "FeedUrlProvider/Bower/EditPackage"
                );

                public static LocalizedString DeletePackage => LocalizationHelpers.GetValue(
                    key: "FeedUrlProvider/Bower/DeletePackage"
                );

                public static LocalizedString PullToProGet => LocalizationHelpers.GetValue(
                    key: "FeedUrlProvider/Bower/PullToProGet"
                );

                public static class InstallInstructions
                {
                    public static class Client
                    {
                        public static LocalizedString TabTitle => LocalizationHelpers.GetValue(
                            key: "FeedUrlProvider/Bower/InstallInstructions/Client/TabTitle"
                        );

                        public static LocalizedString Caption(object packageName) => LocalizationHelpers.GetValue(
                            key: "FeedUrlProvider/Bower/InstallInstructions/Client/Caption",
                            arguments: [("packageName", packageName.ToString())]
                        );
                    }
                }
            }

            /// <summary>
            /// The Apt tab has a TabTitle only, with no Caption.
            /// </summary>
            public static class Debian
            {
                public static LocalizedString AddPackage => LocalizationHelpers.GetValue(
                    key: "FeedUrlProvider/Debian/AddPackage"
                );

                public static LocalizedString DownloadPackage => LocalizationHelpers.GetValue(
                    key: "FeedUrlProvider/Debian/DownloadPackage"
                );

                public static LocalizedString DeletePackage => LocalizationHelpers.GetValue(
                    key: "FeedUrlProvider/Debian/DeletePackage"
                );

                public static class InstallInstructions
                {
                    public static class Apt
                    {
                        public static LocalizedString TabTitle => LocalizationHelpers.GetValue(
                            key: "FeedUrlProvider/Debian/InstallInstructions/Apt/TabTitle"
                        );
                    }
                }
            }

            /// <summary>
            /// The labels speak of modules rather than packages. Inside InstallInstructions,
            /// Terraform names the inner class and not this outer one.
            /// </summary>
            public static class Terraform
            {
                public static LocalizedString AddModule => LocalizationHelpers.GetValue(
                    key: "FeedUrlProvider/Terraform/AddModule"
                );

                public static LocalizedString DownloadModuleContents => LocalizationHelpers.GetValue(
                    key: "FeedUrlProvider/Terraform/DownloadModuleContents"
                );

                public static LocalizedString DownloadModule => LocalizationHelpers.GetValue(
                    key: "FeedUrlProvider/Terraform/DownloadModule"
                );

                public static LocalizedString DeleteModule => LocalizationHelpers.GetValue(
                    key: "FeedUrlProvider/Terraform/DeleteModule"
                );

                public static LocalizedString PullToProGet => LocalizationHelpers.GetValue(
                    key: "FeedUrlProvider/Terraform/PullToProGet"
                );

                public static class InstallInstructions
                {
                    /// <summary>
                    /// This nested class has the same name as the group that contains it. C# allows
                    /// that because its direct container is InstallInstructions.
                    /// </summary>
                    public static class Terraform
                    {
                        public static LocalizedString TabTitle => LocalizationHelpers.GetValue(
                            key: "FeedUrlProvider/Terraform/InstallInstructions/Terraform/TabTitle"
                        );
                    }
                }
            }

            /// <summary>
            /// The labels speak of charts. As with Terraform, the inner InstallInstructions.Helm
            /// class hides this one inside InstallInstructions.
            /// </summary>
            public static class Helm
            {
                public static LocalizedString AddChart => LocalizationHelpers.GetValue(
                    key: "FeedUrlProvider/Helm/AddChart"
                );

                public static LocalizedString DownloadChart => LocalizationHelpers.GetValue(
                    key: "FeedUrlProvider/Helm/DownloadChart"
                );

                public static LocalizedString DeleteChart => LocalizationHelpers.GetValue(
                    key: "FeedUrlProvider/Helm/DeleteChart"
                );

                public static LocalizedString PullToProGet => LocalizationHelpers.GetValue(
                    key: "FeedUrlProvider/Helm/PullToProGet"
                );

                public static class InstallInstructions
                {
                    public static class Helm
                    {
                        public static LocalizedString TabTitle => LocalizationHelpers.GetValue(
                            key: "FeedUrlProvider/Helm/InstallInstructions/Helm/TabTitle"
                        );
                    }
                }
            }

            /// <summary>
            /// There are only action labels here, with no InstallInstructions group. AddArtifact
            /// and AddFile are separate keys.
            /// </summary>
            public static class Maven
            {
                public static LocalizedString AddArtifact => LocalizationHelpers.GetValue(
                    key: "FeedUrlProvider/Maven/AddArtifact"
                );

                public static LocalizedString AddFile => LocalizationHelpers.GetValue(
                    key: "FeedUrlProvider/Maven/AddFile"
                );

                public static LocalizedString DeleteArtifact => LocalizationHelpers.GetValue(
                    key: "FeedUrlProvider/Maven/DeleteArtifact"
                );

                public static LocalizedString PullToProGet => LocalizationHelpers.GetValue(
                    key: "FeedUrlProvider/Maven/PullToProGet"
                );
            }

            /// <summary>
            /// The pip tab's caption takes the package name.
            /// </summary>
            public static class Pypi
            {
                public static LocalizedString AddPackage => LocalizationHelpers.GetValue(
                    key: "FeedUrlProvider/Pypi/AddPackage"
                );

                public static LocalizedString DeletePackage => LocalizationHelpers.GetValue(
                    key: "FeedUrlProvider/Pypi/DeletePackage"
                );

                public static LocalizedString DeleteCachedPackage => LocalizationHelpers.GetValue(
                    key: "FeedUrlProvider/Pypi/DeleteCachedPackage"
                );

                public static LocalizedString PullToProGet => LocalizationHelpers.GetValue(
                    key: "FeedUrlProvider/Pypi/PullToProGet"
                );

                public static class InstallInstructions
                {
                    public static class Pip
                    {
                        public static LocalizedString TabTitle => LocalizationHelpers.GetValue(
                            key: "FeedUrlProvider/Pypi/InstallInstructions/Pip/TabTitle"
                        );

                        public static LocalizedString Caption(object packageName) => LocalizationHelpers.GetValue(
                            key: "FeedUrlProvider/Pypi/InstallInstructions/Pip/Caption",
                            arguments: [("packageName", packageName.ToString())]
                        );
                    }
                }
            }

            /// <summary>
            /// This has a single Yum tab whose caption takes the package name.
            /// </summary>
            public static class Rpm
            {
                public static LocalizedString AddPackage => LocalizationHelpers.GetValue(
                    key: "FeedUrlProvider/Rpm/AddPackage"
                );

                public static LocalizedString DownloadPackage => LocalizationHelpers.GetValue(
                    key: "FeedUrlProvider/Rpm/DownloadPackage"
                );

                public static LocalizedString DeletePackage => LocalizationHelpers.GetValue(
                    key: "FeedUrlProvider/Rpm/DeletePackage"
                );

                public static class InstallInstructions
                {
                    public static class Yum
                    {
                        public static LocalizedString TabTitle => LocalizationHelpers.GetValue(
                            key: "FeedUrlProvider/Rpm/InstallInstructions/Yum/TabTitle"
                        );

                        public static LocalizedString Caption(object packageName) => LocalizationHelpers.GetValue(
                            key: "FeedUrlProvider/Rpm/InstallInstructions/Yum/Caption",
                            arguments: [("packageName", packageName.ToString())]
                        );
                    }
                }
            }

            /// <summary>
            /// YankGem and UnyankGem are separate keys. Which one to show for a gem's state is up
            /// to the caller.
            /// </summary>
            public static class Ruby
            {
                public static LocalizedString AddGem => LocalizationHelpers.GetValue(
                    key: "FeedUrlProvider/Ruby/AddGem"
                );

                public static LocalizedString DownloadGem => LocalizationHelpers.GetValue(
                    key: "FeedUrlProvider/Ruby/DownloadGem"
                );

                public static LocalizedString EditGem => LocalizationHelpers.GetValue(
                    key: "FeedUrlProvider/Ruby/EditGem"
                );

                public static LocalizedString DeleteGem => LocalizationHelpers.GetValue(
                    key: "FeedUrlProvider/Ruby/DeleteGem"
                );

                public static LocalizedString YankGem => LocalizationHelpers.GetValue(
                    key: "FeedUrlProvider/Ruby/YankGem"
                );

                public static LocalizedString UnyankGem => LocalizationHelpers.GetValue(
                    key: "FeedUrlProvider/Ruby/UnyankGem"
                );

                public static LocalizedString PullToProGet => LocalizationHelpers.GetValue(
                    key: "FeedUrlProvider/Ruby/PullToProGet"
                );

                public static class InstallInstructions
                {
                    public static class Gem
                    {
                        public static LocalizedString TabTitle => LocalizationHelpers.GetValue(
                            key: "FeedUrlProvider/Ruby/InstallInstructions/Gem/TabTitle"
                        );

                        public static LocalizedString Caption(object packageName) => LocalizationHelpers.GetValue(
                            key: "FeedUrlProvider/Ruby/InstallInstructions/Gem/Caption",
                            arguments: [("packageName", packageName.ToString())]
                        );
                    }
                }
            }

            /// <summary>
            /// The VisualStudio tab has CommandText instead of Caption, and it takes no argument.
            /// </summary>
            public static class Vsix
            {
                public static LocalizedString AddPackage => LocalizationHelpers.GetValue(
                    key: "FeedUrlProvider/Vsix/AddPackage"
                );

                public static LocalizedString DownloadPackage => LocalizationHelpers.GetValue(
                    key: "FeedUrlProvider/Vsix/DownloadPackage"
                );

                public static LocalizedString DeletePackage => LocalizationHelpers.GetValue(
                    key: "FeedUrlProvider/Vsix/DeletePackage"
                );

                public static class InstallInstructions
                {
                    public static class VisualStudio
                    {
                        public static LocalizedString TabTitle => LocalizationHelpers.GetValue(
                            key: "FeedUrlProvider/Vsix/InstallInstructions/VisualStudio/TabTitle"
                        );

                        public static LocalizedString CommandText => LocalizationHelpers.GetValue(
                            key: "FeedUrlProvider/Vsix/InstallInstructions/VisualStudio/CommandText"
                        );
                    }
                }
            }

            /// <summary>
            /// This is the last group, with four action labels and no install-instructions group.
            /// </summary>
            public static class Conda
            {
                public static LocalizedString AddPackage => LocalizationHelpers.GetValue(
                    key: "FeedUrlProvider/Conda/AddPackage"
                );

                public static LocalizedString DownloadPackage => LocalizationHelpers.GetValue(
                    key: "FeedUrlProvider/Conda/DownloadPackage"
                );

                public static LocalizedString DeletePackage => LocalizationHelpers.GetValue(
                    key: "FeedUrlProvider/Conda/DeletePackage"
                );

                public static LocalizedString DeleteCachedPackage => LocalizationHelpers.GetValue(
                    key: "FeedUrlProvider/Conda/DeleteCachedPackage"
                );
            }
        }
    }
}

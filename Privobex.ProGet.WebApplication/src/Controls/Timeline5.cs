/*
 * Lays out build stages as a timeline of items arranged in rows, where each item is a titled box
 * listing builds with status colouring. Timeline5.Add appends items to the current row and opens
 * new rows with a separator div between them. It also turns on the previous item's separator, so
 * separators appear only between items. A Timeline5Item can be filled from a build stage and its
 * builds, which gives it an overall status, or from arbitrary title content and list items.
 */
using Privobex.Data;
using Privobex.ProGet.Data.Tables;
using Privobex.ProGet.WebApplication.Pages.Projects.Builds;
using Privobex.Web.Controls;
using Privobex.Web.Controls.SimpleHtml;

namespace Privobex.ProGet.WebApplication.Controls
{
    internal class Timeline5 : Div
    {
        /// <summary>
        /// Row width once the first row overflows; the same value also caps how many builds a stage
        /// item lists.
        /// </summary>
        private const int itemsPerRow = 5;

        private readonly Div divContainer;
        private readonly List<Timeline5Item> items = [];
        private Div divCurrentRow;
        private string customClass;

        public Timeline5()
        {
            this.IsIdRequired = true;
            this.Class = "timeline5";

            // The container is the timeline itself, so rows and row separators are its direct
            // children.
            this.divContainer = this;
            this.divCurrentRow = new Div();

            this.divContainer.Controls.Add(this.divCurrentRow);
        }

        /// <summary>
        /// Items 1 to 6 all go in the first row, classed "row _1" through "row _6". The seventh
        /// item reclasses that row as "row _X", moves item 6 into a new row after a separator, then
        /// adds item 7, leaving rows of five and two. From then on a new row opens at items 11, 16
        /// and so on, and each holds five.
        /// </summary>
        public void Add(Timeline5Item item)
        {
            // Every item except the newest shows its separator, so the last item never has a
            // trailing one.
            if (this.items.Any())
                this.items.Last().ShowSeparator = true;

            this.items.Add(item);

            int current = this.items.Count;

            if (current <= 6)
            {
                this.divCurrentRow.Class = "row _" + current;
            }
            else if ((current % itemsPerRow) == 1 || current == 7)
            {
                // The check for current == 7 is separate because 7 % 5 is 2. Six items also give a
                // remainder of 1, but the first branch has already handled them.
                ISimpleControl toMove = null;
                if (current == 7)
                {
                    this.divCurrentRow.Class = "row _X";
                    // The sixth item is taken off the first row here and re-added to the new row
                    // before item 7, so the first row drops from six items to five.
                    toMove = this.divCurrentRow.Controls[this.divCurrentRow.Controls.Count - 1];
                    this.divCurrentRow.Controls.Remove(toMove);
                }

                this.divContainer.Controls.Add(
                    new Div(
                        new Div { Class = "line left" },
                        new Div { Class = "line middle" },
                        new Div { Class = "line right" }
                    )
                    {
                        Class = "row-separator"
                    }
                );

                this.divCurrentRow = new Div
                {
                    Class = "row _X"
                };

                if (toMove != null)
                    this.divCurrentRow.Controls.Add(toMove);

                this.divContainer.Controls.Add(this.divCurrentRow);
            }

            this.divCurrentRow.Controls.Add(item);
        }

        /// <summary>
        /// Setting a new value removes the previous custom class first, and a null or whitespace
        /// value just clears it.
        /// </summary>
        public string CustomClass
        {
            get => this.customClass;
            set
            {
                if (!string.IsNullOrWhiteSpace(this.customClass))
                    this.divContainer.Classes.Remove(this.customClass);

                this.customClass = value;

                if (!string.IsNullOrWhiteSpace(this.customClass))
                    this.divContainer.Classes.Add(this.customClass);
            }
        }

        /// <summary>
        /// An item renders a box with a title and an optional list of entries, followed by a
        /// separator div that stays hidden until ShowSeparator is set.
        /// </summary>
        public class Timeline5Item : SimplePageControl
        {
            public const string IconUrlFastForward = "/Resources/Images/builds/fast-forward.svg";
            public const string IconUrlGrayPlayButton = "/Resources/Images/builds/gray-play-button.svg";
            public const string IconUrlGreenPlayButton = "/Resources/Images/builds/green-play-button.svg";
            public const string IconUrlCheck = "/Resources/Images/builds/check.svg";
            public const string IconUrlNoEntry = "/Resources/Images/builds/red-no-entry.svg";
            public const string IconUrlLoading = "/Resources/Images/builds/status-loading.gif";
            public const string IconUrlGrayClock = "/Resources/Images/builds/gray-clock.svg";
            public const string IconUrlPurpleClock = "/Resources/Images/builds/purple-clock.svg";

            private Div divItem;
            private Div divTitle;
            private Ul ulItems;

            private Div divSeparator;
            private Img imgSeparator;

            private string customClass;
            private StatusType status;

            /// <summary>
            /// A new item is classed "item empty" with its list hidden; the first Add removes
            /// "empty" and shows the list.
            /// </summary>
            public Timeline5Item()
            {
                this.ulItems = new Ul
                {
                    Visible = false
                };

                this.divTitle = new Div
                {
                    Class = "title"
                };

                this.divItem = new Div(
                    this.divTitle,
                    this.ulItems
                )
                {
                    Class = "item empty"
                };

                this.Controls.Add(this.divItem);

                this.imgSeparator = new Img()
                {
                    Visible = false
                };

                this.divSeparator = new Div(this.imgSeparator)
                {
                    Class = "item-separator",
                    Visible = false
                };

                this.Controls.Add(this.divSeparator);
            }

            /// <summary>
            /// Lists up to five builds as links coloured by their analysis result and adds a "N
            /// more..." link when there are more. It also sets Status from the builds. With no
            /// builds, Status is never assigned and the item stays empty.
            /// </summary>
            public Timeline5Item(ProjectBuildStages stage, IList<ProjectBuilds_Extended> builds)
                : this()
            {
                // Maps the last analysis result to a block type. A build never analysed is
                // Information and "C" is Success. "N" is Neutral when the build has issues but
                // none unresolved, otherwise Error. "I" and "E" are Error, "W" is Warning, and any
                // other code is Neutral.
                static InfoBlockType getBuildStatus(ProjectBuilds_Extended build)
                {
                    if (build.LastAnalyzed_Date == null)
                        return InfoBlockType.Information;

                    if (build.LastAnalyzed_Result_Code == "C")
                        return InfoBlockType.Success;

                    if (build.LastAnalyzed_Result_Code == "N")
                    {
                        if (build.IssueCount > 0 && build.Unresolved_Issue_Count == 0)
                            return InfoBlockType.Neutral;

                        return InfoBlockType.Error;
                    }

                    if (build.LastAnalyzed_Result_Code == "I" || build.LastAnalyzed_Result_Code == "E")
                    {
                        return InfoBlockType.Error;
                    }

                    if (build.LastAnalyzed_Result_Code == "W")
                        return InfoBlockType.Warning;

                    return InfoBlockType.Neutral;
                }

                this.Title.InnerText = stage.ProjectBuildStage_Name;

                int buildsMax = itemsPerRow;
                if (builds.Count > 0)
                {
                    // Status starts at Pending here and is then only raised, per build, by the
                    // comparison below.
                    this.Status = StatusType.Pending; 
                    foreach (var build in builds.Take(buildsMax))
                    {
                        var buildStatus = getBuildStatus(build);

                        if (buildStatus == InfoBlockType.Success || buildStatus == InfoBlockType.Neutral)
                        {
                            // Approved builds in a release stage are shown as successful.
                            if (build.BuildStatus_Code == "A" && stage.Configuration.ReleaseBuild)
                            {
                                buildStatus = InfoBlockType.Success;
                            }
                        }

                        // Success and Neutral map to Pending, the same as Information. A single
                        // build can therefore raise Status only through Warning or Failed, and
                        // Success comes solely from the final check below.
                        var statusType = buildStatus switch
                        {
                            InfoBlockType.Information => StatusType.Pending,
                            InfoBlockType.Warning => StatusType.Warning,
                            InfoBlockType.Error => StatusType.Failed,
                            InfoBlockType.Neutral => StatusType.Pending,
                            InfoBlockType.Success => StatusType.Pending,
                            _ => StatusType.Pending,
                        };

                        // Status only increases in StatusType's declared order, so the item keeps
                        // the highest status mapped from any listed build.
                        if (this.Status < statusType)
                            this.Status = statusType;

                        var li = new Li(
                            new InfoBlock(new A(BuildOverviewPage.BuildUrl(build.ProjectBuild_Id), build.Build_Number))
                            {
                                BlockType = buildStatus
                            }
                        );

                        this.Add(li);
                    }

                    // For example, 8 builds list five and add "3 more...", which links to the
                    // builds list of the first build's project.
                    if (builds.Count > buildsMax)
                    {
                        this.Add(new Li(new A(ListBuildsPage.BuildUrl(builds.First().Project_Id), $"{builds.Count - buildsMax} more...")));
                    }

                    // This check covers every build, including those past the first five. The item
                    // becomes Success only if every build is approved in a release stage and is
                    // either clean or has issues that are all resolved. In that case it overrides
                    // any Warning or Failed set above.
                    if (builds.All(b => b.BuildStatus_Code == "A" && stage.Configuration.ReleaseBuild &&
                        (
                            b.LastAnalyzed_Result_Code == "C" || // Clean 
                            (b.LastAnalyzed_Result_Code == "N" && b.Unresolved_Issue_Count == 0 && b.IssueCount > 0)
                        )))
                    {
                        this.Status = StatusType.Success;
                    }
                }
            }

            /// <summary>
            /// If null is passed explicitly for items, the item keeps only its title and the empty
            /// styling.
            /// </summary>
            public Timeline5Item(ISimpleControl titleContent, params Li[] items)
                : this()
            {
                this.divTitle.Controls.Add(titleContent);

                if (items == null)
                    return;

                foreach (var item in items)
                    this.Add(item);
            }

            /// <summary>
            /// The list class reflects the entry count: "_1", "_2", then "_X" for three or more.
            /// </summary>
            public void Add(Li li)
            {
                this.divItem.Classes.Remove("empty");

                this.ulItems.Visible = true;
                this.ulItems.Controls.Add(li);

                int current = this.ulItems.Controls.Count;

                if (current == 1)
                {
                    this.ulItems.Class = "_1";
                }
                else if (current == 2)
                {
                    this.ulItems.Class = "_2";
                }
                else if (current > 2)
                {
                    this.ulItems.Class = "_X";
                }
            }
            public Div Title
            {
                get => this.divTitle;
            }

            public bool ShowSeparator
            {
                get => this.divSeparator.Visible;
                set => this.divSeparator.Visible = value;
            }
            /// <summary>
            /// The separator image is shown only when its source is set to a non-empty value.
            /// </summary>
            public string SeparatorImageSrc
            {
                get => this.imgSeparator.Src;
                set
                {
                    this.imgSeparator.Src = value;
                    this.imgSeparator.Visible = !string.IsNullOrEmpty(value);
                }
            }
            public string SeparatorImageTitle
            {
                get => this.imgSeparator.Attributes["title"];
                set => this.imgSeparator.Attributes["title"] = value;
            }

            public string CustomClass
            {
                get => this.customClass;
                set
                {
                    if (!string.IsNullOrWhiteSpace(this.customClass))
                        this.divItem.Classes.Remove(this.customClass);

                    this.customClass = value;

                    if (!string.IsNullOrWhiteSpace(this.customClass))
                        this.divItem.Classes.Add(this.customClass);
                }
            }
            /// <summary>
            /// The setter swaps the class named by the lowercased old status for the one named by
            /// the new status. The default status adds no class until Status is first assigned.
            /// </summary>
            public StatusType Status
            {
                get => this.status;
                set
                {
                    this.divItem.Classes.Remove(this.status.ToString().ToLower());
                    this.status = value;
                    this.divItem.Classes.Add(this.status.ToString().ToLower());
                }
            }
        }
    }
}

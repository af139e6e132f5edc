/*
 * Builds the Packages to Deploy box for a project or for one of its releases. The constructor
 * chosen sets the mode: release packages with their targets, or project packages with theirs.
 * CreateChildControls then renders an add link, followed by one list item per package with its
 * matching targets, or an empty-state message. Each item offers edit and delete links that are
 * hidden when AllowEditing is false. Delete runs through an Ajax method that calls a stored
 * procedure, and closing a modal or action refreshes the whole box. The release item subclass
 * reuses the project item's layout and swaps only the name, edit URL and delete action.
 */
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using Privobex.Data;
using Privobex.ProGet.Data;
using Privobex.ProGet.Data.Tables;
using Privobex.ProGet.WebApplication.Pages.Deploy.Projects;
using Privobex.ProGet.WebApplication.Pages.Deploy.Projects.Releases;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.ClientResources;
using Privobex.Web.Handlers;

namespace Privobex.ProGet.WebApplication.Controls
{
    internal sealed class ProjectPackages : Div
    {
        public string DeploymentStepType { get; set; }
        public string PackageName { get; set; }
        public int FeedId { get; set; }
        public string FeedName { get; set; }
        public int ProjectId { get; set; }
        public string ReleaseNumber { get; set; }
        public bool AllowEditing { get; set; }

        /// <summary>
        /// Only the release pair or the project pair is set, depending on the constructor; the null
        /// check on releasePackages decides the mode.
        /// </summary>
        private IEnumerable<ReleasePackages_Extended> releasePackages;
        private IEnumerable<ProjectPackages_Extended> projectPackages;
        private IEnumerable<ReleasePackageTargets> releasePackageTargets;
        private IEnumerable<ProjectPackageTargets> projectPackageTargets;

        /// <summary>
        /// Private, so every instance comes through a constructor that supplies packages; it sets
        /// the shared defaults and registers the step script on PreRender.
        /// </summary>
        private ProjectPackages()
        {
            // Editing is on by default; because CreateChildControls reads this value, a change has
            // to be made before the child controls are created.
            this.AllowEditing = true;
            this.Class = "pgdeploy-steps packages";
            // The step script depends on jQuery UI sortable, which is requested with it.
            this.PreRender += (s, e)
                => this.IncludeClientResourceInPage(new JavascriptResource
                    {
                        ResourcePath = "~/Resources/Scripts/proget_deploysteps.js",
                        CompatibleVersions = { PrivobexLibCR.Versions.jq171 },
                        Dependencies = { PrivobexLibCR.jqui.jquery_ui_sortable }
                    });
        }

        /// <summary>
        /// Release mode; projectPackages stays null, so this instance never lists project packages.
        /// </summary>
        public ProjectPackages(string feedName, int projectId, string releaseNumber, IEnumerable<ReleasePackages_Extended> releasePackages, IEnumerable<ReleasePackageTargets> releasePackageTargets)
            : this()
        {
            this.releasePackages = releasePackages;
            this.ReleaseNumber = releaseNumber;
            this.ProjectId = projectId;
            this.FeedName = feedName;
            this.releasePackageTargets = releasePackageTargets;
        }

        /// <summary>
        /// Project mode; ReleaseNumber stays null, and the add link points to the project package
        /// page.
        /// </summary>
        public ProjectPackages(string feedName, int projectId, IEnumerable<ProjectPackages_Extended> projectPackages, IEnumerable<ProjectPackageTargets> projectPackageTargets)
            : this()
        {
            this.ProjectId = projectId;
            this.FeedName = feedName;
            this.projectPackages = projectPackages;
            this.projectPackageTargets = projectPackageTargets;
        }

        protected override void CreateChildControls()
        {
            // The add link follows the same mode check: a null releasePackages selects the project
            // page, otherwise the release page is built with ReleaseNumber.
            this.Controls.Add(
                new Div(
                    new ModalHyperLink
                    {
                        CssClass = "small-add-button",
                        NavigateUrl = releasePackages == null ? AddProjectPackagePage.BuildUrl(this.ProjectId) : AddReleasePackagePage.BuildUrl(this.ProjectId, this.ReleaseNumber),
                        AlternateText = "[add package]",
                        UpdateOnClose = this
                    }
                )
                {
                    // Only the controls div is hidden when editing is off; the Packages to Deploy
                    // title still shows.
                    Visible = this.AllowEditing,
                    Class = "controls"
                },
                new Div("Packages to Deploy") { Class = "name" }
            );

            // A release list that is non-null but empty falls through; projectPackages is null in
            // that mode, so the empty-state message shows.
            if (releasePackages != null && releasePackages.Any())
            {
                // Each package gets the targets whose Package_Id matches its own, and the query is
                // deferred until the item enumerates Targets; packages A and B with targets (A,x),
                // (B,y) and (A,z) give A: x, z and B: y.
                this.Controls.Add(
                    new Ol(
                        from rp in releasePackages
                        select
                            new ReleasePackageLi(rp.Project_Id, rp.Release_Number, rp.Package_Id, rp.Package_Version, from rpt in releasePackageTargets
                                                                                                                       where rpt.Package_Id == rp.Package_Id
                                                                                                                       select rpt.ReleasePackage_Target, this.FeedName)
                            {
                                // Each item copies AllowEditing when it is created, so later
                                // changes to the box do not reach it.
                                AllowEditing = this.AllowEditing
                            }
                    )
                );
            }
            else if (projectPackages != null && projectPackages.Any())
            {
                // Project items take the feed name from each row, while release items use the
                // box's FeedName.
                this.Controls.Add(
                    new Ol(
                        from pp in projectPackages
                        select
                            new ProjectPackageLi(pp.Project_Id, pp.Package_Id, from ppt in projectPackageTargets
                                                                               where ppt.Package_Id == pp.Package_Id
                                                                               select ppt.ProjectPackage_Target, pp.Feed_Name)
                            {
                                AllowEditing = this.AllowEditing
                            }
                    )
                );
            }
            else
            {
                this.Controls.Add(
                    new Div("There are no packages. ", "To add a package, click the green plus icon in the top-right of this box.")
                    {
                        Class = "no-steps"
                    }
                );
            }
        }

        /// <summary>
        /// One package row: edit and delete controls, an icon, the name linked to the package
        /// details page in its feed, and then the target list. Overridable builders supply the
        /// name, edit URL and delete action, so the release subclass changes only those.
        /// </summary>
        private class ProjectPackageLi : Li
        {
            public bool AllowEditing { get; set; }
            public string PackageId { get; private set; }
            public int ProjectId { get; private set; }
            public string FeedName { get; private set; }
            public IEnumerable<string> Targets { get; private set; }

            public ProjectPackageLi(int projectId, string packageId, IEnumerable<string> targets, string feedName)
            {
                this.ProjectId = projectId;
                this.PackageId = packageId;
                this.Targets = targets;
                this.FeedName = feedName;
            }

            /// <summary>
            /// Project rows show only the package id.
            /// </summary>
            protected virtual string BuildStepName()
            {
                return this.PackageId;
            }
            protected virtual string BuildEditUrl()
            {
                return UpdateProjectPackagePage.BuildUrl(this.ProjectId, this.PackageId);
            }
            protected string BuildDeploymentPackageDetailsUrl()
            {
                return Pages.NuGet.Packages.Details.DetailsPageBase.BuildUrl(this.FeedName, this.PackageId, null);
            }

            protected override void CreateChildControls()
            {
                // UpdateOnClose uses Parent.Parent, the box that owns the Ol holding this Li, so
                // this code relies on the item already sitting in that Ol inside the box.
                this.Controls.Add(
                    new Div(
                        new Div(
                            new ModalHyperLink
                            {
                                CssClass = "small-edit-button",
                                NavigateUrl = BuildEditUrl(),
                                UpdateOnClose = this.Parent.Parent
                            },
                            new ActionHyperLink
                            {
                                CssClass = "small-delete-button",
                                ConfirmationMessage = "Are you sure you want to remove this deployment package?",
                                ActionHandler = BuildDeleteActionHandler(),
                                UpdateOnClose = this.Parent.Parent
                            }
                        )
                        {
                            Class = "controls",
                            Visible = this.AllowEditing
                        },
                        new Div(
                            new Img
                            {
                                Src = "/resources/images/icons/package-deploy.png",
                            },
                            new A(BuildStepName())
                            {
                                Href = BuildDeploymentPackageDetailsUrl()
                            }
                        )
                        {
                            Class = "step-name"
                        },
                        new Ul(
                            from t in this.Targets
                            select new Li(t)
                        )
                        {
                            Class = "targets"
                        }
                    )
                    {
                        Class = "contents"
                    }
                );
            }

            /// <summary>
            /// Binds the delete Ajax method to this row's project id and package id, which are
            /// passed back to it as arguments.
            /// </summary>
            protected virtual ActionHandlerDirective BuildDeleteActionHandler()
            {
                return ActionHandlerDirective.Create<int, string>(DeleteProjectPackage, this.ProjectId, this.PackageId);
            }

            /// <summary>
            /// Marked for Ajax calls and requiring the Projects_EditProject task; it removes the
            /// package from the project through a stored procedure.
            /// </summary>
            [AjaxMethod]
            [SecuredTaskRequired(SecuredTask.Projects_EditProject)]
            private static void DeleteProjectPackage(int prj, string pkg)
            {
                StoredProcs.Projects_DeleteProjectPackage(prj, pkg).Execute();
            }
        }

        /// <summary>
        /// Row for a package in a release; it adds the release number and the pinned version to the
        /// project row.
        /// </summary>
        private class ReleasePackageLi : ProjectPackageLi
        {
            public string ReleaseNumber { get; private set; }
            public string PackageVersion { get; private set; }

            public ReleasePackageLi(int projectId, string releaseNumber, string packageId, string packageVersion, IEnumerable<string> targets, string feedName)
                : base(projectId, packageId, targets, feedName)
            {
                this.ReleaseNumber = releaseNumber;
                this.PackageVersion = packageVersion;
            }

            /// <summary>
            /// For example, package Foo at version 1.2 shows as Foo 1.2.
            /// </summary>
            protected override string BuildStepName()
            {
                return this.PackageId + " " + this.PackageVersion;
            }
            protected override string BuildEditUrl()
            {
                return UpdateReleasePackagePage.BuildUrl(this.ProjectId, this.ReleaseNumber, this.PackageId);
            }
            /// <summary>
            /// Passes project id, release number and package id, so the delete applies to one
            /// package in one release.
            /// </summary>
            protected override ActionHandlerDirective BuildDeleteActionHandler()
            {
                return ActionHandlerDirective.Create<int, string, string>(DeleteReleasePackage, this.ProjectId, this.ReleaseNumber, this.PackageId);
            }

            /// <summary>
            /// This method requires Projects_EditRelease, while the project row's delete requires
            /// Projects_EditProject.
            /// </summary>
            [AjaxMethod]
            [SecuredTaskRequired(SecuredTask.Projects_EditRelease)]
            private static void DeleteReleasePackage(int projid, string relno, string pkgid)
            {
                StoredProcs.Releases_DeleteReleasePackage(projid, relno, pkgid).Execute();
            }
        }
    }
}

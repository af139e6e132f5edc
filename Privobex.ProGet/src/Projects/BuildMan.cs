/*
 * Moves a project build into a stage, then sets status "U" on the project's other builds in that
 * stage that have status "A". Which of those builds get the new status depends on the stage's
 * archive behavior. The promoted build is excluded by id, so it is never chosen. Issue analysis of
 * the promoted build runs last, and only if the stage enables it.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Privobex.ProGet.Data.Tables;
using Privobex.Serialization;

namespace Privobex.ProGet.Projects;

public static class BuildMan
{
    public static IList<ProjectBuildStages> GetStages()
        => Data.DB.Projects_GetBuildStages();

    public static async Task PromoteBuildAsync(ProjectBuilds_Extended build, ProjectBuildStages targetStage, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(build);
        ArgumentNullException.ThrowIfNull(targetStage);

        Data.DB.Projects_PromoteBuild(build.ProjectBuild_Id, targetStage.ProjectBuildStage_Name);

        var allBuilds = Data.DB.Projects_GetBuilds(build.Project_Id, null, null, null, null)
            .Where(b => b.ProjectBuild_Id != build.ProjectBuild_Id && b.BuildStatus_Code == "A" && b.ProjectBuildStage_Name == targetStage.ProjectBuildStage_Name)
            .ToList();

        // Read once so every age comparison uses the same instant.
        var now = DateTime.UtcNow;

        // With ArchiveByCount and a keep count of 2, five matching builds sorted newest first lose
        // the two newest, so the three oldest are chosen. A null count or day limit becomes 0, and
        // a null behavior chooses none.
        IEnumerable<ProjectBuilds_Extended> targetedBuilds = targetStage.Configuration.ArchiveBehavior switch
        {
            BuildStageArchiveBehavior.ArchiveSameRelease => allBuilds.Where(b => string.Equals(b.Release_Number, build.Release_Number, StringComparison.OrdinalIgnoreCase)),
            BuildStageArchiveBehavior.ArchiveByCount => allBuilds.OrderByDescending(b => b.Created_Date).Skip(targetStage.Configuration.ArchiveKeepCount.GetValueOrDefault()),
            BuildStageArchiveBehavior.ArchiveByDays => allBuilds.Where(b => (now - b.Created_Date).TotalDays >= targetStage.Configuration.ArchiveBuildDays.GetValueOrDefault()),
            _ => Enumerable.Empty<ProjectBuilds_Extended>()
        };

        foreach (var target in targetedBuilds)
        {
            Data.DB.Projects_SetBuildStatus(target.ProjectBuild_Id, "U");
        }

        if (targetStage.Configuration.CreateIssues)
        {
            await ProjectBuildAnalyzer.AnalyzeBuildAsync(build.ProjectBuild_Id, cancellationToken);
        }
    }
}

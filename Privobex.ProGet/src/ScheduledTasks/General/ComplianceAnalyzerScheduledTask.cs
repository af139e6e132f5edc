/*
 * Runs the compliance analyzer over the active builds returned by the database, and skips entirely
 * on free, edge-node or invalid licenses. Editions other than Enterprise analyze only the first
 * 1000 builds in the order returned and mark the rest inconclusive. Each build's stage decides
 * whether analysis may create issues, and only error-level analyzer messages reach this task's
 * log.
 */
#nullable disable
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Privobex.Diagnostics;
using Privobex.ProGet.Data;
using Privobex.ProGet.Data.Tables;
using Privobex.ProGet.Licensing;
using Privobex.ProGet.Projects;

namespace Privobex.ProGet.ScheduledTasks.General;

[ScheduledTaskProperties(
    "PackageAnalyzer",
    "Scans builds and projects for compliance against policy rules.",
    "0 0 2 * * ?",
    ScheduledTaskScope.System
)]
public sealed class ComplianceAnalyzerScheduledTask : ScheduledTaskBase
{
    public override async Task ExecuteAsync(ScheduledTaskContext context)
    {
        if (LicensingInformation.IsFreeEditionEdgeNodeOrInvalid)
        {
            Privobex.Diagnostics.LogSink.LogInformation((Privobex.Diagnostics.ILogSink)this, "Automatic Project Build Analysis is not supported in ProGet Free edition, skipping.");
            return;
        }

        using ProjectBuildAnalyzer buildAnalyzer = new ProjectBuildAnalyzer(true);
        buildAnalyzer.MessageLogged += (s, e) =>
        {
            if (e.Level == MessageLevel.Error)
                this.Log(e);
        };

        IList<ProjectBuilds_Extended> builds = DB.Projects_GetBuilds();
        IList<ProjectBuildStages> stages = BuildMan.GetStages();
        bool limitBuilds = !LicensingInformation.IsEnterpriseEdition;

        // The count includes any builds beyond the 1000 limit.
        Privobex.Diagnostics.LogSink.LogDebug((Privobex.Diagnostics.ILogSink)this, $"Analyzing {builds.Count} active builds...");
        int num = 0;

        foreach (var build in limitBuilds ? builds.Take(1000) : builds)
        {
            // Stage names match case-insensitively, and a build whose stage isn't found gets null
            // here.
            ProjectBuildStages projectBuildStage = stages.FirstOrDefault(s => s.ProjectBuildStage_Name.Equals(build.ProjectBuildStage_Name, StringComparison.OrdinalIgnoreCase));
            // CreateIssues must be explicitly true; a missing stage, null configuration or null
            // value all count as false.
            await buildAnalyzer.AnalyzeAsync(build.ProjectBuild_Id, dispatchNotifications: true, createIssues: projectBuildStage?.Configuration?.CreateIssues == true, context.CancellationToken);
            ++num;
            // Logs progress every 100 builds, for example after the 100th and the 200th.
            if (num % 100 == 0)
                LogSink.LogDebug((Privobex.Diagnostics.ILogSink)this, $"{num} builds analyzed...");
            // Cancellation is checked only after a build finishes, and returning here also skips
            // the inconclusive marking and the completion message.
            if (context.CancellationToken.IsCancellationRequested)
                return;
        }

        if (limitBuilds && builds.Count > 1000)
        {
            Privobex.Diagnostics.LogSink.LogWarning((Privobex.Diagnostics.ILogSink)this, "ProGet Basic only supports 1000 active builds. Marking remaining as inconclusive.");
            // Skip(1000) picks exactly the builds that Take(1000) left out above, since both walk
            // the same list.
            foreach (var build in builds.Skip(1000))
                buildAnalyzer.SetInconclusiveDueToLicenses(build.ProjectBuild_Id);
        }

        Privobex.Diagnostics.LogSink.LogInformation((Privobex.Diagnostics.ILogSink)this, "Build analysis complete.");
    }
}

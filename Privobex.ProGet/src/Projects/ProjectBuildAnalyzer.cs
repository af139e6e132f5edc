/*
 * Analyzes every package of a project build against the project's policies, then records a result
 * code for each package and one overall result for the build. For each package, AnalyzeAsync takes
 * licenses from the ProGet feed the package was seen in, or else from remote metadata, or else
 * from its package URL. It also collects vulnerabilities and hands everything to PolicyMan.
 * Results are written to the database one at a time, or, when Postgres is enabled, queued and sent
 * as one batched UPDATE at the end of the call. Feeds, licenses and package metadata stay cached
 * in dictionaries for the instance's lifetime, and Dispose releases the cached feeds plus the
 * Postgres command and connection.
 */
using System.Data;
using Privobex.Diagnostics;
using static Privobex.ProGet.Data.DB;
using Privobex.ProGet.Data.Domains;
using Privobex.ProGet.Data.Tables;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Licenses;
using Privobex.ProGet.Licensing;
using Privobex.ProGet.Notifiers;
using Privobex.ProGet.Policies;
using Privobex.ProGet.RMetadata;
using Privobex.ProGet.Vulnerabilities;
using Npgsql;
using NpgsqlTypes;
using static Privobex.ProGet.Data.PackageVersionIdExtensions;
using static Privobex.ProGet.Licenses.LicenseMan;
using static Privobex.ProGet.Policies.PolicyMan;
using Privobex.ProGet.Data;

namespace Privobex.ProGet.Projects;

public sealed class ProjectBuildAnalyzer : ILogSink, IDisposable
{
  /// <summary>
  /// When true, all vulnerability assessments are read from the database once into
  /// cachedAssessments and attached to each vulnerability in memory, instead of per-vulnerability
  /// reads.
  /// </summary>
  private bool multiBuildAnalysis;
  /// <summary>
  /// Feeds opened by GetFeed, keyed by feed id; the analyzer owns them and disposes them in
  /// Dispose.
  /// </summary>
  private readonly Dictionary<int, IPackageFeed> feeds = [];
  /// <summary>
  /// Licenses keyed by package version id; filled only on the feed path, so a version seen again
  /// skips license detection and the database write.
  /// </summary>
  private readonly Dictionary<int, FoundLicense[]> packageLicenses = [];
  /// <summary>
  /// Null results are cached too, so a package missing from a feed is looked up only once.
  /// </summary>
  private readonly Dictionary<FeedPackageKey, IPackageMetadata?> feedPackages = [];
  /// <summary>
  /// Used only when usePostgres is set; FlushPendingAnalysesAsync sends these and then empties the
  /// list.
  /// </summary>
  private readonly List<PackageAnalysisResult> pendingResults = [];
  /// <summary>
  /// Loaded on the first vulnerability found in multi-build mode and never refreshed for the rest
  /// of the instance's life.
  /// </summary>
  private IReadOnlyList<PgvdAssessments_Extended>? cachedAssessments;

  // Fields below here are only initialized when using Postgres for high-speed updates
  private NpgsqlConnection? nconn;
  /// <summary>
  /// Created and prepared on the first flush, then reused with new parameter values on later
  /// flushes.
  /// </summary>
  private NpgsqlCommand? flushAnalCommand;
  private readonly bool usePostgres;
  private bool disposed;

  public ProjectBuildAnalyzer(bool multiBuildAnalysis = false)
  {
    this.multiBuildAnalysis = multiBuildAnalysis;
    // Read once here, so a configuration change does not affect an existing analyzer.
    this.usePostgres = SharedConfig.PostgresEnabled;
  }

  public event EventHandler<LogMessageEventArgs>? MessageLogged;

  /// <summary>
  /// Analyzes one build without issues or notifications, disposing the analyzer and its cached
  /// feeds afterward.
  /// </summary>
  public static async Task AnalyzeBuildAsync(int buildId, CancellationToken cancellationToken = default)
  {
    using var analyzer = new ProjectBuildAnalyzer();

    await analyzer.AnalyzeAsync(buildId, cancellationToken: cancellationToken);
  }
  /// <summary>
  /// The build result starts at "C" and is replaced by any package result that
  /// PackageAnalysisResults.Comparer ranks higher. An exception while analyzing a package records
  /// "E" for that package and sets the build result to "E".
  /// </summary>
  public async Task AnalyzeAsync(int buildId, bool dispatchNotifications = false, bool createIssues = false, CancellationToken cancellationToken = default)
  {
    var buildInfo = DB.Projects_GetBuildInfo(buildId);
    if (buildInfo.ProjectBuilds_Extended == null)
      throw new ArgumentException("Invalid build id.");

    IReadOnlyList<Policy> policies = PolicyMan.GetProjectPolicies(buildInfo.ProjectBuilds_Extended.ProjectBuild_Id);
    // Outside Enterprise edition, only global policies are kept; the warning is logged only when a
    // non-global policy was actually dropped.
    if (!LicensingInformation.IsEnterpriseEdition && policies.Any(p => !p.IsGlobal()))
    {
      this.LogWarning("Only the Global policy is used for projects in ProGet Basic edition.");
      List<Policy> values = [];
      values.AddRange(policies.Where(p => p.IsGlobal()));
      policies = values;
    }

    // Baseline result for the build, and the final result if the build has no packages.
    string buildResults = "C";
    // A set, so a vulnerability shared by several packages counts once in Vulnerability_Count.
    HashSet<int> buildVulns = [];

    foreach (var packageInfo in buildInfo.ProjectBuildPackages_Extended)
    {
      var packageVersionId = packageInfo.GetPUrl();

      IPackageFeed? feed = null;
      FoundLicense[]? licenses = null;
      IPackageMetadata? package = null;
      RemotePackageMetadata? rMetadata = null;
      bool vulnsEnabled = true;

      // Use reported licenses first, keeping in mind any issues that might be taking place due to the package being uploaded from a build tool rather than stored in a ProGet feed.
      var matchingPackage = buildInfo.ProjectBuildPackages_Feeds.FirstOrDefault(
        f => f.PackageName_Id == packageInfo.PackageName_Id && f.Package_Version == packageInfo.Package_Version
      );

      // A matching feed row means the package was found in a ProGet feed, so licenses and
      // vulnerability settings come from that feed.
      if (matchingPackage != null)
      {
        feed = GetFeed(matchingPackage.Feed_Id.GetValueOrDefault());
        // Vulnerabilities are collected only if the feed type supports them and the feed has
        // scanning turned on; otherwise vulns stays null below.
        vulnsEnabled = feed.TypeInfo.SupportsVulnerabilities && feed.FeedConfig.FeedFeatures.HasFlag(FeedFeatures.VulnerabilityScanning);

        // Null licenses, unlike an empty array, is what reaches the policy when license detection
        // is off for this feed.
        if (!feed.TypeInfo.SupportsLicenses || !feed.FeedConfig.FeedFeatures.HasFlag(FeedFeatures.LicenseDetection))
          licenses = null;

        // Find and cache license data if we have not already retrieved it
        else if (!this.packageLicenses.TryGetValue(packageVersionId.Id!.Value, out licenses))
        {
          package = await GetPackageAsync(feed, packageVersionId.Name, packageVersionId.Version, cancellationToken);
          // Should always be the case, but internal code may set the reported feed to a non-feed
          if (package != null)
          {
            // The feed's file reader is passed so license detection can read files inside the
            // package.
            licenses = await LicenseMan.FindLicensesAsync(package, feed.GetFileWithinPackageAsync, cancellationToken).ToArrayAsync(cancellationToken);

            this.LogDebug($"Found {licenses.Length} licenses on {package.PUrl}: {string.Join(',', licenses.Select(l => l.Definition.Code))}");

            // Licenses are stored in the database before caching, so the record exists even if a
            // later step throws.
            await DB.Packages_RecordPackageLicensesAsync(packageInfo.PackageVersion_Id, licenses);
            this.packageLicenses[packageVersionId.Id!.Value] = licenses;
          }
        }
      }

      // Fall back to attempt to retrieve Remote Metadata or parse from PURL (only enterprise)
      else if ((rMetadata = await RMetadataMan.GetRMetadataAsync(packageVersionId, this)) != null)
      {
        // Licenses come from the license field of the remote metadata, and they are recorded in
        // the database whatever the edition.
        licenses = await LicenseMan.FindLicensesAsync(packageVersionId, rMetadata.License, cancellationToken).ToArrayAsync(cancellationToken);
        await DB.Packages_RecordPackageLicensesAsync(packageInfo.PackageVersion_Id, licenses);

        // In Basic edition the remote metadata is only logged; clearing rMetadata sends this
        // package down the PURL analysis branch below.
        if (!LicensingInformation.IsEnterpriseEdition)
        {
          this.LogDebug("Remote Metadata was successfully retrieved for this package");
          if (rMetadata.Deprecated == true)
            this.LogDebug(" * Package is deprecated: " + rMetadata.DeprecatedReason);

          if (rMetadata.Listed == false)
            this.LogDebug(" * Package is unlisted");

          if (licenses.Length > 0)
            this.LogDebug(" * Licenses: " + string.Join(',', licenses.Select(l => l.Definition.Code)));

          this.LogInformation("However, ProGet Basic edition does not support remote metadata, so this will not be used during analysis.");

          rMetadata = null;
          licenses = LicenseFromPurl(packageVersionId);
        }
      }
      else
      {
        // Attempt to parse licenses from the PackageURL
        licenses = LicenseFromPurl(packageVersionId);
      }

      // Null means scanning is off for this package's feed; an empty list means scanning ran and
      // found nothing.
      List<ProGetVulnerability>? vulns;
      if (vulnsEnabled)
      {
        vulns = [];
        foreach (var pgvd in VulnerabilityMan.EnumerateVulnerabilitiesForPackageVersion(packageVersionId))
        {
          // Records that are already ProGetVulnerability are linked to this package version. Other
          // records are assessed first and reloaded by PgvdId. If the reload is not a
          // ProGetVulnerability, it is skipped.
          var pgvuln = pgvd as ProGetVulnerability;
          if (pgvuln != null)
          {
            DB.PgvdVulnerabilities_SetPackageVersion(pgvuln.VulnerabilityId, packageInfo.PackageVersion_Id);
          }
          else
          {
            VulnerabilityMan.AssessPackageVersionVulnerabilities(packageVersionId, [pgvd]);
            pgvuln = VulnerabilityMan.GetVulnerability(pgvd.PgvdId) as ProGetVulnerability;
          }

          if (pgvuln != null)
          {
            // In multi-build mode the cached assessments replace those on the vulnerability. Each
            // vulnerability scans the whole cached list for its id.
            if (this.multiBuildAnalysis)
            {
              // If we're multi-build analyzing, cache assessment details so we don't hit the DB over and over (In this method, only updates need to happen in loop, the reads must be batched)
              if (cachedAssessments == null)
              {
                this.LogDebug("Caching all assessments...");
                cachedAssessments = DB.PgvdAssessments_GetAssessments().AsReadOnly();
              }

              pgvuln = pgvuln.WithAssessments(
                cachedAssessments.Where(ass => ass.Vulnerability_Id == pgvuln.VulnerabilityId).Select(ass => new ProGetAssessment(ass))
              );
            }

            vulns.Add(pgvuln);

            buildVulns.Add(pgvuln.VulnerabilityId);
          }

        }
      }
      else
      {
        vulns = null;
      }

      // Kept as a delegate so the latest-patch lookup runs only when PolicyMan calls it; the
      // lambdas capture feed, package and packageVersionId.
      Func<PackageVersion?>? latestPatchVersionGetter = null;
      if (package != null && feed != null)
      {
        // A package with an origin URL came from a remote source, so its latest patch version is
        // looked up through remote metadata rather than the local feed.
        if (!string.IsNullOrEmpty(package.OriginUrl))
        {
          // Use remote metadata we have already downloaded
          latestPatchVersionGetter = () => RMetadataMan.GetLatestPatchVersion(package, this);
        }
        else
        {
          latestPatchVersionGetter = () => feed.GetLatestPatchVersion(package.PUrl!);
        }
      }
      else if (rMetadata != null)
      {
        // A package known only through remote metadata uses the package URL for the lookup; with
        // neither, the getter stays null.
        latestPatchVersionGetter = () => RMetadataMan.GetLatestPatchVersion(packageVersionId, this);
      }

      this.LogDebug($"Analyzing compliance for {packageVersionId.Name.ToReadableName()} {packageVersionId.Version}...");
      try
      {
        // Branch order matters: a null package with remote metadata is checked before the plain
        // null case, which falls back to analysis by package URL.
        var result = package switch
        {
          null when rMetadata != null => PolicyMan.AnalyzeRemoteMetadata(policies, packageVersionId, rMetadata, licenses, vulns, buildInfo.ProjectBuilds_Extended.Project_Id, latestPatchVersionGetter, this),
          null => PolicyMan.AnalyzePurl(policies, packageVersionId, licenses, vulns, buildInfo.ProjectBuilds_Extended.Project_Id, latestPatchVersionGetter, this),
          _ => PolicyMan.AnalyzePackage(policies, package, licenses, vulns, buildInfo.ProjectBuilds_Extended.Project_Id, latestPatchVersionGetter, this)
        };

        var resultCode = result.ResultCode;
        var resultDetails = result.ResultDetails;
        this.LogInformation($"{packageVersionId.Name.ToReadableName()} {packageVersionId.Version} is {PackageAnalysisResults.GetName(resultCode)} {resultDetails}");
        // Depending on usePostgres, this either writes now or queues the result for
        // FlushPendingAnalysesAsync.
        this.SetPackageAnalysis(buildInfo.ProjectBuilds_Extended.ProjectBuild_Id, packageInfo.PackageVersion_Id, resultCode, resultDetails);

        if (PackageAnalysisResults.Comparer.Compare(resultCode, buildResults) > 0)
          buildResults = resultCode;
      }
      catch (Exception ex)
      {
        // Only the message is kept; the package is marked "E" with the message as its detail.
        this.LogError("Error during analysis: " + ex.Message);
        this.SetPackageAnalysis(buildInfo.ProjectBuilds_Extended.ProjectBuild_Id, packageInfo.PackageVersion_Id, "E", ex.Message);
        buildResults = "E";
      }
    }

    // Queued package results are written before the build summary is saved; without Postgres or
    // with nothing queued this returns at once.
    await this.FlushPendingAnalysesAsync(cancellationToken);

    var build = buildInfo.ProjectBuilds_Extended;
    // Rewrites the build with its existing fields plus the new analysis date, result code and
    // vulnerability count.
    await DB.Projects_CreateOrUpdateBuildAsync(
      Project_Id: build.Project_Id,
      Release_Number: build.Release_Number,
      Build_Number: build.Build_Number,
      ProjectBuildStage_Name: build.ProjectBuildStage_Name,
      BuildStatus_Code: build.BuildStatus_Code,
      ProjectBuild_Configuration: build.ProjectBuild_Configuration,
      LastAnalyzed_Date: DateTime.UtcNow,
      LastAnalyzed_Result_Code: buildResults,
      Vulnerability_Count: buildVulns.Count,
      ProjectBuild_Id: build.ProjectBuild_Id
    );

    if (createIssues)
    {
      this.LogDebug("Creating issues for build...");
      // Issues are skipped in Free edition, on edge nodes and with invalid licensing; the warning
      // goes only to this analyzer's log.
      if (LicensingInformation.IsFreeEditionEdgeNodeOrInvalid)
      {
        this.LogWarning("Issues are not supported in ProGet Free Edition.");
      }
      else
      {
        var addedIssues = DB.Projects_UpdateIssuesForBuild(build.ProjectBuild_Id);

        this.LogDebug($"{addedIssues.Count} issues found.");
        // A notification is sent only when asked for and when updating issues returned at least
        // one issue.
        if (dispatchNotifications && addedIssues.Count > 0)
        {
          this.LogDebug("Dispatching notification...");
          await NotifierMan.DispatchNotificationsAsync(new BuildActivity(build, addedIssues));
        }
      }
    }
  }

  /// <summary>
  /// Marks every package of the build and the build itself as "I" without analyzing anything.
  /// Writes go straight to the database, even when Postgres batching is on, and the build keeps its
  /// previous vulnerability count.
  /// </summary>
  public void SetInconclusiveDueToLicenses(int buildId)
  {
    var buildInfo = DB.Projects_GetBuildInfo(buildId);
    if (buildInfo.ProjectBuilds_Extended == null)
      throw new ArgumentException("Invalid build id.");

    foreach (var pbp in buildInfo.ProjectBuildPackages_Extended)
      DB.Projects_SetPackageAnalysis(buildInfo.ProjectBuilds_Extended.ProjectBuild_Id, pbp.PackageVersion_Id, "I", "ProGet Basic supports only up to 1000 active builds");

    var build = buildInfo.ProjectBuilds_Extended;

    DB.Projects_CreateOrUpdateBuild(
      Project_Id: build.Project_Id,
      Release_Number: build.Release_Number,
      Build_Number: build.Build_Number,
      ProjectBuildStage_Name: build.ProjectBuildStage_Name,
      BuildStatus_Code: build.BuildStatus_Code,
      ProjectBuild_Configuration: build.ProjectBuild_Configuration,
      LastAnalyzed_Date: DateTime.UtcNow,
      LastAnalyzed_Result_Code: "I",
      Vulnerability_Count: build.Vulnerability_Count,
      ProjectBuild_Id: build.ProjectBuild_Id
    );
  }

  /// <summary>
  /// Forwards every log call to MessageLogged; with no subscriber the message is dropped.
  /// </summary>
  void ILogSink.Log(IMessage message) => this.MessageLogged?.Invoke(this, new LogMessageEventArgs(message.Level, message.Message, message.Category, message.Details, message.ContextData));

  /// <summary>
  /// Safe to call twice because of the disposed flag; the command is disposed before the connection
  /// it uses.
  /// </summary>
  public void Dispose()
  {
    if (this.disposed)
      return;

    this.flushAnalCommand?.Dispose();
    this.nconn?.Dispose();
    foreach (var feed in this.feeds.Values)
      feed.Dispose();

    this.disposed = true;
  }

  private void SetPackageAnalysis(int projectBuildId, int packageVersionId, string resultCode, string? detail = null)
  {
    if (this.usePostgres)
    {
      this.pendingResults.Add(new PackageAnalysisResult(projectBuildId, packageVersionId, resultCode, detail));
    }
    else
    {
      DB.Projects_SetPackageAnalysis(projectBuildId, packageVersionId, resultCode, detail);
    }
  }
  /// <summary>
  /// Opens the connection and prepares the command only on first use, then sends all queued results
  /// in one statement. The build id is taken from the first queued result and applied to the whole
  /// batch, which holds because AnalyzeAsync flushes at the end of each build. For example, three
  /// queued results for build 42 become three-element arrays that unnest turns into three rows,
  /// each matched on build 42 and its package version id.
  /// </summary>
  private async Task FlushPendingAnalysesAsync(CancellationToken cancellationToken)
  {
    if (!this.usePostgres || this.pendingResults.Count == 0)
      return;

    if (this.nconn is null)
    {
      this.nconn = new NpgsqlConnection(SharedConfig.PostgresConnectionString);
      await this.nconn.OpenAsync(cancellationToken);
    }

    if (this.flushAnalCommand == null)
    {
      this.flushAnalCommand = new NpgsqlCommand(
        /*lang=sql*/
        """
        UPDATE "ProjectBuildPackages" AS pbp
          SET "Result_Code"   = v."Result_Code",
              "Detail_Text"   = v."Detail_Text",
              "Analysis_Date" = CURRENT_TIMESTAMP
         FROM unnest(
                  $2,
                  $3,
                  $4
              ) AS v(
                  "PackageVersion_Id",
                  "Result_Code",
                  "Detail_Text"
              )
        WHERE pbp."ProjectBuild_Id"   = $1
          AND pbp."PackageVersion_Id" = v."PackageVersion_Id";
        """,
        this.nconn
      );

      this.flushAnalCommand.Parameters.Add(new NpgsqlParameter<int>());   // $1 ProjectBuild_Id
      // Typed array parameters let Postgres know the element types of the arrays passed to unnest.
      this.flushAnalCommand.Parameters.Add(new NpgsqlParameter(null, NpgsqlDbType.Integer | NpgsqlDbType.Array));// $2 PackageVersion_Ids
      this.flushAnalCommand.Parameters.Add(new NpgsqlParameter(null, NpgsqlDbType.Text | NpgsqlDbType.Array));   // $3 Result_Codes
      this.flushAnalCommand.Parameters.Add(new NpgsqlParameter(null, NpgsqlDbType.Text | NpgsqlDbType.Array));   // $4 Detail_Texts

      await this.flushAnalCommand.PrepareAsync(cancellationToken);
    }

    var buildId = this.pendingResults[0].ProjectBuildId;

    ((NpgsqlParameter<int>)this.flushAnalCommand.Parameters[0]).TypedValue = buildId;
    this.flushAnalCommand.Parameters[1].NpgsqlValue = this.pendingResults.Select(r => r.PackageVersionId).ToArray();
    this.flushAnalCommand.Parameters[2].NpgsqlValue = this.pendingResults.Select(r => r.ResultCode).ToArray();
    // Details are cut to 1000 characters; null details stay null.
    this.flushAnalCommand.Parameters[3].NpgsqlValue = this.pendingResults.Select(r => r.Detail?.Truncate(1000)).ToArray();

    await this.flushAnalCommand.ExecuteNonQueryAsync(cancellationToken);
    // The queue is cleared only after the UPDATE succeeds, so a failed flush leaves the results
    // queued.
    this.pendingResults.Clear();
  }

  /// <summary>
  /// Returns zero or one license, depending on whether the package URL yields one.
  /// </summary>
  private static FoundLicense[] LicenseFromPurl(PackageVersionId purl)
  {
    var license = LicenseMan.FindLicenseFromPurl(purl);
    return license != null ? [license] : [];
  }

  /// <summary>
  /// Feeds are cached per id. A feed that is not a package feed is disposed before the throw and
  /// never cached.
  /// </summary>
  private IPackageFeed GetFeed(int feedId)
  {
    if (this.feeds.TryGetValue(feedId, out var feed))
      return feed;

    var f = Feed.GetFeed(feedId);
    if (f is not IPackageFeed pf)
    {
      f.Dispose();
      throw new InvalidOperationException($"Feed (id={feedId}) is not a package feed.");
    }

    this.feeds[feedId] = pf;
    return pf;
  }
  private async ValueTask<IPackageMetadata?> GetPackageAsync(IPackageFeed feed, PackageNameId nameId, string packageVersion, CancellationToken cancellationToken)
  {
    // A name with no id is keyed as 0.
    var key = new FeedPackageKey(feed.FeedId, nameId.Id ?? 0, packageVersion);
    if (!this.feedPackages.TryGetValue(key, out var package))
    {
      package = await feed.GetPackagesAsync(nameId, packageVersion, false, cancellationToken).FirstOrDefaultAsync(cancellationToken);
      this.feedPackages[key] = package;
    }

    return package;
  }
  /// <summary>
  /// Value-equality key for feedPackages: the same feed, name id and version hit the same entry.
  /// </summary>
  private readonly record struct FeedPackageKey(int FeedId, int PackageNameId, string PackageVersion);
  private sealed record PackageIssue(string TypeCode, int PackageVersionId, int? LicenseId = null, int? VulnerabilityId = null);
  /// <summary>
  /// One queued package result; the batch flush uses the ProjectBuildId of the first entry.
  /// </summary>
  private sealed record PackageAnalysisResult(int ProjectBuildId, int PackageVersionId, string ResultCode, string? Detail);
  /// <summary>
  /// Notification payload pairing the build with its new issues; it has no feed, so FeedId is null.
  /// </summary>
  private sealed class BuildActivity(ProjectBuilds_Extended build, IList<ProjectIssues_Extended> issues) : IBuildActivity
  {
    ProjectBuilds_Extended IBuildActivity.Build => build;
    IList<ProjectIssues_Extended> IBuildActivity.Issues => issues;
    FeedId? IActivity.FeedId => null;
  }
}

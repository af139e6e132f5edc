using Privobex.Data;
using Privobex.ProGet.Data.Tables;
using TableTypes = Privobex.ProGet.Data.TableTypes;
#nullable enable

namespace Privobex.ProGet.Data;

partial class DB
{
    /// <summary>
    /// Retrieves all the vulnerabilities including details such as risk categories, external sources, and related package versions.
    /// </summary>
    public static IList<Tables.PgvdVulnerabilities_Extended> PgvdVulnerabilities_GetAllVulnerabilities()
        => Context.Default.PgvdVulnerabilities_GetAllVulnerabilities().ToList();

    /// <summary>
    /// Async counterpart of PgvdVulnerabilities_GetAllVulnerabilities, returned without a ToList
    /// copy.
    /// </summary>
    public static Task<IList<Tables.PgvdVulnerabilities_Extended>> PgvdVulnerabilities_GetAllVulnerabilitiesAsync()
        => Context.Default.PgvdVulnerabilities_GetAllVulnerabilitiesAsync();

    /// <param name="ProjectBuild_Id">Build id to load vulnerabilities from</param>
    public static IList<Tables.PgvdVulnerabilities_Extended> PgvdVulnerabilities_GetBuildVulnerabilities(int? ProjectBuild_Id)
        => Context.Default.PgvdVulnerabilities_GetBuildVulnerabilities(ProjectBuild_Id).ToList();

    /// <summary>
    /// Async counterpart of PgvdVulnerabilities_GetBuildVulnerabilities, keyed by ProjectBuild_Id.
    /// </summary>
    public static Task<IList<Tables.PgvdVulnerabilities_Extended>> PgvdVulnerabilities_GetBuildVulnerabilitiesAsync(int? ProjectBuild_Id)
        => Context.Default.PgvdVulnerabilities_GetBuildVulnerabilitiesAsync(ProjectBuild_Id);

    /// <param name="PgvdId_Text">Internal PGVD1 Id. Format it's XXX-12345 where X are alphabet characters either uppercase or lowercase unless there are multiple versions.</param>
    public static Tables.PgvdVulnerabilities_Extended PgvdVulnerabilities_GetOrCreateVulnerability(string? PgvdId_Text)
        => Context.Default.PgvdVulnerabilities_GetOrCreateVulnerability(PgvdId_Text);

    /// <summary>
    /// Async counterpart of the get-or-create call. The return type is not nullable, unlike the
    /// lookups in Projects.
    /// </summary>
    public static Task<Tables.PgvdVulnerabilities_Extended> PgvdVulnerabilities_GetOrCreateVulnerabilityAsync(string? PgvdId_Text)
        => Context.Default.PgvdVulnerabilities_GetOrCreateVulnerabilityAsync(PgvdId_Text);

    /// <param name="Vulnerability_Id">Internal PGVD1 Id.</param>
    /// <param name="PgvdId_Text">Format it's XXX-12345 where X are alphabet characters either uppercase or lowercase unless there are multiple versions.</param>
    public static Tables.PgvdVulnerabilities_Extended PgvdVulnerabilities_GetVulnerability(int? Vulnerability_Id = null, string? PgvdId_Text = null)
        => Context.Default.PgvdVulnerabilities_GetVulnerability(Vulnerability_Id, PgvdId_Text);

    /// <summary>
    /// Both arguments are optional, so the vulnerability can be looked up by Vulnerability_Id or by
    /// PgvdId_Text. The return type is declared non-nullable.
    /// </summary>
    public static Task<Tables.PgvdVulnerabilities_Extended> PgvdVulnerabilities_GetVulnerabilityAsync(int? Vulnerability_Id = null, string? PgvdId_Text = null)
        => Context.Default.PgvdVulnerabilities_GetVulnerabilityAsync(Vulnerability_Id, PgvdId_Text);

    /// <summary>
    /// Links a vulnerability to a package version by internal ids. Both are nullable ints and are
    /// forwarded unchanged.
    /// </summary>
    public static void PgvdVulnerabilities_SetPackageVersion(int? Vulnerability_Id, int? PackageVersion_Id)
        => Context.Default.PgvdVulnerabilities_SetPackageVersion(Vulnerability_Id, PackageVersion_Id);

    /// <summary>
    /// Async counterpart of PgvdVulnerabilities_SetPackageVersion.
    /// </summary>
    public static Task PgvdVulnerabilities_SetPackageVersionAsync(int? Vulnerability_Id, int? PackageVersion_Id)
        => Context.Default.PgvdVulnerabilities_SetPackageVersionAsync(Vulnerability_Id, PackageVersion_Id);

    /// <param name="PgvdId_Text">Format it's XXX-12345 where X are alphabet characters either uppercase or lowercase unless there are multiple versions.</param>
    public static void PgvdVulnerabilities_UpdateVulnerability(string? PgvdId_Text, string? PackageVersionIds_Csv = null, int? GlobalPvrs_Category = null)
        => Context.Default.PgvdVulnerabilities_UpdateVulnerability(PgvdId_Text, PackageVersionIds_Csv, GlobalPvrs_Category);

    /// <summary>
    /// Async counterpart of PgvdVulnerabilities_UpdateVulnerability. PackageVersionIds_Csv and
    /// GlobalPvrs_Category are optional.
    /// </summary>
    public static Task PgvdVulnerabilities_UpdateVulnerabilityAsync(string? PgvdId_Text, string? PackageVersionIds_Csv = null, int? GlobalPvrs_Category = null)
        => Context.Default.PgvdVulnerabilities_UpdateVulnerabilityAsync(PgvdId_Text, PackageVersionIds_Csv, GlobalPvrs_Category);
}

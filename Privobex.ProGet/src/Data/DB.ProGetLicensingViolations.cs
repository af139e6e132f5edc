using Privobex.Data;
using Privobex.ProGet.Data.Tables;
using TableTypes = Privobex.ProGet.Data.TableTypes;

namespace Privobex.ProGet.Data;

partial class DB
{
    /// <summary>
    /// Takes no filter, so the call applies to every recorded violation.
    /// </summary>
    public static void ProGetLicensingViolations_DeleteAllViolations()
        => Context.Default.ProGetLicensingViolations_DeleteAllViolations();

    /// <summary>
    /// Async counterpart of ProGetLicensingViolations_DeleteAllViolations; it also has no filter.
    /// </summary>
    public static Task ProGetLicensingViolations_DeleteAllViolationsAsync()
        => Context.Default.ProGetLicensingViolations_DeleteAllViolationsAsync();

    /// <summary>
    /// Get connector violations. Used only by the system, the connectors are server-level configs which are not available to users.
    /// </summary>
    /// <param name="Feed_Id">Only show violations for the specified feed</param>
    /// <param name="Violation_Count">Number of records to return. If not specified, uses the server-level config Privobex.ProGet.ConnectorViolationLimit which defaults to 100.</param>
    public static IList<Tables.ProGetLicensingViolations_Extended> ProGetLicensingViolations_GetViolations(int? Feed_Id = null, int? Violation_Count = null)
        => Context.Default.ProGetLicensingViolations_GetViolations(Feed_Id, Violation_Count).ToList();

    /// <summary>
    /// Async counterpart of ProGetLicensingViolations_GetViolations, with the same defaults for
    /// Feed_Id and Violation_Count.
    /// </summary>
    public static Task<IList<Tables.ProGetLicensingViolations_Extended>> ProGetLicensingViolations_GetViolationsAsync(int? Feed_Id = null, int? Violation_Count = null)
        => Context.Default.ProGetLicensingViolations_GetViolationsAsync(Feed_Id, Violation_Count);

    /// <param name="Feed_Id">The feed the connector is bound to</param>
    /// <param name="Connector_Id">The connector being used</param>
    /// <param name="Lookup_Hash">Which resource (not technically shown to an actual user because they don't know what exists)</param>
    /// <param name="ConnectedTo_Url">Upstream or code URL connected to</param>
    /// <param name="ConnectedFrom_IP">IP of violator</param>
    /// <param name="ConnectedFrom_UserAgent">User agent header, if present</param>
    public static void ProGetLicensingViolations_RecordViolation(int? Feed_Id, int? Connector_Id, byte[]? Lookup_Hash, string? ConnectedTo_Url, string? ConnectedFrom_IP, string? ConnectedFrom_UserAgent)
        => Context.Default.ProGetLicensingViolations_RecordViolation(Feed_Id, Connector_Id, Lookup_Hash, ConnectedTo_Url, ConnectedFrom_IP, ConnectedFrom_UserAgent);

    /// <summary>
    /// Async counterpart of ProGetLicensingViolations_RecordViolation. Lookup_Hash is a byte array
    /// and is passed through unchanged.
    /// </summary>
    public static Task ProGetLicensingViolations_RecordViolationAsync(int? Feed_Id, int? Connector_Id, byte[]? Lookup_Hash, string? ConnectedTo_Url, string? ConnectedFrom_IP, string? ConnectedFrom_UserAgent)
        => Context.Default.ProGetLicensingViolations_RecordViolationAsync(Feed_Id, Connector_Id, Lookup_Hash, ConnectedTo_Url, ConnectedFrom_IP, ConnectedFrom_UserAgent);
}

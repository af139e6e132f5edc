using System.Text.Json.Serialization;

namespace Privobex.ProGet.WebApplication.SimpleHandlers.Api.Sca;

/// <summary>
/// Every member is optional and defaults to null, so a request body may omit any field and still
/// deserialize; no field is checked or required at this point.
/// </summary>
internal sealed record AuditPackageInput(
    string? Type = null,
    string? Name = null,
    string? Group = null,
    string? Version = null
);

/// <summary>
/// Contains information about a vulnerability (advisory) from the Open Source Vulnerabilities API.
/// </summary>
internal sealed class AuditVulnerabilityInfo
{
    /// <summary>
    /// Gets the ID of the vulnerability.
    /// </summary>
    [JsonPropertyName("id")]
    public required string Id { get; init; }

    /// <summary>
    /// Gets the 0-based indexes of packages affected by the vulnerability in the JSON document is was parsed from.
    /// </summary>
    [JsonPropertyName("affectedPackages")]
    public required IReadOnlyList<int> AffectedPackages { get; init; }

    /// <summary>
    /// Gets the title of the vulnerability, if available.
    /// </summary>
    [JsonPropertyName("summary")]
    public string? Summary { get; init; }

    /// <summary>
    /// Gets the date in which the vulnerability was published, if available.
    /// </summary>
    [JsonPropertyName("published")]
    public DateTime? Published { get; init; }

    /// <summary>
    /// Gets the date in which the vulnerability was withdrawn, if available.
    /// </summary>
    [JsonPropertyName("withdrawn")]
    public DateTime? Withdrawn { get; init; }

    /// <summary>
    /// Gets the details of the vulnerability, if available.
    /// </summary>
    [JsonPropertyName("details")]
    public string? Details { get; init; }

    /// <summary>
    /// Gets the CVE number of the vulnerability, if available.
    /// </summary>
    [JsonPropertyName("cve")]
    public string? Cve { get; init; }

    /// <summary>
    /// Gets the CVSS vector of the vulnerability, if available.
    /// </summary>
    [JsonPropertyName("cvss")]
    public string? Cvss { get; init; }

    /// <summary>
    /// Gets the Numeric CVSS v3 score of the vulnerability, if available.
    /// </summary>
    [JsonPropertyName("numericCvss")]
    public decimal? NumericCvss { get; init; }

    /// <summary>
    /// Gets the severity of the vulnerability, if available.
    /// </summary>
    [JsonPropertyName("severity")]
    public string? Severity { get; init; }

    /// <summary>
    /// Gets the PVRS category (1 to 5) of the vulnerability under the applicable risk profile.
    /// </summary>
    [JsonPropertyName("pvrs")]
    public int? Pvrs { get; init; }

    /// <summary>
    /// Gets the name of the vulnerability's global assessment type, if assessed.
    /// </summary>
    [JsonPropertyName("assessment")]
    public string? Assessment { get; init; }
}

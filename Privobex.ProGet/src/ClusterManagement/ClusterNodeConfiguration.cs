/*
 * Builds a description of the current machine and records it in the database as a cluster node.
 * Current supplies a snapshot from Create, held in a LazyCached with a one-hour span, and the
 * snapshot includes addresses, host name, assembly version, an encrypted marker, OS name and
 * extension load status. GetOrUpdateServiceId and GetOrUpdateWebId each use their own state
 * object. That object serializes Current to XML and stores it under the node name with type code
 * "S" or "W", returning the database id. AesEncryptedValid checks whether the marker decrypts back
 * to the same fixed bytes.
 */
using System.Diagnostics.Contracts;
using System.Net;
using System.Threading.Tasks;
using Privobex.Configuration;
using Privobex.Diagnostics;
using Privobex.ExecutionEngine;
using Privobex.Extensibility;
using Privobex.ProGet.Data;
using Privobex.Serialization;

#nullable enable

namespace Privobex.ProGet.ClusterManagement;

using static Privobex.PrivobexLib;

public sealed class ClusterNodeConfiguration
{
    /// <summary>
    /// Fixed bytes that are encrypted into AesEncryptedValue and compared on read. Only equality
    /// matters here.
    /// </summary>
    private static readonly byte[] magicValue = [0xFE, 0xCE, 0x05, 0x10, 0x00];
    /// <summary>
    /// Machine name is read once per process and reused for every registration.
    /// </summary>
    private static readonly Lazy<string> nodeName = new(GetNodeName);
    private static readonly LazyCached<ClusterNodeConfiguration> current = new(Create, TimeSpan.FromHours(1));
    /// <summary>
    /// Service and web keep separate ids and registration times, so one refreshing does not delay
    /// the other.
    /// </summary>
    private static readonly ClusterNodeConfigurationState currentService = new();
    private static readonly ClusterNodeConfigurationState currentWeb = new();
    /// <summary>
    /// The validity check runs on first access and is cached per instance. Later changes to
    /// AesEncryptedValue do not change the result.
    /// </summary>
    private readonly Lazy<bool> aesEncryptedValid;

    public ClusterNodeConfiguration()
    {
        this.aesEncryptedValid = new(this.GetAesEncryptedValid);
    }

    public static ClusterNodeConfiguration Current => current.Value;
    public static string NodeName => nodeName.Value;

    /// <summary>
    /// Gets or sets the collection of IP addresses for the current machine.
    /// </summary>
    [Persistent]
    public string[]? IpAddresses { get; set; }

    /// <summary>
    /// Gets or sets the DNS host name for the machine
    /// </summary>
    [Persistent]
    public string? DnsHostName { get; set; }
    /// <summary>
    /// Gets or sets the visible version.
    /// </summary>
    [Persistent]
    public string? ApplicationVersion { get; set; }
    /// <summary>
    /// Gets or sets an identifying AES-encrypted value.
    /// </summary>
    [Persistent]
    public string? AesEncryptedValue { get; set; }
    /// <summary>
    /// Gets or sets the OS platform name.
    /// </summary>
    [Persistent]
    public string? Platform { get; set; }
    /// <summary>
    /// Gets the extensions that are installed.
    /// </summary>
    [Persistent]
    public InstalledExtension[]? InstalledExtensions { get; set; }

    /// <summary>
    /// Gets whether the <see cref="AesEncryptedValue"/> is valid.
    /// </summary>
    public bool AesEncryptedValid => aesEncryptedValid.Value;

    /// <summary>
    /// forceUpdate skips the five-minute window and registers immediately.
    /// </summary>
    public static ValueTask<int?> GetOrUpdateServiceId(bool forceUpdate = false)
        => currentService.GetOrUpdateId("S", forceUpdate);
    public static ValueTask<int?> GetOrUpdateWebId(bool forceUpdate = false)
        => currentWeb.GetOrUpdateId("W", forceUpdate);

    private static ClusterNodeConfiguration Create()
    {
        var c = new ClusterNodeConfiguration();

        // Resolves the host's own name and keeps every returned address as text.
        c.IpAddresses = Dns.GetHostAddresses(Dns.GetHostName()).Select(i => i.ToString()).ToArray();
        c.DnsHostName = Dns.GetHostName();
        c.ApplicationVersion = typeof(ClusterNodeConfiguration).Assembly.GetName().Version.ToString();
        c.AesEncryptedValue = Persistence.SerializeToPersistedObjectXml(new EncryptedValue { Value = magicValue });
        // Blocks on the async OS-name lookup because Create is synchronous.
        c.Platform = GetFriendlyOSNameAsync().GetAwaiter().GetResult();
        c.InstalledExtensions = ExtensionsManager.GetExtensions()
            .Select(e => new InstalledExtension
            {
                Name = e.Name,
                Version = e.Version.ToString(),
                LoadError = e.LoadResult.Loaded ? null : e.LoadResult.LoadExceptions.FirstOrDefault()?.Message ?? "unspecified error"
            })
            .ToArray();

        return c;
    }

    private static string GetNodeName()
    {
        return Environment.MachineName;
    }

    private bool GetAesEncryptedValid()
    {
        if (this.AesEncryptedValue is null)
            return false;
        try
        {
            // A null decrypted Value makes SequenceEqual throw, so it lands in the catch and
            // counts as invalid.
            return magicValue.SequenceEqual(Persistence.DeserializeFromPersistedObjectXml<EncryptedValue>(this.AesEncryptedValue).Value);
        }
        catch
        {
            return false;
        }
    }
}
internal sealed class ClusterNodeConfigurationState
{
    private readonly SemaphoreSlim updateLock = new(1, 1);
    /// <summary>
    /// Volatile so callers on the fast path read the latest id without taking the lock.
    /// </summary>
    private volatile int dbId;
    /// <summary>
    /// Stored as ticks and accessed through Interlocked. It starts at zero, so the first call
    /// always registers.
    /// </summary>
    private long lastRegistration;

    public async ValueTask<int?> GetOrUpdateId(string nodeTypeCode, bool forceUpdate = false)
    {
        var now = DateTime.UtcNow;
        // Example: last registration at 10:00 and a call at 10:04 returns the cached id; a call at
        // 10:05 or later re-registers. Callers that pass this check at the same time queue on the
        // lock, and each registers in turn.
        if (forceUpdate || Interlocked.Read(ref this.lastRegistration) <= now.AddMinutes(-5).Ticks)
        {
            await this.updateLock.WaitAsync().ConfigureAwait(false);
            try
            {
                // A null id throws into the catch. The id and timestamp then stay unchanged, so
                // the next call tries again.
                this.dbId = await DB.ClusterNodes_CreateOrUpdateAsync(
                    ClusterNodeConfiguration.NodeName,
                    nodeTypeCode,
                    Persistence.SerializeToPersistedObjectXml(ClusterNodeConfiguration.Current)
                ).ConfigureAwait(false) ?? throw new InvalidOperationException();

                Interlocked.Exchange(ref this.lastRegistration, now.Ticks);

                return this.dbId;
            }
            catch (Exception ex)
            {
                // Failures are logged as warnings and the caller receives null instead of an
                // exception.
                Logger.Log(MessageLevel.Warning, "Failed to record node status: " + ex.Message, "Cluster Nodes", details: ex.ToString(), exception: ex);
                return null;
            }
            finally
            {
                _ = this.updateLock.Release();
            }
        }
        else
        {
            return this.dbId;
        }
    }
}
/// <summary>
/// Wrapper so the persisted byte array is encrypted by the serializer attribute.
/// </summary>
public sealed class EncryptedValue
{
    [Persistent(Encrypted = true)]
    public byte[]? Value { get; set; }
}

public sealed class InstalledExtension
{
    [Persistent]
    public string? Name { get; set; }
    [Persistent]
    public string? Version { get; set; }
    [Persistent]
    public string? LoadError { get; set; }
}

using System;

#nullable enable

namespace Privobex.Agents;

/// <summary>
/// Represents an endpoint of the agent.
/// </summary>
public sealed class AgentEndpoint
{
    /// <summary>
    /// Initializes a new instance of the <see cref="AgentEndpoint"/> class.
    /// </summary>
    /// <param name="hostName">Host name or IP address of endpoint.</param>
    /// <param name="port">Communication port of endpoint.</param>
    public AgentEndpoint(string hostName, int port)
        : this(hostName, port, null)
    {
    }
    /// <summary>
    /// Initializes a new instance of the <see cref="AgentEndpoint"/> class.
    /// </summary>
    /// <param name="hostName">Host name or IP address of endpoint.</param>
    /// <param name="port">Communication port of endpoint.</param>
    /// <param name="encryptionKey">Encryption key to use when establishing a connection.</param>
    public AgentEndpoint(string hostName, int port, byte[]? encryptionKey)
        : this(hostName, port, encryptionKey, null)
    {
    }
    /// <summary>
    /// A non-null uniqueKey marks the endpoint as pull mode.
    /// </summary>
    internal AgentEndpoint(string hostName, int port, byte[]? encryptionKey, byte[]? uniqueKey)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(hostName);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(port);
        ArgumentOutOfRangeException.ThrowIfGreaterThan(port, 65535);

        // Key lengths of 16 or 32 bytes only; null means no encryption.
        if ((encryptionKey is not null) && (encryptionKey.Length is not 16 and not 32))
            throw new ArgumentException("Encryption key must be 16 or 32 bytes if it is specified.");

        this.HostName = hostName;
        this.Port = port;
        this.EncryptionKey = encryptionKey;
        this.UniqueKey = uniqueKey;
    }

    /// <summary>
    /// Gets the host name or IP address of the endpoint.
    /// </summary>
    public string HostName { get; }
    /// <summary>
    /// Gets the port of the endpoint.
    /// </summary>
    public int Port { get; }
    /// <summary>
    /// Gets the encryption to use when establishing a connection.
    /// If not specified, the connection is not encrypted.
    /// </summary>
    public byte[]? EncryptionKey { get; }

    /// <summary>
    /// This is used to uniquely identify an agent for pull-mode only.
    /// </summary>
    public byte[]? UniqueKey { get; }

    /// <summary>
    /// Indicates whether the endpoint is is pull mode.
    /// </summary>
    public bool PullMode => this.UniqueKey is not null;

    /// <summary>
    /// Returns a string to identify the endpoint. You cannot get the original object from this string.
    /// </summary>
    /// <returns>Host name and port.</returns>
    public override string ToString() => this.PullMode
        ? "<listener>"
        : $"{this.HostName}:{this.Port}";

    /// <summary>
    /// Returns an encryption key byte array parsed from a hex string.
    /// </summary>
    /// <param name="key">Encryption key hex string.</param>
    /// <returns>Byte array of the key.</returns>
    public static byte[] ParseEncryptionKey(string key)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(key);
        // 32 or 64 hex characters decode to the 16 or 32 bytes that the constructor accepts.
        // Non-hex input throws FormatException from Convert.
        if (key.Length is not 32 and not 64)
            throw new FormatException("Expected 32 or 64 hex characters for encryption key.");

        return Convert.FromHexString(key);
    }

    /// <summary>
    /// Returns a hex string for an encryption key.
    /// </summary>
    /// <param name="key">Encryption key.</param>
    /// <returns>Encryption key hex string.</returns>
    public static string FormatEncryptionKey(byte[] key)
    {
        ArgumentNullException.ThrowIfNull(key);

        // Lowercase output; ParseEncryptionKey accepts either case.
        return Convert.ToHexString(key).ToLowerInvariant();
    }
}

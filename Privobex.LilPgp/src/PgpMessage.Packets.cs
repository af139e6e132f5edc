using System.Diagnostics.CodeAnalysis;
using System.Text;

namespace Privobex.LilPgp;

public sealed partial class PgpMessage
{
    /// <summary>
    /// Attempts to deserialize the first PGP packet of the specified type from this message.
    /// </summary>
    /// <typeparam name="TPacket">
    /// Type of PGP packet to deserialize.
    /// </typeparam>
    /// <param name="packet">
    /// Deserialized packet if successful.
    /// </param>
    /// <param name="passphrase">
    /// Passphrase used to decrypt a protected secret key packet; ignored by other packet types.
    /// </param>
    /// <remarks>
    /// Returns false only when no packet of the type is present; a packet that cannot be decoded
    /// (such as a secret key with a wrong passphrase) throws.
    /// </remarks>
    public bool TryGetPacket<TPacket>([MaybeNullWhen(false)] out TPacket packet, string? passphrase) where TPacket : IPgpPacket<TPacket>
    {
        foreach (var packetData in this.packets)
        {
            if (packetData.Tag == TPacket.Tag)
            {
                var passphraseBytes = passphrase is null ? default : Encoding.UTF8.GetBytes(passphrase);
                packet = TPacket.Decode(this.data.AsSpan(packetData.Offset, packetData.Length), passphraseBytes);
                return true;
            }
        }

        packet = default;
        return false;
    }
}

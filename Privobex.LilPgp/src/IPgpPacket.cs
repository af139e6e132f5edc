/*
 * Each packet type states its tag statically and exposes it per instance, encodes itself into a
 * buffer writer, and decodes statically; unless a type overrides it, the passphrase overload
 * ignores the passphrase.
 */
using System;
using System.Buffers;

namespace Privobex.LilPgp
{
    public interface IPgpPacket
    {
        static abstract int Tag { get; }
        int InstanceTag { get; }
        void Encode(IBufferWriter<byte> writer);
    }
    public interface IPgpPacket<TSelf> : IPgpPacket where TSelf : IPgpPacket<TSelf>
    {
        int IPgpPacket.InstanceTag => TSelf.Tag;
        static abstract TSelf Decode(ReadOnlySpan<byte> data);
        static virtual TSelf Decode(ReadOnlySpan<byte> data, ReadOnlySpan<byte> passphrase) => TSelf.Decode(data);
    }
}

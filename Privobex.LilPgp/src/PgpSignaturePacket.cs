/*
 * Builds, parses and writes version 4 RSA signature packets. Sign hashes the caller's data, then
 * the signature header, the hashed subpackets and a six-byte trailer. It signs that digest with
 * PKCS#1 v1.5 through the platform RSA and keeps the first two digest bytes as the prefix.
 * SelfSignPublicKey puts together the key-plus-user-ID block that a certification covers and
 * passes it to Sign with class 0x13. Decode walks both subpacket areas. Encode writes the header,
 * the hashed subpackets through the same helper Sign uses, an unhashed area holding only the key
 * ID, then the prefix and the signature MPI.
 */
using System;
using System.Buffers;
using System.Buffers.Binary;
using System.Buffers.Text;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;

namespace Privobex.LilPgp
{
    /// <remarks>
    /// https://www.ietf.org/rfc/rfc4880.html
    /// </remarks>
    public sealed class PgpSignaturePacket : IPgpPacket<PgpSignaturePacket>
    {
        static int IPgpPacket.Tag => 2;

        public required PgpHashAlgorithm DigestAlgorithm { get; init; }
        public byte SignatureClass { get; init; }
        public DateTimeOffset CreationTime { get; init; }
        /// <summary>
        /// Sign sets this only for class 0x13 signatures, and counts it from the key's creation
        /// time, not from the signature's.
        /// </summary>
        public TimeSpan? KeyExpiresAfter { get; init; }
        /// <summary>
        /// Sign sets this for every class except 0x13, as seconds after CreationTime.
        /// </summary>
        public TimeSpan? SignatureExpiresAfter { get; init; }
        /// <summary>
        /// WriteHashedSubpackets writes this into a subpacket sized for a version byte plus 20
        /// fingerprint bytes.
        /// </summary>
        public ImmutableArray<byte> IssuerFingerprint { get; init; }
        /// <summary>
        /// Sign takes this from the last eight fingerprint bytes; Encode writes it only in the
        /// unhashed area.
        /// </summary>
        public ImmutableArray<byte> IssuerKeyId { get; init; }
        /// <summary>
        /// Holds the first two digest bytes, read little-endian so that Encode's little-endian
        /// write puts them back in their first order.
        /// </summary>
        public required ushort SignaturePrefix { get; init; }
        /// <summary>
        /// Holds the RSA signature value as an unsigned integer, written back as an MPI.
        /// </summary>
        public required BigInteger Signature { get; init; }

        /// <summary>
        /// Builds the bytes a certification hashes: 0x99, a two-byte length and the public key
        /// body, then 0xB4, a four-byte length and the user ID bytes. For a 270-byte key body and
        /// the user ID "a@b", the block is 1+2+270+1+4+3 = 281 bytes.
        /// </summary>
        public static PgpSignaturePacket SelfSignPublicKey(PgpRsaPrivateKeyPacket privateKey, PgpUserIdPacket userId, PgpHashAlgorithm digestAlgorithm, DateTimeOffset? expirationDate = null)
        {
            ArgumentNullException.ThrowIfNull(privateKey);
            ArgumentNullException.ThrowIfNull(userId);

            using var block = new MiniBufferWriter();
            // Fixed marker for the key part of the hashed block, followed by a two-byte big-endian
            // length.
            block.WriteByte(0x99);

            using (var keyData = new MiniBufferWriter())
            {
                privateKey.GetPublicKeyPacket().WritePublicData(keyData);
                BinaryPrimitives.WriteUInt16BigEndian(block.GetSpan(2), (ushort)keyData.Data.Length);
                block.Advance(2);
                block.Write(keyData.Data);
            }

            // 0xB4 marks the user ID part; unlike the key part, its length is four bytes.
            block.WriteByte(0xB4);

            using (var userIdData = new MiniBufferWriter())
            {
                userId.Encode(userIdData);
                BinaryPrimitives.WriteUInt32BigEndian(block.GetSpan(4), (uint)userIdData.Data.Length);
                block.Advance(4);
                block.Write(userIdData.Data);
            }

            // Class 0x13 makes Sign put any expiration into a key-expiration subpacket instead of
            // a signature-expiration one.
            return Sign(block.Data, privateKey, digestAlgorithm, 0x13, expirationDate);
        }

        /// <summary>
        /// Hashes the caller's bytes together with the header, the subpackets and the trailer, so
        /// the metadata is covered too; signingTime defaults to the current UTC time.
        /// </summary>
        public static PgpSignaturePacket Sign(ReadOnlySpan<byte> data, PgpRsaPrivateKeyPacket privateKey, PgpHashAlgorithm digestAlgorithm, byte signatureClass = 0x00, DateTimeOffset? expirationDate = null, DateTimeOffset? signingTime = null)
        {
            ArgumentNullException.ThrowIfNull(privateKey);
            using var signatureData = new MiniBufferWriter();
            signatureData.Write(data);

            // preBytes marks where the header starts, so the trailer's count covers the header and
            // the hashed subpackets but not the caller's data.
            int preBytes = signatureData.Data.Length;
            var span = signatureData.GetSpan(4);
            span[0] = 4; // version
            span[1] = signatureClass; // certification of UID and public-key packet, binary document
            span[2] = 1; // RSA
            span[3] = (byte)digestAlgorithm;
            signatureData.Advance(4);

            var createdTimestamp = signingTime ?? DateTimeOffset.UtcNow;
            // The fingerprint feeds the hashed issuer subpacket and both returned issuer fields.
            var fingerprint = privateKey.GetPublicKeyPacket().Fingerprint;

            TimeSpan? keyExpiresAfter = null;
            TimeSpan? signatureExpiresAfter = null;
            if (expirationDate != null)
            {
                // diff checks, for every class, that the expiration falls after the signing time.
                // For a key created on day 0 and signed on day 10 with expiration on day 40, a
                // 0x13 signature stores 40 days and any other class stores 30.
                var diff = expirationDate.Value - createdTimestamp;
                if (diff <= TimeSpan.Zero)
                    throw new ArgumentException("Invalid expiration date; signature would be initially expired.");

                // A key's expiration counts from the key's creation (RFC 4880 5.2.3.6), a
                // signature's from the signature's.
                if (signatureClass == 0x13)
                    keyExpiresAfter = expirationDate.Value - privateKey.CreationTime;
                else
                    signatureExpiresAfter = diff;
            }

            // Encode later rewrites these subpackets from the stored fields through the same
            // helper, so re-encoding gives exactly the hashed bytes.
            WriteHashedSubpackets(signatureData, createdTimestamp, fingerprint, keyExpiresAfter, signatureExpiresAfter);

            // postBytes counts the four header bytes, the two-byte area length and the subpackets,
            // which is the span the trailer states.
            int postBytes = signatureData.Data.Length - preBytes;
            span = signatureData.GetSpan(6);
            // Trailer: version 4, 0xFF, then that count as four big-endian bytes; it is hashed but
            // never stored in the packet.
            span[0] = 4;
            span[1] = 0xFF;
            BinaryPrimitives.WriteUInt32BigEndian(span[2..], (uint)postBytes);
            signatureData.Advance(6);

            // Only the five listed algorithms are accepted; any other value throws before any RSA
            // work is done.
            var hashAlgorithm = digestAlgorithm switch
            {
                PgpHashAlgorithm.MD5 => (hash: MD5.HashData(signatureData.Data), algorithm: HashAlgorithmName.MD5),
                PgpHashAlgorithm.SHA1 => (hash: SHA1.HashData(signatureData.Data), algorithm: HashAlgorithmName.SHA1),
                PgpHashAlgorithm.SHA256 => (hash: SHA256.HashData(signatureData.Data), algorithm: HashAlgorithmName.SHA256),
                PgpHashAlgorithm.SHA384 => (hash: SHA384.HashData(signatureData.Data), algorithm: HashAlgorithmName.SHA384),
                PgpHashAlgorithm.SHA512 => (hash: SHA512.HashData(signatureData.Data), algorithm: HashAlgorithmName.SHA512),
                _ => throw new NotSupportedException($"Hash algorithm {digestAlgorithm} not supported.")
            };

            using var rsa = RSA.Create();
            rsa.ImportParameters(privateKey.GetRSAParameters());
            // SignHash gets the digest already computed, so the platform only adds the PKCS#1 v1.5
            // DigestInfo and padding.
            byte[] sig = rsa.SignHash(hashAlgorithm.hash, hashAlgorithm.algorithm, RSASignaturePadding.Pkcs1);

            return new PgpSignaturePacket
            {
                CreationTime = createdTimestamp,
                DigestAlgorithm = digestAlgorithm,
                Signature = new BigInteger(sig, isUnsigned: true, isBigEndian: true),
                SignaturePrefix = BinaryPrimitives.ReadUInt16LittleEndian(hashAlgorithm.hash),
                SignatureClass = signatureClass,
                IssuerFingerprint = ImmutableArray.Create(fingerprint),
                IssuerKeyId = ImmutableArray.Create(fingerprint[^8..]),
                KeyExpiresAfter = keyExpiresAfter,
                SignatureExpiresAfter = signatureExpiresAfter
            };
        }

        /// <summary>
        /// Builds the subpackets in a scratch buffer first, because the area starts with its
        /// two-byte big-endian total length, which is only known afterwards. The order is fixed:
        /// creation time, issuer fingerprint, then key and signature expiration when they are
        /// present.
        /// </summary>
        private static void WriteHashedSubpackets(IBufferWriter<byte> writer, DateTimeOffset creationTime, ReadOnlySpan<byte> fingerprint, TimeSpan? keyExpiresAfter, TimeSpan? signatureExpiresAfter)
        {
            using var hashArea = new MiniBufferWriter();

            // Each length counts the type byte plus the data: here 1 + 4 for the creation time.
            hashArea.WriteLength(5);
            hashArea.WriteByte(2); // subpacket identifier; signature creation time
            hashArea.WriteDateTime(creationTime);

            // 22 = type byte + fingerprint version byte + 20 fingerprint bytes.
            hashArea.WriteLength(22);
            hashArea.WriteByte(33); // subpacket identifier; issuer fingerprint
                                    // fingerprint version
            var span = hashArea.GetSpan(21);
            span[0] = 4;
            fingerprint.CopyTo(span[1..]);
            hashArea.Advance(21);

            if (keyExpiresAfter != null)
            {
                hashArea.WriteLength(5);
                span = hashArea.GetSpan(5);
                span[0] = 9;// subpacket identifier; key expires after
                // Only whole seconds are kept; 90.7 seconds is written as 90.
                BinaryPrimitives.WriteUInt32BigEndian(span[1..], (uint)(keyExpiresAfter.Value.Ticks / TimeSpan.TicksPerSecond));
                hashArea.Advance(5);
            }

            if (signatureExpiresAfter != null)
            {
                hashArea.WriteLength(5);
                span = hashArea.GetSpan(5);
                span[0] = 3; // subpacket identifier; signature expires after
                BinaryPrimitives.WriteUInt32BigEndian(span[1..], (uint)(signatureExpiresAfter.Value.Ticks / TimeSpan.TicksPerSecond));
                hashArea.Advance(5);
            }

            // The area length is written as two bytes, so the subpackets together must stay under
            // 65536 bytes.
            span = writer.GetSpan(2 + hashArea.Data.Length);
            BinaryPrimitives.WriteUInt16BigEndian(span, (ushort)hashArea.Data.Length);
            hashArea.Data.CopyTo(span[2..]);
            writer.Advance(2 + hashArea.Data.Length);
        }

        /// <summary>
        /// Parses the version 4 body. The header sits at offsets 0 to 3, the hashed length at 4
        /// with its data from 6, and the unhashed length right after that, then the prefix and the
        /// signature MPI. A missing creation time, fingerprint or key ID throws
        /// InvalidDataException.
        /// </summary>
        static PgpSignaturePacket IPgpPacket<PgpSignaturePacket>.Decode(ReadOnlySpan<byte> data)
        {
            if (data[0] != 4)
                throw new NotSupportedException("Only signature packet v4 is supported.");
            byte signatureClass = data[1];
            if (data[2] != 1)
                throw new NotSupportedException("Only RSA signatures are supported.");
            // This byte is cast to the enum later without being checked against the known values.
            byte digestAlgorithm = data[3];

            ushort hashedAreaLength = BinaryPrimitives.ReadUInt16BigEndian(data[4..]);
            var hashedArea = data.Slice(6, hashedAreaLength);

            DateTime? signatureCreationTime = null;
            TimeSpan? keyExpirationTime = null, signatureExpirationTime = null;
            byte[]? issuerFingerprint = null, issuerKeyId = null;

            while (!hashedArea.IsEmpty)
            {
                int lengthFieldSize = 0;

                // ReadLength reports how many bytes the length field took. The returned length
                // includes the type byte, which is why the data slice is length - 1.
                int length = PgpMessage.ReadLength(hashedArea, ref lengthFieldSize);
                byte type = hashedArea[lengthFieldSize];
                var subpacket = hashedArea.Slice(lengthFieldSize + 1, length - 1);

                // Subpacket types not listed drop through the switch and are skipped by the slice
                // below.
                switch (type)
                {
                    case 2: // signature creation time
                        { 
                            var utc = DateTimeOffset.FromUnixTimeSeconds(BinaryPrimitives.ReadUInt32BigEndian(subpacket)).UtcDateTime;
                            signatureCreationTime = utc;

                        }
                        break;

                    case 3: // signature expiration time
                        {
                            var span = TimeSpan.FromSeconds(BinaryPrimitives.ReadUInt32BigEndian(subpacket));
                            signatureExpirationTime = span;
                        }
                        break;

                    case 9: // key expiration time
                        {
                            var span = TimeSpan.FromSeconds(BinaryPrimitives.ReadUInt32BigEndian(subpacket));
                            keyExpirationTime = span;
                        }
                        break;

                    // Only version 4 fingerprints are accepted, and the version byte is left out
                    // of the stored value.
                    case 33: // issuer fingerprint
                        if (subpacket[0] != 4)
                            throw new NotSupportedException();

                        var fingerprint = subpacket[1..];
                        issuerFingerprint = fingerprint.ToArray();
                        break;
                }


                // Moving past the length field plus the stated length lands on the next subpacket.
                hashedArea = hashedArea.Slice(lengthFieldSize + length);
                continue;
            }

            // The unhashed length sits right after the hashed data, at offset 6 +
            // hashedAreaLength.
            ushort unhashedAreaLength = BinaryPrimitives.ReadUInt16BigEndian(data.Slice(hashedAreaLength + 6));
            var unhashedArea = data.Slice(hashedAreaLength + 8, unhashedAreaLength);

            while (!unhashedArea.IsEmpty)
            {
                int lengthFieldSize = 0;

                int length = PgpMessage.ReadLength(unhashedArea, ref lengthFieldSize);
                byte type = unhashedArea[lengthFieldSize];
                var subpacket = unhashedArea.Slice(lengthFieldSize + 1, length - 1);

                switch (type)
                {
                    // A creation time found here replaces one found in the hashed area.
                    case 2: // signature creation time
                        { 
                            var utc = DateTimeOffset.FromUnixTimeSeconds(BinaryPrimitives.ReadUInt32BigEndian(subpacket)).UtcDateTime;
                            signatureCreationTime = utc;

                        }
                        break;

                    // The key ID is read only from the unhashed area, which is also the only place
                    // Encode writes it.
                    case 16: // issuer keyid
                        {
                            var kid = subpacket[0..];
                            issuerKeyId = kid.ToArray();
                            break;
                        }

                    case 33: // issuer fingerprint
                        if (subpacket[0] != 4)
                            throw new NotSupportedException();

                        var fingerprint = subpacket[1..];
                        issuerFingerprint = fingerprint.ToArray();
                        break;
                }


                unhashedArea = unhashedArea.Slice(lengthFieldSize + length);
                continue;
            }

            // 8 covers the four header bytes and the two two-byte area lengths.
            var signatureData = data.Slice(hashedAreaLength + unhashedAreaLength + 8);
            var signaturePrefix = BinaryPrimitives.ReadUInt16LittleEndian(signatureData);
            signatureData = signatureData[2..];
            var signature = PgpRsaPrivateKeyPacket.ReadMPI(ref signatureData);

            if (issuerFingerprint == null || issuerKeyId == null)
                throw new InvalidDataException();

            return new PgpSignaturePacket
            {
                SignatureClass = signatureClass,
                DigestAlgorithm = (PgpHashAlgorithm)digestAlgorithm,
                CreationTime = signatureCreationTime ?? throw new InvalidDataException(),
                KeyExpiresAfter = keyExpirationTime,
                SignatureExpiresAfter = signatureExpirationTime,
                IssuerFingerprint = ImmutableCollectionsMarshal.AsImmutableArray(issuerFingerprint.ToArray()),
                IssuerKeyId = ImmutableCollectionsMarshal.AsImmutableArray(issuerKeyId.ToArray()),
                SignaturePrefix = signaturePrefix,
                Signature = signature
            };
        }

        /// <summary>
        /// Writes the body in the layout Decode reads; the stored creation time and fingerprint
        /// rebuild the same hashed area that Sign hashed.
        /// </summary>
        void IPgpPacket.Encode(IBufferWriter<byte> writer)
        {
            var span = writer.GetSpan(4);
            span[0] = 4; // version
            span[1] = this.SignatureClass; // certification of UID and public-key packet, binary document
            span[2] = 1; // RSA
            span[3] = (byte)this.DigestAlgorithm;
            writer.Advance(4);

            WriteHashedSubpackets(writer, this.CreationTime, this.IssuerFingerprint.AsSpan(), this.KeyExpiresAfter, this.SignatureExpiresAfter);

            using (var unhashedArea = new MiniBufferWriter())
            {
                // The subpacket length is the key ID length plus one for the type byte, matching
                // how Decode slices it.
                unhashedArea.WriteLength(this.IssuerKeyId.Length + 1);
                unhashedArea.WriteByte(16); // subpacket identifier; issuer keyid
                unhashedArea.Write(this.IssuerKeyId.AsSpan());
                
                // write length
                span = writer.GetSpan(unhashedArea.Data.Length + 2);
                BinaryPrimitives.WriteUInt16BigEndian(span, (ushort)unhashedArea.Data.Length);
                unhashedArea.Data.CopyTo(span[2..]);
                writer.Advance(unhashedArea.Data.Length + 2);
            }

            // Writing little-endian puts the digest's first two bytes back in their first order.
            span = writer.GetSpan(2);
            BinaryPrimitives.WriteUInt16LittleEndian(span, this.SignaturePrefix);
            writer.Advance(2);

            // The signature integer is written as an MPI, which Decode reads back with ReadMPI.
            writer.WriteMPI(this.Signature);
        }
    }
}

/*
 * Reads and writes the OpenPGP version 4 RSA secret-key packet and converts it to .NET RSA
 * parameters. CreatePrivateKey builds a key from the platform RSA generator, and Encode writes it
 * unencrypted with a 16-bit additive checksum. Decode walks the packet with ReadMPI, which
 * advances the span it is given. When the S2K usage byte is 254, Decode first derives an AES key
 * from the passphrase and decrypts the secret part with DecryptCfb. It then checks the trailing
 * SHA-1 hash or checksum against the secret MPI bytes before building the packet.
 */
using System;
using System.Buffers;
using System.Buffers.Binary;
using System.IO;
using System.Numerics;
using System.Runtime.InteropServices;
using System.Security.Cryptography;

namespace Privobex.LilPgp
{
    public sealed partial class PgpRsaPrivateKeyPacket : PgpRsaKeyPacket, IPgpPacket<PgpRsaPrivateKeyPacket>
    {
        /// <summary>
        /// OpenPGP packet tag 5 is the secret-key packet.
        /// </summary>
        static int IPgpPacket.Tag => 5;

        public required BigInteger D { get; init; }
        public required BigInteger P { get; init; }
        public required BigInteger Q { get; init; }
        /// <summary>
        /// U holds p⁻¹ mod q, the OpenPGP orientation, as computed in CreatePrivateKey.
        /// </summary>
        public required BigInteger U { get; init; }

        /// <summary>
        /// The key is generated by RSA.Create and exported with its private parts; CreationTime is
        /// the current time, which Encode truncates to whole seconds.
        /// </summary>
        public static PgpRsaPrivateKeyPacket CreatePrivateKey(int bits)
        {
            using var rsa = RSA.Create(bits);
            var rsaParams = rsa.ExportParameters(true);
            // RSAParameters arrays are big-endian unsigned magnitudes, so both flags are needed or
            // a leading byte of 0x80 or more would be read as negative.
            var p = new BigInteger(rsaParams.P!, isBigEndian: true, isUnsigned: true);
            var q = new BigInteger(rsaParams.Q!, isBigEndian: true, isUnsigned: true);
            return new PgpRsaPrivateKeyPacket
            {
                CreationTime = DateTimeOffset.UtcNow,
                N = new BigInteger(rsaParams.Modulus!, isBigEndian: true, isUnsigned: true),
                E = new BigInteger(rsaParams.Exponent!, isBigEndian: true, isUnsigned: true),
                D = new BigInteger(rsaParams.D!, isBigEndian: true, isUnsigned: true),
                P = p,
                Q = q,
                U = p.ModInverse(q)
            };
        }

        /// <summary>
        /// The public packet reuses the same CreationTime, N and E, so its header fields match the
        /// private packet's.
        /// </summary>
        public PgpRsaPublicKeyPacket GetPublicKeyPacket()
        {
            return new PgpRsaPublicKeyPacket
            {
                CreationTime = this.CreationTime,
                N = this.N,
                E = this.E
            };
        }

        static PgpRsaPrivateKeyPacket IPgpPacket<PgpRsaPrivateKeyPacket>.Decode(ReadOnlySpan<byte> data)
        {
            return Decode(data, default);
        }
        static PgpRsaPrivateKeyPacket IPgpPacket<PgpRsaPrivateKeyPacket>.Decode(ReadOnlySpan<byte> data, ReadOnlySpan<byte> passphrase)
        {
            return Decode(data, passphrase);
        }

        /// <summary>
        /// Layout written: version 4, 4-byte big-endian creation seconds, algorithm 1, the N and E
        /// MPIs, S2K usage 0, the four secret MPIs and a 2-byte checksum.
        /// </summary>
        void IPgpPacket.Encode(IBufferWriter<byte> writer)
        {
            var span = writer.GetSpan(6);
            span[0] = 4; // version
            // Seconds since 1970 are cast to uint because the packet field is 32 bits.
            BinaryPrimitives.WriteUInt32BigEndian(span[1..], (uint)(this.CreationTime.ToUnixTimeSeconds()));
            span[5] = 1; // RSA
            writer.Advance(6);
            writer.WriteMPI(this.N);
            writer.WriteMPI(this.E);

            // A fresh span is requested because the earlier one is no longer valid after Advance
            // and the MPI writes.
            span = writer.GetSpan(1);
            span[0] = 0; // S2KUsage raw
            writer.Advance(1);

            ushort checksum;
            // The secret MPIs are staged in a temporary buffer so the checksum covers exactly
            // their bytes, length prefixes included, before they are copied out.
            using (var secretStream = new MiniBufferWriter(4096))
            {
                secretStream.WriteMPI(this.D);
                secretStream.WriteMPI(this.P);
                secretStream.WriteMPI(this.Q);
                secretStream.WriteMPI(this.U);
                // Decode checks the same sum over the bytes that precede the 2-byte trailer.
                checksum = CalculateChecksum(secretStream.Data);

                writer.Write(secretStream.Data);
            }

            span = writer.GetSpan(2);
            BinaryPrimitives.WriteUInt16BigEndian(span, checksum);
            writer.Advance(2);
        }

        /// <summary>
        /// .NET wants CRT values that OpenPGP does not store. For p=61, q=53, d=2753, DP = 2753 mod
        /// 60 = 53 and DQ = 2753 mod 52 = 49.
        /// </summary>
        internal RSAParameters GetRSAParameters()
        {
            var dp = BigInteger.Remainder(this.D, this.P - BigInteger.One);
            var dq = BigInteger.Remainder(this.D, this.Q - BigInteger.One);
            // InverseQ is q⁻¹ mod p, the reverse of the stored U, so U cannot be reused. With q=53
            // and p=61 this gives 38, because 53·38 = 2014 = 33·61 + 1.
            var invq = this.Q.ModInverse(this.P);

            return new RSAParameters
            {
                Modulus = this.N.ToByteArray(isUnsigned: true, isBigEndian: true),
                Exponent = this.E.ToByteArray(isUnsigned: true, isBigEndian: true),
                D = this.D.ToByteArray(isUnsigned: true, isBigEndian: true),
                P = this.P.ToByteArray(isUnsigned: true, isBigEndian: true),
                Q = this.Q.ToByteArray(isUnsigned: true, isBigEndian: true),
                InverseQ = invq.ToByteArray(isUnsigned: true, isBigEndian: true),
                DP = dp.ToByteArray(isUnsigned: true, isBigEndian: true),
                DQ = dq.ToByteArray(isUnsigned: true, isBigEndian: true),
            };
        }

        /// <summary>
        /// The span is consumed field by field in packet order, so each read depends on the slicing
        /// done before it.
        /// </summary>
        private static PgpRsaPrivateKeyPacket Decode(ReadOnlySpan<byte> data, ReadOnlySpan<byte> passphrase)
        {
            if (data[0] != 4)
                throw new NotSupportedException("Only private key packet v4 is supported.");
            data = data[1..];

            uint createdTimestamp = BinaryPrimitives.ReadUInt32BigEndian(data);
            data = data[4..];

            if (data[0] != 1)
                throw new NotSupportedException("Only RSA algorithm is supported.");
            data = data[1..];

            // Each ReadMPI call moves data past the value it returns.
            var n = ReadMPI(ref data);
            var e = ReadMPI(ref data);

            // Usage 0 means the secret MPIs are in plain form. Usage 254 means they are encrypted
            // and followed by a SHA-1 hash. Every other value is rejected.
            var s2kType = data[0];
            data = data[1..];
            if (s2kType != 0)
            {
                if (s2kType == 254)
                {
                    data = DecryptCfb(data, passphrase);
                }
                else
                {
                    throw new NotSupportedException($"S2KUsage {s2kType:X2} value not supported.");
                }
            }

            // originalData marks the start of the secret material, or of the decrypted plaintext,
            // so the trailer check can cover everything before the trailer.
            var originalData = data;
            BigInteger d;
            BigInteger p;
            BigInteger q;
            BigInteger u;
            // A wrong passphrase or corrupt bytes yield nonsense bit counts, so slicing runs out
            // of range. That is reported here as InvalidDataException, with the wording chosen by
            // s2kType.
            try
            {
                d = ReadMPI(ref data);
                p = ReadMPI(ref data);
                q = ReadMPI(ref data);
                u = ReadMPI(ref data);
            }
            catch
            {
                if (s2kType != 0)
                    throw new InvalidDataException("Unable to extract private key data; passphrase may be incorrect.");
                else 
                    throw new InvalidDataException("Unable to extract private key data; packet may be corrupt.");
            }

            // trailing 2 bytes are checksum; new format is a trailing 20-byte SHA1 hash
            if (data.Length == 20)
            {
                // The trailer kind is chosen by the remaining length alone, not by s2kType: 20
                // bytes means a SHA-1 hash, 2 bytes means a checksum.
                var providedHash = data;
                Span<byte> calculatedHash = stackalloc byte[20];
                // data now holds only the trailer, so originalData minus 20 bytes is exactly the
                // MPI bytes.
                SHA1.HashData(originalData[..^20], calculatedHash);
                if (!providedHash.SequenceEqual(calculatedHash))
                    throw new InvalidDataException("Private key checksum validation failed; passphrase may be incorrect.");
            }
            else if (data.Length == 2)
            {
                ushort providedChecksum = BinaryPrimitives.ReadUInt16BigEndian(data);
                ushort caculatedChecksum = CalculateChecksum(originalData[..^2]);
                if (providedChecksum != caculatedChecksum)
                    throw new InvalidDataException("Private key checksum validation failed; packet may be corrupt.");
            }
            else
            {
                throw new InvalidDataException(s2kType != 0 ? "Private key checksum validation failed; passphrase may be incorrect." : "Private key checksum validation failed; packet may be corrupt.");
            }

            return new PgpRsaPrivateKeyPacket
            {
                CreationTime = DateTimeOffset.FromUnixTimeSeconds(createdTimestamp),
                N = n,
                E = e,
                D = d,
                P = p,
                Q = q,
                U = u
            };
        }

        /// <summary>
        /// After the usage byte come a cipher id, the S2K type, a hash id, an 8-byte salt, a count
        /// byte for type 3 only, a 16-byte IV and then the ciphertext.
        /// </summary>
        private static ReadOnlySpan<byte> DecryptCfb(ReadOnlySpan<byte> data, ReadOnlySpan<byte> passphrase)
        {
            var cipher = (PgpSymmetricKeyAlgorithm)data[0];
            int keySize = cipher switch
            {
                PgpSymmetricKeyAlgorithm.Aes128 => 16,
                PgpSymmetricKeyAlgorithm.Aes192 => 24,
                PgpSymmetricKeyAlgorithm.Aes256 => 32,
                _ => throw new NotSupportedException($"Cipher {cipher} is not supported.")
            };
            // Only salted (1) and iterated-salted (3) S2K are accepted; for type 1, iterationCount
            // stays 0.
            byte s2kType = data[1];
            var digest = (PgpHashAlgorithm)data[2];
            ReadOnlySpan<byte> salt;
            int iterationCount = 0;
            switch(s2kType)
            {
                case 1:
                    salt = data.Slice(3, 8);
                    data = data[11..];
                    break;

                case 3:
                    salt = data.Slice(3, 8);
                    iterationCount = GetIterationCount(data[11]); // RFC-4880 Section 3.7.1.3
                    data = data[12..];
                    break;

                default:
                    throw new NotSupportedException($"S2KType {s2kType} is not supported.");

            }

            var iv = data.Slice(0, 16); // AES block size, whatever the key size
            data = data[16..];

            var key = GetKey(salt, passphrase, iterationCount, digest, keySize);
            // The returned plaintext is what Decode then parses as the secret MPIs and trailer.
            return AesCfbDecryptor.Decrypt(key, iv, data);

            static int GetIterationCount(byte count)
            {
                // The coded count expands to (16 + low nibble) shifted left by (high nibble + 6).
                // For 0x60 this gives 16 << 12 = 65536, and for 0xFF it gives 31 << 21 = 65011712.
                return (16 + (count & 15)) << ((count >> 4) + 6);
            }
        }
        /// <summary>
        /// The result is the sum of all bytes mod 65536; bytes FF FF 03 give 513 (0x0201). If the
        /// uint wraps, the low 16 bits are still correct.
        /// </summary>
        private static ushort CalculateChecksum(ReadOnlySpan<byte> data)
        {
            uint checksum = 0;
            for(int i = 0; i < data.Length; i++)
                checksum += data[i];
            return (ushort)(checksum & 0xFFFF);
        }

        /// <summary>
        /// The 2-byte bit count is rounded up to bytes, so 17 bits gives (17+7)/8 = 3 bytes; the
        /// span then advances by 2 plus that byte count.
        /// </summary>
        internal static BigInteger ReadMPI(ref ReadOnlySpan<byte> data)
        {
            int byteCount = (BinaryPrimitives.ReadUInt16BigEndian(data) + 7) / 8;
            var value = new BigInteger(data.Slice(2, byteCount), isUnsigned: true, isBigEndian: true);
            data = data.Slice(byteCount + 2);
            return value;
        }

        /// <summary>
        /// A read-only stream that repeats repeatedBlock cyclically until totalBytes have been
        /// produced. A 10-byte block with a total of 25 yields two full copies followed by the
        /// first 5 bytes.
        /// </summary>
        private sealed class IteratedHashStream : Stream
        {
            private readonly byte[] data;
            private readonly int totalBytes;
            /// <summary>
            /// position counts the bytes produced so far; position mod the block length gives the
            /// offset inside the block.
            /// </summary>
            private int position;

            public IteratedHashStream(byte[] repeatedBlock, int totalBytes)
            {
                this.data = repeatedBlock;
                this.totalBytes = totalBytes;
            }

            public override bool CanRead => true;

            public override bool CanSeek => false;

            public override bool CanWrite => false;

            public override long Length => throw new NotSupportedException();

            public override long Position
            {
                get => throw new NotSupportedException();
                set => throw new NotSupportedException();
            }

            public override int ReadByte()
            {
                if (this.position >= this.totalBytes)
                {
                    return -1;
                }
                else
                { 
                    return this.data[this.position++ % this.data.Length];
                }
            }
            /// <summary>
            /// Each call returns only one piece: the rest of the current block, a run of whole
            /// blocks, or a leading part of a block, so callers must loop. With a 10-byte block, a
            /// total of 25 and a 64-byte buffer, the calls return 20, then 5, then 0.
            /// </summary>
            public override int Read(Span<byte> buffer)
            {
                int bytesToRead = Math.Min(this.totalBytes - this.position, buffer.Length);
                if (bytesToRead <= 0)
                {
                    return 0;
                }

                // first read partial block due to alignment issues
                int blockPosition = this.position % this.data.Length;
                // An unaligned position is first brought back to a block boundary; for example,
                // position 3 with a 4-byte buffer returns bytes 3 to 6.
                if (blockPosition > 0)
                {
                    int blockBytes = Math.Min(this.data.Length - blockPosition, bytesToRead);
                    this.data.AsSpan(blockPosition, blockBytes).CopyTo(buffer);
                    this.position += blockBytes;
                    return blockBytes;
                }

                // then read full blocks
                int blockReads = bytesToRead / this.data.Length;
                if (blockReads > 0)
                {
                    for (int i = 0; i < blockReads; i++)
                        data.AsSpan().CopyTo(buffer[(i * data.Length)..]);

                    // position stays a multiple of the block length here, so the next call starts
                    // aligned.
                    this.position += (blockReads * this.data.Length);
                    return blockReads * this.data.Length;
                }

                // then read partial block due to lack of bytes
                this.data.AsSpan(0, bytesToRead).CopyTo(buffer);
                this.position += bytesToRead;
                return bytesToRead;
            }
            public override int Read(byte[] buffer, int offset, int count)
            {
                return Read(buffer.AsSpan(offset, count));
            }
            public override long Seek(long offset, SeekOrigin origin)
            {
                throw new NotSupportedException();
            }
            public override void SetLength(long value)
            {
                throw new NotImplementedException();
            }
            public override void Write(byte[] buffer, int offset, int count)
            {
                throw new NotImplementedException();
            }
            /// <summary>
            /// Nothing is ever written, so there is nothing to flush.
            /// </summary>
            public override void Flush()
            {
            }
        }
    }
}

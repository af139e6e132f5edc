/*
 * Encrypts and decrypts version-1 agent messages with AES, chaining the IV from one message to the
 * next. Each outgoing message is encrypted under the current IV and begins, inside the ciphertext,
 * with 16 fresh random bytes that become the IV for the following message. GetIncomingMessage
 * reads those 16 bytes after decrypting and adopts them the same way. Both ends start from the key
 * and IV given to the constructor, so the sender's encryption IV and the receiver's decryption IV
 * stay in step only while every message is handled once and in order.
 */
using System.IO;
using System.Security.Cryptography;

namespace Privobex.Agents.Connections
{
    internal sealed class AesMessageFormatter : MessageFormatter
    {
        private readonly Aes decryption;
        private readonly Aes encryption;
        private readonly RandomNumberGenerator random = RandomNumberGenerator.Create();

        public AesMessageFormatter(byte[] key, byte[] iv)
        {
            this.decryption = MessageFormatter.GetAesProvider();
            this.decryption.Key = key;
            this.decryption.IV = iv;
            this.encryption = MessageFormatter.GetAesProvider();
            this.encryption.Key = key;
            this.encryption.IV = iv;
        }

        /// <summary>
        /// Plaintext layout: 16 random bytes, a 4-byte little-endian message code, the agent type
        /// byte, then the data. The lock keeps concurrent senders from using or replacing the
        /// shared IV at the same time.
        /// </summary>
        public override Stream GetOutgoingMessageStream(AgentType agentType, int messageTypeCode, Stream messageData)
        {
            lock (this.encryption)
            {
                var iv = new byte[16];
                this.random.GetBytes(iv);
                
                try
                {
                    var ms = new MemoryStream();

                    using (var transform = this.encryption.CreateEncryptor())
                    {
                        // ms is wrapped so that disposing the CryptoStream, which writes the final
                        // padded block, still leaves ms usable to rewind and return.
                        using (var enc = new CryptoStream(new UndisposableStream(ms), transform, CryptoStreamMode.Write))
                        {
                            enc.Write(iv, 0, 16);
                            new BinaryWriter(enc).Write(messageTypeCode);
                            enc.WriteByte((byte)agentType);
                            messageData.CopyTo(enc);
                        }
                    }

                    ms.Position = 0;
                    return ms;
                }
                finally
                {
                    // Runs even if encryption throws, so the next message is encrypted under the
                    // newly drawn bytes.
                    this.encryption.IV = iv;
                }
            }
        }
        /// <summary>
        /// Same as the overload above but without the agent type byte: 16 random bytes, code, data.
        /// </summary>
        public override Stream GetOutgoingMessageStream(int messageTypeCode, Stream messageData)
        {
            lock (this.encryption)
            {
                var iv = new byte[16];
                this.random.GetBytes(iv);

                try
                {
                    var ms = new MemoryStream();

                    using (var transform = this.encryption.CreateEncryptor())
                    {
                        using (var enc = new CryptoStream(new UndisposableStream(ms), transform, CryptoStreamMode.Write))
                        {
                            enc.Write(iv, 0, 16);
                            new BinaryWriter(enc).Write(messageTypeCode);
                            messageData.CopyTo(enc);
                        }
                    }

                    ms.Position = 0;
                    return ms;
                }
                finally
                {
                    this.encryption.IV = iv;
                }
            }
        }
        /// <summary>
        /// Expects the first layout: after the 16 IV bytes come the code and one agent type byte,
        /// and the returned payload stream starts just past them, at offset 5 of the decrypted
        /// buffer.
        /// </summary>
        public override AgentMessageContainer GetIncomingMessage(Stream messageData)
        {
            lock (this.decryption)
            {
                var iv = new byte[16];
                try
                {
                    using (var transform = this.decryption.CreateDecryptor())
                    {
                        using (var decr = new CryptoStream(messageData, transform, CryptoStreamMode.Read))
                        {
                            decr.ReadExactly(iv, 0, 16);

                            var buf = new MemoryStream();
                            decr.CopyTo(buf);

                            buf.Position = 0;
                            var messageTypeCode = new BinaryReader(buf).ReadInt32();
                            var agentType = (AgentType)buf.ReadByte();
                            return new AgentMessageContainer(messageTypeCode, new OffsetStream(buf, buf.Position)) { AgentType = agentType };
                        }
                    }
                }
                finally
                {
                    // The decrypted leading 16 bytes become the IV for the next incoming message.
                    this.decryption.IV = iv;
                }
            }
        }
        public override void Dispose()
        {
            this.decryption.Dispose();
            this.encryption.Dispose();
            this.random.Dispose();
        }
    }
}

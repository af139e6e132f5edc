/*
 * Encrypts and decrypts version-2 agent messages with AES. A fresh random IV is sent in clear
 * before each ciphertext, so every message decrypts on its own without depending on earlier ones.
 * The wire form is 16 IV bytes followed by the encrypted 4-byte code and data; no agent type byte
 * is carried.
 */
using System.IO;
using System.Security.Cryptography;

namespace Privobex.Agents.Connections
{
    internal sealed class AesMessageFormatter2 : MessageFormatter
    {
        private readonly Aes decryption = MessageFormatter.GetAesProvider();
        private readonly Aes encryption = MessageFormatter.GetAesProvider();
        private readonly RandomNumberGenerator random = RandomNumberGenerator.Create();

        public AesMessageFormatter2(byte[] key)
        {
            this.decryption = MessageFormatter.GetAesProvider();
            this.decryption.Key = key;
            this.encryption = MessageFormatter.GetAesProvider();
            this.encryption.Key = key;
        }

        /// <summary>
        /// Reads the clear IV from the raw stream, installs it on the shared decryptor under the
        /// lock, decrypts the rest into memory and returns the payload from offset 4.
        /// </summary>
        public override AgentMessageContainer GetIncomingMessage(Stream messageData)
        {
            lock (this.decryption)
            {
                var iv = new byte[16];
                messageData.ReadExactly(iv, 0, 16);

                this.decryption.IV = iv;

                using (var transform = this.decryption.CreateDecryptor())
                {
                    using (var decr = new CryptoStream(messageData, transform, CryptoStreamMode.Read))
                    {
                        var buf = new MemoryStream();
                        decr.CopyTo(buf);

                        buf.Position = 0;
                        var messageTypeCode = new BinaryReader(buf).ReadInt32();
                        return new AgentMessageContainer(messageTypeCode, new OffsetStream(buf, buf.Position));
                    }
                }
            }
        }

        /// <summary>
        /// The agent type is dropped, so both overloads produce the same bytes.
        /// </summary>
        public override Stream GetOutgoingMessageStream(AgentType agentType, int messageTypeCode, Stream messageData)
        {
            return this.GetOutgoingMessageStream(messageTypeCode, messageData);
        }

        public override Stream GetOutgoingMessageStream(int messageTypeCode, Stream messageData)
        {
            lock (this.encryption)
            {
                var iv = new byte[16];
                this.random.GetBytes(iv);
                // Set under the lock before CreateEncryptor, since the Aes object is shared by
                // every send.
                this.encryption.IV = iv;

                var ms = new MemoryStream();
                ms.Write(iv, 0, 16);

                using (var transform = this.encryption.CreateEncryptor())
                {
                    using (var enc = new CryptoStream(new UndisposableStream(ms), transform, CryptoStreamMode.Write))
                    {
                        new BinaryWriter(enc).Write(messageTypeCode);
                        messageData.CopyTo(enc);
                    }
                }

                ms.Position = 0;
                return ms;
            }
        }
    }
}

/*
 * Carries an agent update: an agent type, two lists of files (assemblies and extensions), each
 * file with a name, UTC timestamp and contents, and an optional instance id. ExecuteAsync hands
 * the whole command to SlimHostedProcessManager. Serialize and Deserialize share one layout: type
 * byte, assembly list, extension list, instance id string, where each list is an int count
 * followed by name, ticks, int size and raw bytes per file. Received contents are held in memory
 * or in self-deleting temp files until Dispose releases them.
 */
using System.Text;
using Privobex.Agents.Connections;
using Privobex.Agents.Hosting;

#nullable enable

namespace Privobex.Agents.Commands

{
    [AgentCommand(MessageTypeCodes.UpdateAgent)]
    internal sealed class UpdateAgentCommand : AgentCommand, IDisposable
    {
        public AgentType AgentType { get; internal set; }
        public UpdateFile[]? Assemblies { get; internal set; }
        public UpdateFile[]? Extensions { get; internal set; }
        public string? InstanceId { get; internal set; }
        /// <summary>
        /// When set, this writes the assembly list straight to the stream in place of WriteFiles,
        /// so it must produce the count-and-entries layout ReadFiles expects; the extension list is
        /// still written normally.
        /// </summary>
        public Action<Stream>? WriteAssemblies { get; set; }

        public override Task ExecuteAsync()
        {
            SlimHostedProcessManager.Instance.InstallAgentUpdate(this);
            return Task.CompletedTask;
        }

        /// <summary>
        /// Disposes every file stream in both lists, skipping null entries and null data; for
        /// temp-file streams this deletes the file.
        /// </summary>
        public void Dispose()
        {
            if (this.Assemblies != null)
                foreach (var asm in this.Assemblies)
                    asm?.Data?.Dispose();
            if (this.Extensions != null)
                foreach (var et in this.Extensions)
                    et?.Data?.Dispose();
        }
        protected override void Serialize(Stream stream)
        {
            using var writer = new BinaryWriter(stream, new UTF8Encoding(false), true);
            writer.Write((byte)this.AgentType);
            if (this.WriteAssemblies != null)
                this.WriteAssemblies(stream);
            else
                WriteFiles(writer, this.Assemblies);
            WriteFiles(writer, this.Extensions);
            writer.Write(this.InstanceId ?? string.Empty);
        }
        protected override void Deserialize(Stream stream)
        {
            using var reader = new BinaryReader(stream, Encoding.UTF8, true);
            this.AgentType = (AgentType)reader.ReadByte();
            this.Assemblies = ReadFiles(reader);
            this.Extensions = ReadFiles(reader);
            // The instance id is optional on the wire: it is read only if bytes remain, and an
            // empty string maps to null. Length and Position need a seekable stream.
            if (stream.Position < stream.Length)
            {
                this.InstanceId = reader.ReadString();
                if (this.InstanceId == string.Empty)
                    this.InstanceId = null;
            }
        }

        /// <summary>
        /// A null array is written as count 0. Each file's Data is copied from its current position
        /// and then disposed, so one serialization consumes the streams. A null Data is written as
        /// size 0 and reads back as an empty stream, not null.
        /// </summary>
        private static void WriteFiles(BinaryWriter writer, UpdateFile[]? files)
        {
            if (files == null)
            {
                writer.Write(0);
                return;
            }

            writer.Write(files.Length);
            foreach (var file in files)
            {
                writer.Write(file.Name);
                writer.Write(file.LastWriteTime.Ticks);
                if (file.Data != null)
                {
                    writer.Write((int)file.Data.Length);
                    file.Data.CopyTo(writer.BaseStream);
                    file.Data.Dispose();
                }
                else
                {
                    writer.Write(0);
                }
            }
        }
        /// <summary>
        /// Both count and size are checked against the bytes left before use, so a corrupt or
        /// negative length throws InvalidDataException instead of allocating a huge array or
        /// reading short. For example, a count of 10 with 6 bytes left fails at once.
        /// </summary>
        private static UpdateFile[] ReadFiles(BinaryReader reader)
        {
            var count = reader.ReadInt32();
            EnsureAvailable(reader, count);
            var files = new UpdateFile[count];

            for (int i = 0; i < count; i++)
            {
                var name = reader.ReadString();
                // Ticks are taken as UTC, whatever Kind the sender's DateTime had.
                var lastWriteTime = new DateTime(reader.ReadInt64(), DateTimeKind.Utc);
                var size = reader.ReadInt32();
                EnsureAvailable(reader, size);
                files[i] = new UpdateFile(name, lastWriteTime, CreateTempStream(size, reader));
            }

            return files;
        }

        private static void EnsureAvailable(BinaryReader reader, int length)
        {
            var stream = reader.BaseStream;
            if (length < 0 || length > stream.Length - stream.Position)
                throw new InvalidDataException("Invalid length in update data.");
        }

        /// <summary>
        /// Up to 65536 bytes stay in a read-only MemoryStream. Larger contents go to a temp file
        /// opened with DeleteOnClose, so disposing the stream removes the file. For example, a
        /// 150000-byte file is copied in reads of 65536, 65536 and 18928 bytes.
        /// </summary>
        private static Stream CreateTempStream(int size, BinaryReader reader)
        {
            if (size <= 65536)
                return new MemoryStream(reader.ReadBytes(size), false);

            var path = Path.GetTempFileName();
            var stream = new FileStream(path, FileMode.Create, FileAccess.ReadWrite, FileShare.Delete, 4096, FileOptions.DeleteOnClose);
            try
            {
                var bytesRead = 0;
                var buffer = new byte[65536];
                while (bytesRead < size)
                {
                    var read = reader.Read(buffer, 0, Math.Min(buffer.Length, size - bytesRead));
                    if (read <= 0)
                        throw new EndOfStreamException();
                    stream.Write(buffer, 0, read);
                    bytesRead += read;
                }

                stream.Position = 0;
                return stream;
            }
            catch
            {
                // On a failed or short copy, the stream is disposed, which deletes the temp file,
                // before the exception is rethrown.
                stream.Dispose();
                throw;
            }
        }

        public sealed class UpdateFile
        {
            internal UpdateFile(string name, DateTime lastWriteTime, Stream? data)
            {
                this.Name = name;
                this.LastWriteTime = lastWriteTime;
                this.Data = data;
            }

            public string Name { get; }
            public DateTime LastWriteTime { get; }
            public Stream? Data { get; }
        }
    }
}

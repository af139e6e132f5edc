namespace Privobex.ProGet.Feeds.Rpm
{
    /// <summary>
    /// Provides information about a file in an RPM package.
    /// </summary>
    public sealed class RpmFileInfo
    {
        internal RpmFileInfo(string name, string path, uint flags, uint mode)
        {
            this.Name = name;
            this.Path = path;
            this.Flags = flags;
            this.Mode = mode;
        }
        /// <summary>
        /// Builds an entry from a full path alone: Path stays empty so FullName equals the given
        /// name, and Flags stays zero.
        /// </summary>
        internal RpmFileInfo(string fullName, bool dir)
        {
            this.Name = fullName;
            this.Path = string.Empty;
            // 0x4000 is the directory type bit, which makes IsDirectory true; a plain file gets
            // mode 0 with no permission bits.
            this.Mode = dir ? 0x4000u : 0u;
        }

        /// <summary>
        /// Gets the file name.
        /// </summary>
        public string Name { get; }
        /// <summary>
        /// Gets the path containing this file.
        /// </summary>
        public string Path { get; }
        /// <summary>
        /// Gets the file flags.
        /// </summary>
        public uint Flags { get; }
        /// <summary>
        /// Gets the item permissions.
        /// </summary>
        public uint Mode { get; }
        /// <summary>
        /// Gets a value indicating whether this item represents a directory.
        /// </summary>
        public bool IsDirectory => (this.Mode & 0xF000u) == 0x4000u;
        /// <summary>
        /// Gets the full file path and name.
        /// </summary>
        public string FullName => this.Path + this.Name;

        public override string ToString() => this.FullName;
    }
}

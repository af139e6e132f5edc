/*
 * Describes one RPM dependency entry: its name, a version comparison, an optional full version and
 * a prerequisite marker. It is built either from raw header flag bits or from values that are
 * already decoded. The primary index writer reads FlagText, FullVersion and IsPrereq to emit each
 * entry's attributes.
 */
namespace Privobex.ProGet.Feeds.Rpm
{
    /// <summary>
    /// Provides information about an RPM item, such as required or provided dependency.
    /// </summary>
    public sealed class RpmItemInfo
    {
        private const uint IsPrereqFlag = 1 << 6 | 1 << 9 | 1 << 10;

        internal RpmItemInfo(string name, uint? flags, string version)
        {
            this.Name = name;
            // Only the low four bits carry the comparison: bit 1 is less-than, bit 2 is
            // greater-than and bit 3 is equal. Less-than wins when bits 1 and 2 are both set.
            // Example: flags 0x0C set bits 2 and 3, which gives GreaterThan with Equal added.
            var flagValues = (flags ?? 0) & 0x0F;
            if ((flagValues & (1 << 1)) != 0)
                this.Flags = ItemFlag.LessThan;
            else if ((flagValues & (1 << 2)) != 0)
                this.Flags = ItemFlag.GreaterThan;

            if ((flagValues & (1 << 3)) != 0)
                this.Flags |= ItemFlag.Equal;

            // A null or empty version leaves FullVersion null, so Version and Release then return
            // null too.
            this.FullVersion = !string.IsNullOrEmpty(version) ? FullRpmVersion.Parse(version) : null;
            // Tested against the unmasked flags: any of bits 6, 9 or 10 marks the entry as a
            // prerequisite.
            this.IsPrereq = ((flags ?? 0) & IsPrereqFlag) != 0;
        }
        internal RpmItemInfo(string name, ItemFlag flag, bool prereq, FullRpmVersion version)
        {
            this.Name = name;
            this.Flags = flag;
            this.IsPrereq = prereq;
            this.FullVersion = version;
        }

        public string Name { get; }
        public ItemFlag Flags { get; }
        public string? FlagText
        {
            get
            {
                var flags = this.Flags;
                // Any combination other than these five, including no flags at all, gives null,
                // and the writer then omits the flags attribute.
                return flags switch
                {
                    ItemFlag.LessThan => "LT",
                    ItemFlag.GreaterThan => "GT",
                    ItemFlag.GreaterThanOrEqual => "GE",
                    ItemFlag.LessThanOrEqual => "LE",
                    ItemFlag.Equal => "EQ",
                    _ => null
                };
            }
        }
        public bool IsPrereq { get; }
        public string? Version => this.FullVersion?.Version.ToString();
        public string? Release => this.FullVersion?.Release.ToString();
        public FullRpmVersion FullVersion { get; }

        public override string ToString() => $"{this.Name}, Flags={this.Flags}, Version={this.FullVersion}";
    }
}

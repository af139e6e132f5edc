/*
 * Adapts Docker image retention rows to IRetentionItem. An untagged image is represented by its
 * digest and a tagged image by its tag name. In both cases the string is wrapped in
 * FakeRetentionVersion and exposed as the item's Version. That type orders two semantic versions
 * by version when both parse; otherwise it puts digests before tags and then orders by
 * case-insensitive text.
 */
using Privobex.ProGet.Data.Tables;

#nullable enable

namespace Privobex.ProGet.Feeds.Docker;

internal sealed class DockerRetentionItem : IRetentionItem
{
    private readonly PackageVersion<FakeRetentionVersion> fakeVersion;

    /// <summary>
    /// Untagged form: the version value is the image digest, it is marked as not a tag and never
    /// parsed as a semantic version, and the publish date comes from the image.
    /// </summary>
    public DockerRetentionItem(DockerImages_Retention image)
    {
        this.Name = image.Repository_Name;
        this.Size = image.Image_Size ?? 0L;
        this.Downloads = image.Download_Count;
        // A missing last-used date becomes DateTime.MinValue, so such an image counts as the
        // oldest by last use.
        this.LastUsed = image.LastUsed_Date ?? DateTime.MinValue;
        this.Cached = (bool)image.Cached_Indicator;
        this.ImageDigest = image.Image_Digest;
        this.fakeVersion = new PackageVersion<FakeRetentionVersion>(new FakeRetentionVersion(image.Image_Digest, false, false));
        this.PublishDate = image.Published_Date;
    }

    /// <summary>
    /// Tagged form: the tag name becomes the version value, and semver decides whether it is parsed
    /// as a semantic version.
    /// </summary>
    public DockerRetentionItem(DockerImages_Retention image, DockerRepositoryTags_Retention tag, bool semver)
    {
        this.Name = image.Repository_Name;
        this.Size = image.Image_Size ?? 0L;
        this.Downloads = image.Download_Count;
        this.LastUsed = image.LastUsed_Date ?? DateTime.MinValue;
        this.Cached = (bool)image.Cached_Indicator;
        this.ImageDigest = image.Image_Digest;
        this.fakeVersion = new PackageVersion<FakeRetentionVersion>(new FakeRetentionVersion(tag.Tag_Name, true, semver));
        // The tag's creation date is preferred, with the image's publish date as the fallback.
        this.PublishDate = tag.Created_Date ?? image.Published_Date;
    }

    public string Name { get; }
    public long Size { get; }
    public long Downloads { get; }
    public DateTime LastUsed { get; }
    public bool Cached { get; }
    public string ImageDigest { get; }
    /// <summary>
    /// Non-null only for items built by the tagged constructor.
    /// </summary>
    public string? Tag => this.fakeVersion.ParsedVersion.Tag ? this.fakeVersion.ParsedVersion.Value : null;
    public DateTime PublishDate { get; }

    PackageVersion IRetentionItem.Version => this.fakeVersion;
    /// <summary>
    /// Docker items never report active releases or a latest release date.
    /// </summary>
    bool IRetentionItem.HasActiveReleases => false;
    DateTime? IRetentionItem.MostRecentReleaseDate => null;

    private sealed class FakeRetentionVersion : IPackageVersion<FakeRetentionVersion>
    {
        /// <summary>
        /// Stays null unless semver parsing was requested and TryParse produced a value.
        /// </summary>
        private readonly SemanticVersion2? semver;
        public FakeRetentionVersion(string value, bool tag, bool semver)
        {
            this.Value = value;
            this.Tag = tag;
            if (semver)
                this.semver = SemanticVersion2.TryParse(value);
        }

        /// <summary>
        /// Digest-only entries count as prerelease and tag entries do not.
        /// </summary>
        bool IPackageVersion.IsPrerelease => !this.Tag;
        public string Value { get; }
        public bool Tag { get; }

        public int CompareTo(FakeRetentionVersion? other)
        {
            if (ReferenceEquals(this, other)) return 0;
            // A null other sorts after this value.
            if (other is null) return -1;
            if (this.semver is not null && other.semver is not null)
                return this.semver.CompareTo(other.semver);

            // false sorts before true, so a digest entry sorts before a tag entry. For example,
            // comparing a digest with tag "1.0" gives -1.
            var result = this.Tag.CompareTo(other.Tag);

            if (result == 0)
                result = string.Compare(this.Value, other.Value, StringComparison.OrdinalIgnoreCase);

            return result;
        }

        public bool Equals(FakeRetentionVersion? other)
        {
            if (ReferenceEquals(this, other)) return true;
            if (other is null) return false;
            if (this.semver is not null && other.semver is not null)
                return this.semver.Equals(other.semver);

            // Without two parsed semantic versions, equality needs the same kind and the same
            // text, ignoring case.
            return this.Tag == other.Tag && string.Equals(this.Value, other.Value, StringComparison.OrdinalIgnoreCase);
        }

        public override bool Equals(object? obj) => this.Equals(obj as FakeRetentionVersion);

        public override int GetHashCode()
        {
            return HashCode.Combine(this.Tag, StringComparer.OrdinalIgnoreCase.GetHashCode(this.Value ?? string.Empty));
        }

        public override string ToString() => this.Value;
        string IPackageVersion.ToNormalizedUniqueString() => this.Value;

        /// <summary>
        /// Instances are built only through the constructor; both parse methods throw.
        /// </summary>
        static FakeRetentionVersion IParsable<FakeRetentionVersion>.Parse(string s, IFormatProvider? provider) => throw new NotSupportedException();
        static bool IParsable<FakeRetentionVersion>.TryParse(string? s, IFormatProvider? provider, out FakeRetentionVersion result) => throw new NotSupportedException();
    }
}

namespace Privobex.ProGet.Feeds.Maven
{
    /// <summary>
    /// The checksum kinds a Maven client can ask for next to an artifact file (.md5, .sha1, .sha256, .sha512).
    /// </summary>
    public enum MavenArtifactHashAlgorithm
    {
        MD5,
        SHA1,
        SHA256,
        SHA512
    }
}

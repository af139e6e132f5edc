/*
 * Two positional records describe a Python package project as a name plus an array of file
 * entries, each holding its download URL, hashes, size, upload time and yank status.
 */
using System.Collections.Generic;

namespace Privobex.ProGet.Feeds.Pypi
{
    public sealed record SimplePypiProjectInfo(string Name, SimplePypiFileInfo[] Files);

    /// <summary>
    /// The nullable properties (DistInfoMetadata, Size, UploadTime) can be null, and Yanked is
    /// typed object.
    /// </summary>
    public sealed record SimplePypiFileInfo(
        string Filename,
        string Url,
        Dictionary<string, string> Hashes,
        string RequiresPython,
        bool? DistInfoMetadata,
        long? Size,
        System.DateTime? UploadTime,
        object Yanked
    );
}

/*
 * Builds a DockerBlobInfo from an os-release style text stream of KEY=value lines. Six known keys
 * are copied into persisted string properties, and any key the file lacks leaves its property
 * null.
 */
using System.Text;
using Privobex.Serialization;

namespace Privobex.ProGet.Feeds.Docker;

public sealed class DockerBlobInfo
{
    [Persistent]
    public string? PrettyName { get; set; }
    [Persistent]
    public string? Name { get; set; }
    [Persistent]
    public string? Version { get; set; }
    [Persistent]
    public string? VersionCodename { get; set; }
    [Persistent]
    public string? Id { get; set; }
    [Persistent]
    public string? IdLike { get; set; }

    public static DockerBlobInfo FromOSReleaseFile(Stream source)
    {
        var values = ReadOSReleaseFile(source);
        return new DockerBlobInfo
        {
            PrettyName = values.GetValueOrDefault("PRETTY_NAME"),
            Name = values.GetValueOrDefault("NAME"),
            Version = values.GetValueOrDefault("VERSION"),
            VersionCodename = values.GetValueOrDefault("VERSION_CODENAME"),
            Id = values.GetValueOrDefault("ID"),
            IdLike = values.GetValueOrDefault("ID_LIKE")
        };
    }

    /// <summary>
    /// Skips blank lines, lines starting with '#', and lines without '='. Each remaining line is
    /// split at the first '=' and one pair of surrounding double quotes is removed, so
    /// NAME="Example OS" stores Example OS. A key seen twice keeps its last value.
    /// </summary>
    private static Dictionary<string, string> ReadOSReleaseFile(Stream source)
    {
        var values = new Dictionary<string, string>();
        // leaveOpen keeps the caller's stream open after the reader is disposed, so the caller
        // still owns it.
        using (var reader = new StreamReader(source, PrivobexLib.UTF8Encoding, leaveOpen: true))
        {
            string? line;
            while ((line = reader.ReadLine()) != null)
            {
                if (string.IsNullOrWhiteSpace(line) || line.StartsWith('#'))
                    continue;

                var split = line.Split(['='], 2);

                if (split.Length == 2)
                {
                    var value = split[1];
                    if (value.StartsWith('"') && value.EndsWith('"'))
                        value = value.Substring(1, value.Length - 2);

                    values[split[0]] = value;
                }
            }

            return values;
        }
    }
}

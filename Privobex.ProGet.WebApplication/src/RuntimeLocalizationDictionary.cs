/*
 * Holds one language's localization strings as an immutable map from slash-separated keys to text,
 * and converts between that map and nested XML. Loading walks the elements under a root
 * Localization element and joins the open element names into a key for each text node. Saving
 * rebuilds a tree from the keys, sorts it and writes it back. Brace placeholders are filled by
 * name on lookup. Current picks a dictionary from user or site settings, caches it in the HTTP
 * context items and falls back to Default, the embedded en-US set.
 */
using System.Collections.Frozen;
using System.IO.Compression;
using System.Xml;

namespace Privobex.ProGet.WebApplication;

public sealed partial class RuntimeLocalizationDictionary
{
    private readonly FrozenDictionary<string, string> values;

    public RuntimeLocalizationDictionary(string culture, string language, IReadOnlyDictionary<string, string> values)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(culture);
        ArgumentException.ThrowIfNullOrWhiteSpace(language);
        ArgumentNullException.ThrowIfNull(values);

        this.Culture = culture;
        this.Language = language;
        // Frozen copy, so later changes to the caller's dictionary do not reach this instance.
        this.values = values.ToFrozenDictionary();
    }

    /// <summary>
    /// Resolved on every access, while Default is built once and then reused.
    /// </summary>
    public static RuntimeLocalizationDictionary Current => GetCurrent() ?? Default;
    public static RuntimeLocalizationDictionary Default { get; } = LoadDefault();

    public string Culture { get; }
    public string Language { get; }

    public string? GetValue(string key)
    {
        // A missing key gives null rather than an exception.
        return this.values.TryGetValue(key, out string? result) ? result : null;
    }

    public string? GetValue(string key, params (string name, string value)[] slugs)
    {
        var value = this.GetValue(key);
        if (value is null)
            return null;

        // Each {name} token takes the value of the first slug whose name matches exactly, and
        // unmatched tokens stay as written, e.g. "Hi {user}, {x}" with ("user", "admin") gives "Hi
        // admin, {x}".
        return SlugRegex().Replace(value, m =>
        {
            var name = m.Groups[1].Value;
            foreach (var slug in slugs)
            {
                if (slug.name == name)
                    return slug.value;
            }

            return m.Value;
        });
    }

    /// <summary>
    /// Hands out the internal frozen map itself, not a copy.
    /// </summary>
    public FrozenDictionary<string, string> ToRawDictionary() => this.values;

    public string ToXmlString()
    {
        using var sr = new StringWriter();
        // The inner using disposes the writer, which flushes it into the StringWriter before
        // ToString reads it.
        using (var writer = XmlWriter.Create(sr, new XmlWriterSettings { Indent = false, CloseOutput = false, OmitXmlDeclaration = true }))
        {
            this.Save(writer);
        }

        return sr.ToString();
    }
    public void Save(Stream stream)
    {
        // Indented UTF-8 output; the caller's stream stays open.
        using var writer = XmlWriter.Create(stream, new XmlWriterSettings { Encoding = PrivobexLib.UTF8Encoding, Indent = true, CloseOutput = false });
        this.Save(writer);
    }
    public void Save(XmlWriter writer)
    {
        // A key such as "HomePage/Title" is split on '/' into a path of nodes, and the last node
        // receives the value.
        TempNode rootNode = new("Localization");

        void createNode(string path, string value)
        {
            string[] parts = path.Split('/');

            TempNode node = rootNode;

            foreach (string part in parts)
                node = node.GetOrCreateNode(part);

            node.Value = value;
        }

        foreach (var item in values)
            createNode(item.Key, item.Value);

        // The recursive sort makes the output order independent of the dictionary's enumeration
        // order.
        rootNode.Sort();

        writer.WriteStartElement("Localization");
        writer.WriteAttributeString("Culture", this.Culture);
        writer.WriteAttributeString("Language", this.Language);

        foreach (var child in rootNode.Children)
            child.Write(writer);

        writer.WriteEndElement();
    }

    public static RuntimeLocalizationDictionary Load(TextReader reader, bool metadataOnly = false)
    {
        using var xml = XmlReader.Create(reader, new XmlReaderSettings() { CloseInput = false });
        return Load(xml, metadataOnly);
    }
    /// <summary>
    /// With throwExceptionOnUnknownEntry, a key the built-in English dictionary lacks makes the load fail.
    /// </summary>
    public static RuntimeLocalizationDictionary Load(Stream stream, bool metadataOnly = false, bool throwExceptionOnUnknownEntry = false)
    {
        using var xml = XmlReader.Create(stream, new XmlReaderSettings() { CloseInput = false });
        var result = Load(xml, metadataOnly);
        // Keys are checked against the embedded en-US set, and only the first unknown key is
        // reported.
        var unknown = throwExceptionOnUnknownEntry ? result.values.Keys.FirstOrDefault(k => !Default.values.ContainsKey(k)) : null;
        if (unknown != null)
            throw new InvalidDataException($"Unknown localization entry: {unknown}");

        return result;
    }
    private static RuntimeLocalizationDictionary LoadDefault()
    {
        var resourceName = $"{typeof(RuntimeLocalizationDictionary).Namespace}.Localization.Languages.en-US.xml.gz";
        // Privobex.ProGet's build gzips and embeds src/WebApplication/Localization/Languages/en-US.xml under this name; without it every entry reads as missing.
        var stream = typeof(RuntimeLocalizationDictionary).Assembly.GetManifestResourceStream(resourceName);
        if (stream is null)
            return new("en-US", "English", new Dictionary<string, string>());

        // Disposing the GZipStream also disposes the resource stream.
        using var zip = new GZipStream(stream, CompressionMode.Decompress);

        return Load(zip);
    }
    private static RuntimeLocalizationDictionary Load(XmlReader reader, bool metadataOnly = false)
    {
        string? language = null;
        string? culture = null;

        // Everything before the root is skipped, and if no root is found both attributes stay null
        // and the check below throws.
        while (reader.Read())
        {
            if (reader.IsStartElement("Localization"))
            {
                language = reader.GetAttribute("Language");
                culture = string.Intern(reader.GetAttribute("Culture")!);
                break;
            }
        }

        if (string.IsNullOrWhiteSpace(language) || string.IsNullOrWhiteSpace(culture))
            throw new InvalidDataException("Missing root Localization element with Language and Culture attributes.");

        Dictionary<string, string> data = [];

        if (!metadataOnly)
        {
            // Holds the names of the open elements below the root, e.g.
            // <HomePage><Title>Hi</Title></HomePage> yields "HomePage/Title" = "Hi".
            List<string> keyStack = [];

            while (reader.Read())
            {
                var nodeType = reader.MoveToContent();

                if (nodeType == XmlNodeType.Element)
                {
                    // Empty elements raise no EndElement, so they are not pushed and produce no
                    // entry.
                    if (!reader.IsEmptyElement)
                        keyStack.Add(reader.Name);
                }
                else if (nodeType == XmlNodeType.Text)
                {
                    // Dictionary.Add throws when the same path appears twice.
                    data.Add(string.Intern(string.Join("/", keyStack)), reader.Value);
                }
                else if(nodeType == XmlNodeType.EndElement)
                {
                    // The root's own EndElement arrives with the stack empty, which ends the read.
                    if (keyStack.Count <= 0)
                        break;

                    keyStack.RemoveAt(keyStack.Count - 1);
                }
            }
        }

        return new RuntimeLocalizationDictionary(culture, language, data);
    }

    private static RuntimeLocalizationDictionary? GetCurrent()
    {
        var ctx = Privobex.Web.AhHttpContext.Current;

        // if called outside of an HTTP request, we just get a new dictionary without caching it
        if (ctx?.Items["CurrentLocalizationDictionary"] is RuntimeLocalizationDictionary cached)
            return cached;

        // Declared outside the try so the finally caches whatever was chosen; after an exception
        // it stores null, which the type check above ignores, so the next call retries.
        RuntimeLocalizationDictionary? dictionary = null;

        try
        {
            static List<LanguageInfo> loadLanguages() => [.. LanguageInfo.GetLanguages()];

            var userCulture = UserConfig.CurrentCulture;
            var languages = new Lazy<List<LanguageInfo>>(loadLanguages, LazyThreadSafetyMode.None);

            // The user's culture wins, then the configured custom language id, then the site
            // culture, and finally "en-US".
            if (!string.IsNullOrWhiteSpace(userCulture))
                dictionary = LanguageCache.GetDictionary(userCulture);
            else if (ProGetConfig.Web.CustomLanguageId is int cultureId)
                dictionary = LanguageCache.GetDictionary(cultureId);
            else
                dictionary = LanguageCache.GetDictionary(AH.CoalesceString(ProGetConfig.Web.Culture, "en-US"));

            return dictionary ??= Default;
        }
        finally
        {
            if (ctx is not null)
                ctx.Items["CurrentLocalizationDictionary"] = dictionary;
        }
    }

    /// <summary>
    /// Mutable tree used only while saving, one node per key segment.
    /// </summary>
    private sealed class TempNode(string name) : IComparable<TempNode>
    {
        public List<TempNode> Children { get; } = [];

        public string Name { get; } = name ?? throw new ArgumentNullException(nameof(name));
        public string? Value { get; set; }

        public int CompareTo(TempNode? other)
        {
            if (other is null)
                return 1;

            // Names ending in "Page" sort after all others because false orders before true, and
            // each group is ordered by string.Compare, e.g. "Common" before "HomePage".
            var thisIsPage = this.Name?.EndsWith("Page") ?? false;
            var otherIsPage = other.Name?.EndsWith("Page") ?? false;

            if (thisIsPage != otherIsPage)
                return thisIsPage.CompareTo(otherIsPage);
            else
                return string.Compare(this.Name, other.Name);
        }

        public TempNode GetOrCreateNode(string name)
        {
            // Linear scan by exact name among this node's children.
            foreach (var child in this.Children)
            {
                if (child.Name == name)
                    return child;
            }

            var node = new TempNode(name);
            this.Children.Add(node);

            return node;
        }

        public void Sort()
        {
            this.Children.Sort();

            foreach (var c in Children)
                c.Sort();
        }

        public void Write(XmlWriter writer)
        {
            writer.WriteStartElement(this.Name);

            // A node with children writes only those children, so a value set on a key that is
            // also a prefix of another key is not written.
            if (this.Children.Count > 0)
            {
                foreach (var c in this.Children)
                    c.Write(writer);
            }
            else if (!string.IsNullOrEmpty(this.Value))
            {
                writer.WriteString(this.Value);
            }

            writer.WriteEndElement();
        }
    }

    /// <summary>
    /// Captures the text between braces, with no '}' inside it, as group 1; ExplicitCapture keeps
    /// only that named group.
    /// </summary>
    [System.Text.RegularExpressions.GeneratedRegex(@"\{(?'1'[^}]+)\}", System.Text.RegularExpressions.RegexOptions.ExplicitCapture | System.Text.RegularExpressions.RegexOptions.Compiled | System.Text.RegularExpressions.RegexOptions.Singleline)]
    private static partial System.Text.RegularExpressions.Regex SlugRegex();
}

/*
 * Scans an HTML package index of the kind PEP 503 describes for its anchor links, streaming bytes
 * instead of building a document tree. GetAnchors moves past the body tag and then finds each "<a
 * " in turn. It copies the tag's attribute bytes and the link text into one reusable buffer.
 * Enumerate splits the attribute bytes into name and value offsets, and GetAnchors decodes the
 * href, data-requires-python and data-yanked values it needs. The first malformed or oversized
 * anchor ends the whole enumeration rather than skipping that one link.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using System.IO;
using System.Web;
using static Privobex.PrivobexLib;

namespace Privobex.ProGet.Feeds.Pypi;

internal static class Pep503Parser
{
    /// <summary>
    /// Attribute names are matched byte for byte, so only these exact lowercase spellings are
    /// recognised.
    /// </summary>
    private static ReadOnlySpan<byte> HrefAttr => "href"u8;
    private static ReadOnlySpan<byte> DataRequiresPythonAttr => "data-requires-python"u8;
    private static ReadOnlySpan<byte> DataYankedAttr => "data-yanked"u8;

    public static IEnumerable<Anchor> GetAnchors(Stream stream)
    {
        var searcher = new Privobex.IO.StreamSearcher("<body>"u8.ToArray());

        // The search result is discarded, so anchors are looked for only after the body tag is
        // reached.
        _ = searcher.FindNext(stream);

        searcher = new Privobex.IO.StreamSearcher("<a "u8.ToArray());
        // One 4096-byte buffer holds the attributes and then the link text of each anchor.
        byte[] attrBuffer = new byte[4096];
        while (searcher.FindNext(stream) >= 0)
        {
            // capture attributes
            int buffered = 0;
            // Only the quote that opened a value can close it, so an apostrophe inside a
            // double-quoted value leaves the quote state unchanged.
            char quote = '\0';
            int b;
            while ((b = stream.ReadByte()) >= 0)
            {
                if (quote == 0 && (b == '"' || b == '\''))
                {
                    quote = (char)b;
                }
                else if (quote != 0 && b == quote)
                {
                    quote = '\0';
                }
                
                // A '>' inside a quoted value does not end the tag, so a value such as
                // data-requires-python="&gt;=3.8" written with a raw '>' stays whole.
                if (quote == '\0' && b == '>')
                    break;

                // An oversized tag ends the enumeration for all remaining anchors, not just this
                // one.
                if (buffered >= attrBuffer.Length)
                    yield break;

                attrBuffer[buffered++] = (byte)b;
            }

            // Attributes that are absent stay null, and a repeated attribute keeps its last value.
            string? href = null, reqPython = null, yanked = null;
            foreach (var attr in Enumerate(attrBuffer.AsMemory(0, buffered)))
            {
                if (attrBuffer.AsSpan(attr.NameOffset, attr.NameLength).SequenceEqual(HrefAttr))
                {
                    href = HttpUtility.HtmlDecode(PrivobexLib.UTF8Encoding.GetString(attrBuffer.AsSpan(attr.ValueOffset, attr.ValueLength)));
                }
                else if (attrBuffer.AsSpan(attr.NameOffset, attr.NameLength).SequenceEqual(DataRequiresPythonAttr))
                {
                    reqPython = HttpUtility.HtmlDecode(PrivobexLib.UTF8Encoding.GetString(attrBuffer.AsSpan(attr.ValueOffset, attr.ValueLength)));
                }
                else if (attrBuffer.AsSpan(attr.NameOffset, attr.NameLength).SequenceEqual(DataYankedAttr))
                {
                    yanked = HttpUtility.HtmlDecode(PrivobexLib.UTF8Encoding.GetString(attrBuffer.AsSpan(attr.ValueOffset, attr.ValueLength)));
                }
            }

            // The buffer is reused for the link text because the attribute values have already
            // been copied into strings.
            buffered = 0;
            // The text ends at the first '<', which must begin a lowercase "</a>"; a nested tag or
            // the end of the stream stops the enumeration.
            while ((b = stream.ReadByte()) >= 0 && b != '<')
            {
                if (buffered >= attrBuffer.Length)
                    yield break;

                attrBuffer[buffered++] = (byte)b;
            }

            // capture content
            if (stream.ReadByte() != '/' || stream.ReadByte() != 'a' || stream.ReadByte() != '>')
                yield break;

            string content = HttpUtility.HtmlDecode(PrivobexLib.UTF8Encoding.GetString(attrBuffer.AsSpan(0, buffered)));

            // some indexes have the last directory linked to "..", we need to ignore this and anything that doesn't have href
            if (!string.IsNullOrEmpty(href) && content != "..")
                yield return new Anchor(href, content, reqPython, yanked);
        }
    }


    /// <summary>
    /// Walks the bytes with a small state machine and yields offsets relative to the start of data;
    /// because callers pass a slice starting at index 0, these index the buffer directly. For
    /// example, the bytes ' href="a"' yield the name at offset 1 with length 4 and the value at
    /// offset 7 with length 1.
    /// </summary>
    private static IEnumerable<HtmlAttribute> Enumerate(ReadOnlyMemory<byte> data)
    {
        int state = 0; // 0=scan for name, 1=expect '=', 3=expect value, 4=in quoted value
        int nameStart = 0;
        int nameLen = 0;
        int valueStart = 0;
        char quoteChar = '\0';

        for (int i = 0; i < data.Length; i++)
        {
            char c = (char)data.Span[i];

            switch (state)
            {
                // Any other leading character, such as a stray '/', ends the enumeration of all
                // remaining attributes.
                case 0:
                    if (char.IsWhiteSpace(c)) continue;
                    if (char.IsAsciiLetterOrDigit(c))
                    {
                        state = 2;
                        nameStart = i;
                        continue;
                    }
                    yield break;

                // State 2 reads a name, and any character other than whitespace or '=' stays part
                // of it.
                case 2:
                    if (char.IsLetterOrDigit(c) || c == '-' || c == '_')
                    {
                        continue;
                    }
                    if (char.IsWhiteSpace(c))
                    {
                        nameLen = i - nameStart;
                        state = 1;
                        continue;
                    }
                    if (c == '=')
                    {
                        nameLen = i - nameStart;
                        state = 3;
                        continue;
                    }
                    continue;

                // A name with no '=' that is followed by another name stops the enumeration here.
                case 1:
                    if (c == '=')
                        state = 3;
                    else if (!char.IsWhiteSpace(c))
                        yield break;

                    continue;

                // Only quoted values are accepted, and an unquoted value ends the enumeration.
                case 3:
                    if (c == '"' || c == '\'')
                    {
                        quoteChar = c;
                        state = 4;
                        valueStart = i + 1;
                    }
                    else if (!char.IsWhiteSpace(c))
                    {
                        yield break;
                    }
                    continue;

                // A value with no closing quote at the end of the data is never yielded.
                case 4:
                    if (c == quoteChar)
                    {
                        int valLen = i - valueStart;
                        state = 0;
                        yield return new HtmlAttribute(nameStart, nameLen, valueStart, valLen);
                    }
                    continue;
            }
        }
    }

    public readonly record struct Anchor(string Href, string Content, string? RequiresPython = null, string? Yanked = null);
    private readonly record struct HtmlAttribute(int NameOffset, int NameLength, int ValueOffset, int ValueLength);
}

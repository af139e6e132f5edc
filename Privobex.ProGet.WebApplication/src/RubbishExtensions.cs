/*
 * Holds helpers for uploaded files. FilesThatWorksOnLinux returns the request's own file
 * collection. GetMultipartFiles parses a multipart/form-data body by hand. It reads the boundary
 * from Content-Type and lets Searcher, a KMP byte search over streams, locate each part. It then
 * reads each part's header block into a dictionary and copies the body into a MemoryStream. That
 * body is wrapped as HttpPostedFileThatWorksOnLinux when Content-Disposition names a file. Each
 * step sets the shared InputStream position before reading, so the order of seeks matters.
 */
using System;
using System.Web;
using System.Web.SessionState;
using Privobex.ProGet.Configurations;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Text.RegularExpressions;
using static Privobex.PrivobexLib;
using System.Linq;
using Privobex.Diagnostics;

namespace Privobex.ProGet.WebApplication
{
    internal static class RubbishExtensions
    {
        public static HttpFileCollection FilesThatWorksOnLinux(this HttpContext context)
        {
            return context.Request.Files;
        }

        private static ReadOnlyCollection<HttpPostedFileThatWorksOnLinux> GetMultipartFiles(HttpRequest request)
        {
            var contentType = request.ContentType ?? string.Empty;

            // Takes the boundary with or without quotes, e.g. "multipart/form-data;
            // boundary=\"XyZ\"" gives XyZ. Any other content type returns an empty list.
            var match = Regex.Match(contentType, @"^multipart/form-data;\s*boundary=""?(?<1>[^""]+)""?", RegexOptions.ExplicitCapture);
            if (!match.Success)
                return Array.AsReadOnly(new HttpPostedFileThatWorksOnLinux[0]);

            string boundary = match.Groups[1].Value;

            var resultFiles = new List<HttpPostedFileThatWorksOnLinux>();

            // Each later part is preceded by CRLF, "--" and the boundary, so that byte sequence is
            // the delimiter searched for.
            var searcher = new Searcher(UTF8Encoding.GetBytes("\r\n--" + boundary));

            // move position beyond the first encapsulation boundary
            request.InputStream.Position = boundary.Length + 4;

            // ToList drains the lazy iterator before the loop, because the loop moves the same
            // stream's position and would otherwise disturb the search.
            var boundaries = searcher.FindAll(request.InputStream).ToList(); // find boundaries of each subpart
            var contentDispositionSearcher = new Searcher(UTF8Encoding.GetBytes("\r\n\r\n"));

            foreach (var part in boundaries)
            {
                request.InputStream.Position = part.Item1;
                // Returns the offset of the blank line "\r\n\r\n" counted from the part start, or
                // -1 if the stream ends first.
                long endOfHeader = contentDispositionSearcher.FindNext(request.InputStream);
                // Parts with no header terminator, or one at offset 0, are skipped.
                if (endOfHeader > 0 && endOfHeader + part.Item1 < part.Item2)
                {
                    var headers = new byte[endOfHeader];

                    request.InputStream.Position = part.Item1;
                    request.InputStream.Read(headers, 0, headers.Length);

                    var headerText = UTF8Encoding.GetString(headers);

                    // Each non-blank header line must contain a colon. Names are matched
                    // case-sensitively, and a repeated name makes ToDictionary throw.
                    var parsedHeaders = UTF8Encoding.GetString(headers).Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries).Where(r => !string.IsNullOrWhiteSpace(r)).Select(r => r.Split(new[] { ':' }, 2)).ToDictionary(p => p[0].Trim(), p => p[1].Trim());

                    request.InputStream.Position = part.Item1 + endOfHeader + 4; // move the stream past the two newlines (i.e. \r\n\r\n)
                    // For example, with part.Item2 = 120 and 40 header bytes, 76 bytes are copied.
                    var currentContentLength = (int)(part.Item2 - headers.Length - 4); // get the length of content (subtract 4 for the newlines (i.e. \r\n\r\n) at the end

                    var contentPart = new MemoryStream(currentContentLength);
                    CopyLength(request.InputStream, contentPart, currentContentLength);
                    contentPart.Position = 0;

                    // Content-Type defaults to application/octet-stream. Parts that Create rejects
                    // as non-file fields return null and are left out.
                    var file = HttpPostedFileThatWorksOnLinux.Create(contentPart, parsedHeaders.GetValueOrDefault("Content-Type", "application/octet-stream"), parsedHeaders.GetValueOrDefault("Content-Disposition"));
                    if (file != null)
                        resultFiles.Add(file);
                }
            }

            return resultFiles.AsReadOnly();
        }

        /// <summary>
        /// Copies up to count bytes in 32 KiB chunks and stops early if the source ends. For count
        /// 70000 it reads 32768, 32768, then 4464.
        /// </summary>
        private static void CopyLength(Stream source, Stream destination, int count)
        {
            var buffer = new byte[32 * 1024];

            int bytesRead;

            while ((count > 0) && (bytesRead = source.Read(buffer, 0, Math.Min(buffer.Length, count))) > 0)
            {
                count -= bytesRead;
                destination.Write(buffer, 0, bytesRead);
            }
        }

        /// <summary>
        /// Knuth–Morris–Pratt search. borders[i] is the length of the longest proper prefix of the
        /// first i pattern bytes that is also their suffix, with -1 at index 0.
        /// </summary>
        private sealed class Searcher
        {
            byte[] pattern;
            int[] borders;

            public Searcher(byte[] pattern)
            {
                this.pattern = pattern;
                this.borders = new int[pattern.Length + 1];
                Initialize();
            }

            /// <summary>
            /// Lazy and sharing the caller's stream, so each step continues from wherever the
            /// previous FindNext left the position.
            /// </summary>
            public IEnumerable<Tuple<long, long>> FindAll(Stream stream)
            {
                long initial = stream.Position;
                long previous = 0;
                long next = FindNext(stream);

                while (next >= 0)
                {
                    yield return Tuple.Create(previous + initial, next - previous);

                    previous = next + pattern.Length;
                    next = FindNext(stream);
                }
            }

            /// <summary>
            /// Match state restarts on every call. The result counts bytes from the starting
            /// position to the match start, and the stream is left just past the match. For pattern
            /// "ab" over "xxab" it reads 4 bytes and returns 2.
            /// </summary>
            public long FindNext(Stream stream)
            {
                long totalBytesRead = 0;
                int bytesRead;
                int markedBytesRead = 0;
                while ((bytesRead = stream.ReadByte()) != -1)
                {
                    totalBytesRead++;
                    // On a mismatch the partial match falls back through borders; reaching -1
                    // means no prefix survives, and the increment below restarts at 0.
                    while (markedBytesRead >= 0 && ((byte)bytesRead) != pattern[markedBytesRead])
                        markedBytesRead = borders[markedBytesRead];

                    markedBytesRead++;
                    if (markedBytesRead == pattern.Length)
                        return totalBytesRead - pattern.Length;
                }

                return -1;
            }

            /// <summary>
            /// For pattern "abab" this builds borders = [-1, 0, 0, 1, 2].
            /// </summary>
            private void Initialize()
            {
                int i = 0, j = -1;
                borders[i] = j;
                while (i < pattern.Length)
                {
                    while (j >= 0 && pattern[i] != pattern[j])
                        j = borders[j];
                    borders[++i] = ++j;
                }
            }
        }

        public sealed class HttpPostedFileThatWorksOnLinux
        {
            private HttpPostedFileThatWorksOnLinux(Stream stream, string contentType, string fileName)
            {
                this.InputStream = stream;
                this.ContentType = contentType;
                this.FileName = fileName;
                // The length is fixed at creation, so later writes to the stream do not change it.
                this.ContentLength = (int)stream.Length;
            }

            public int ContentLength { get; }
            public string ContentType { get; }
            public string FileName { get; }
            public Stream InputStream { get; }

            /// <summary>
            /// Returns null when the disposition lacks "form-data" or names no filename. A
            /// percent-encoded UTF-8 filename* parameter wins over plain filename.
            /// </summary>
            public static HttpPostedFileThatWorksOnLinux Create(Stream content, string contentType, string contentDisposition)
            {
                if (contentDisposition.IndexOf("form-data", StringComparison.OrdinalIgnoreCase) < 0)
                    return null;

                // Prioritize UTF-8 encoded filename
                var match = Regex.Match(contentDisposition, @"\bfilename\*=utf-8''(?<1>[^;]+)", RegexOptions.IgnoreCase | RegexOptions.ExplicitCapture | RegexOptions.CultureInvariant);

                string fileName;
                if (match.Success)
                
                    fileName = Uri.UnescapeDataString(match.Groups[1].Value);
                
                else
                {
                    // The plain filename is taken as written up to the next semicolon, with no
                    // unescaping.
                    match = Regex.Match(contentDisposition, @"\bfilename=(?<1>[^;]+)");
                    if (!match.Success)
                        return null;

                    fileName = match.Groups[1].Value;
                }

                return new HttpPostedFileThatWorksOnLinux(content, contentType, AH.CoalesceString(fileName, "file"));
            }
        }
    }
}

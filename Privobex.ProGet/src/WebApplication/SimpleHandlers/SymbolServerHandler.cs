/*
 * Serves PDB files to debuggers over HTTP from the symbol packages stored in NuGet feeds. The URL
 * regex yields a feed name, a hex signature and a PDB file name. ProcessRequestInternalAsync
 * checks the .pdb extension, feed permission and the feed's symbol-server setting, then looks up
 * the matching symbol record and opens its PDB inside the symbol package zip. For Legacy or Mixed
 * feeds whose package holds src/ files, a non-portable PDB gets a srcsrv stream written by
 * pdbstr.exe, so debuggers can fetch sources from the server's /source-files endpoint. Any other
 * case sends the PDB unchanged.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using Privobex.Diagnostics;
using Privobex.ExecutionEngine;
using Privobex.ProGet.Data;
using Privobex.ProGet.Data.Tables;
using Privobex.ProGet.Feeds.NuGet;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.SimpleHandlers
{
    [CanonicalRegexUrl]
    internal sealed partial class SymbolServerHandler : IHttpAsyncHandler, IPageFreeRegexHandler
    {
        /// <summary>
        /// The regex match for this request, kept by the constructor for later group lookups.
        /// </summary>
        private Match match;

        public SymbolServerHandler(Match match)
        {
            this.match = match;
        }

        /// <summary>
        /// Static interface factory that builds one handler per matched request.
        /// </summary>
        static IHttpAsyncHandler IPageFreeRegexHandler.Create(Match match) => new SymbolServerHandler(match);

        /// <summary>
        /// Group 1 is the feed name, the next segment is skipped, group 2 is the hex signature and
        /// group 3 is everything after it. For example, /symbols/Main/x.pdb/ABC0…1/x.pdb gives feed
        /// "Main" and file "x.pdb".
        /// </summary>
        [GeneratedRegex(@"^/symbols/(?>(?<1>[^/]+)/[^/]+/(?<2>[0-9a-fA-F]+)/(?<3>.+))", RegexOptions.IgnoreCase | RegexOptions.ExplicitCapture | RegexOptions.Singleline | RegexOptions.CultureInvariant)]
        public static partial Regex UrlRegex();

        /// <summary>
        /// Outer wrapper: an exception from any step is turned into a plain-text 500 carrying the
        /// exception message, and it is logged with its stack trace.
        /// </summary>
        public async Task ProcessRequestAsync(AhHttpContext context)
        {
            try
            {
                await this.ProcessRequestInternalAsync(context);
            }
            catch (Exception ex)
            {
                // Clear discards anything already written, so the error text is not appended to
                // partial output.
                context.Response.Clear();
                context.Response.StatusCode = 500;
                context.Response.ContentType = "text/plain";
                context.Response.Output.Write(ex.Message);
                Log(MessageLevel.Error, "Unhandled exception", ex);
            }
        }

        private async Task ProcessRequestInternalAsync(AhHttpContext context)
        {
            // Only .pdb requests are served; any other path under /symbols gets a 404 before any
            // authentication or database work.
            if (!context.Request.Url.AbsolutePath.EndsWith(".pdb", StringComparison.OrdinalIgnoreCase))
            {
                WriteFileNotFound(context);
                return;
            }

            var securityContext = WebApiContext.CreateFromBasicAuth(context);

            using var feed = NuGetFeed.GetNuGetFeed(this.match.Groups[1].Value);
            // Permission is checked before the symbol-server setting. An unauthorized caller gets
            // 401 or 403 even when the feed has symbols disabled. An unknown feed skips this check
            // and gets 404 below.
            if (feed != null && !securityContext.IsAuthorizedForTask(ProGetSecuredTask.Feeds_DownloadPackage, feed.FeedId))
            {
                context.Response.Clear();
                context.Response.ContentType = "text/plain";
                if (securityContext.IsAnonymous)
                {
                    // The Basic challenge tells anonymous clients to retry with credentials for
                    // this feed.
                    context.Response.AppendHeader("WWW-Authenticate", $"Basic realm=\"ProGet feed {feed.FeedName}\"");
                    context.Response.StatusCode = 401;
                    context.Response.Output.Write("Feed requires authentication.");
                    return;
                }
                else
                {
                    context.Response.StatusCode = 403;
                    context.Response.Output.Write($"User {securityContext.UsernameForDownloadRecords} does not have {ProGetSecuredTask.Feeds_DownloadPackage} in this context.");
                    return;
                }
            }

            if (feed == null || feed.SymbolServerSupport == SymbolServerSupport.Disabled)
            {
                WriteFileNotFound(context);
                return;
            }

            var streamName = this.match.Groups[3].Value;
            var signature = this.match.Groups[2].Value;
            var symbol = await GetSymbolAsync(feed, signature, streamName);
            if (symbol == null)
            {
                WriteFileNotFound(context);
                return;
            }

            // Entry path inside the symbol package, built from the stored folder and file name.
            var symbolPath = symbol.Package_SymbolFilePath_Text + '/' + symbol.SymbolFileName_Text;

            using var packageStream = await feed.OpenSymbolPackageAsync(symbol.Package_Name, PackageVersion<NuGetVersion>.Parse(symbol.Package_Version));
            using var zipFile = new ZipArchive(packageStream, ZipArchiveMode.Read);

            var pdbEntry = zipFile.GetNormalizedEntry(symbolPath);
            using var pdbStream = SeekableStream.Create(pdbEntry);
            // Collects the package's source files with the leading "src" removed but the slash
            // kept. For example, "src/Lib/Foo.cs" becomes "/Lib/Foo.cs". Folder entries and the
            // bare "src/" entry are skipped.
            var packageSourceFileNames = zipFile.Entries
                .Where(e => !e.FullName.EndsWith('/') && e.FullName.Length > 4 && e.FullName.StartsWith("src/", StringComparison.OrdinalIgnoreCase))
                .Select(e => e.FullName[3..])
                .ToList();

            // Source indexing applies only to Legacy and Mixed feeds. Other enabled modes fall
            // through to the unindexed response at the end.
            if (feed.SymbolServerSupport is SymbolServerSupport.Legacy or SymbolServerSupport.Mixed)
            {
                if (packageSourceFileNames.Count > 0)
                {
                    // A configured base URL takes precedence over the request's scheme and
                    // authority. Trailing slashes are trimmed so the later "/source-files" joins
                    // cleanly.
                    var pgServer = AH.CoalesceString(ProGetConfig.Web.BaseUrl, context.Request.Url.GetLeftPart(UriPartial.Authority)).TrimEnd('/');
                    // %var2% is the second field of each source-file line, the package-relative
                    // path. A file therefore resolves to
                    // <server>/source-files/<feed>/<id>/<version>/<path>, with feed, id and
                    // version URL-encoded. The empty SRCSRVCMD means the target is fetched over
                    // HTTP rather than by a command.
                    var srcsrv = new SrcSrvIni
                    {
                        IniSection =
                        {
                            ["VERSION"] = "2",
                            ["INDEXVERSION"] = "2",
                            ["VERCTRL"] = "http"
                        },
                        VariablesSection =
                        {
                            ["SRCSRVVERCTRL"] = "http",
                            ["PGSERVER"] = pgServer.TrimEnd('/') + "/source-files",
                            ["PGFEED"] = HttpUtility.UrlEncode(feed.FeedName),
                            ["PGPKGID"] = HttpUtility.UrlEncode(symbol.Package_Name),
                            ["PGPKGVER"] = HttpUtility.UrlEncode(symbol.Package_Version),
                            ["HTTP_EXTRACT_TARGET"] = "%pgserver%/%pgfeed%/%pgpkgid%/%pgpkgver%/%var2%",
                            ["SRCSRVTRG"] = "%http_extract_target%",
                            ["SRCSRVCMD"] = string.Empty
                        }
                    };

                    bool isPortable;
                    using (var pdb = PdbFile.Open(pdbStream))
                    {
                        isPortable = pdb.IsPortable;

                        // Each source path in the PDB is matched to the longest package file whose
                        // name (with leading slash) ends it. The slash makes matches fall on
                        // folder boundaries. For example, "C:\b\Lib\Foo.cs" normalizes to
                        // "C:/b/Lib/Foo.cs", which matches "/Lib/Foo.cs" and yields the value
                        // "Lib/Foo.cs". PDB paths with no match are left out of the index.
                        var fileHints = pdb.GetSourceFileNames()
                            .Select(s => new
                            {
                                streamName = s,
                                normalizedName = s.Replace('\\', '/')
                            })
                            .Select(a => new
                            {
                                a.streamName,
                                bestSourceName = packageSourceFileNames
                                    .Where(p => a.normalizedName.EndsWith(p, StringComparison.OrdinalIgnoreCase))
                                    .OrderByDescending(p => p.Length)
                                    .FirstOrDefault()
                            })
                            .Where(a => a.bestSourceName != null)
                            .Select(a => new KeyValuePair<string, string>(a.streamName, a.bestSourceName[1..]));

                        foreach (var item in fileHints)
                        {
                            // Keys are written with backslashes, the form kept for the PDB's own
                            // path.
                            srcsrv.SourceFilesSection.Add(item.Key.Replace('/', '\\'), item.Value);
                        }
                    }

                    // Reading the PDB moved the stream. It must be rewound before it is copied for
                    // indexing or sent as is.
                    pdbStream.Position = 0;
                    // Portable PDBs are sent without a srcsrv stream. Only non-portable PDBs go
                    // through pdbstr.exe.
                    if (!isPortable)
                    {
                        using var indexedStream = await GetIndexedPdbAsync(context, pdbStream, srcsrv);
                        if (indexedStream != null)
                        {
                            await context.Response.TransmitStreamAsync(indexedStream, symbol.SymbolFileName_Text, "application/octet-stream");
                            return;
                        }
                        else
                        {
                            Log(MessageLevel.Warning, "Could not index source files for " + symbol.SymbolFileName_Text + "; returning unindexed pdb.");
                            // Rewound again because the failed indexing attempt may have read the
                            // stream to its end.
                            pdbStream.Position = 0;
                            await context.Response.TransmitStreamAsync(pdbStream, symbol.SymbolFileName_Text, "application/octet-stream");
                            return;
                        }
                    }
                    else
                    {
                        await context.Response.TransmitStreamAsync(pdbStream, symbol.SymbolFileName_Text, "application/octet-stream");
                        return;
                    }
                }
            }

            Log(MessageLevel.Debug, $"No source files found in {symbol.Package_Name}.{symbol.Package_Version}; returning unindexed pdb.");

            await context.Response.TransmitStreamAsync(pdbStream, symbol.SymbolFileName_Text, "application/octet-stream");
            return;
        }

        private static async Task<NuGetPackageSymbols23_Extended> GetSymbolAsync(NuGetFeed feed, string signature, string symbolFileName)
        {
            // The first 32 hex digits are parsed as a GUID, falling back to the empty GUID. Any
            // remaining digits are the hex age. For example, a trailing "A" gives age 10, and no
            // trailing digits leave age 0.
            var guid = Guid.TryParseExact(signature[..32], "N", out var value) ? value : default;
            var age = 0u;
            if (signature.Length > 32)
                uint.TryParse(signature.AsSpan(32), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out age);

            var symbols = await DB.NuGet_GetMatchingSymbolsAsync(feed.FeedId, guid.ToByteArray(), symbolFileName, (int)age);
            // Only the first matching record is used; no match means null and a 404 for the
            // caller.
            return symbols.FirstOrDefault();
        }

        /// <summary>
        /// Returns a stream over a temporary copy of the PDB with the srcsrv ini written into it.
        /// It returns null on non-Windows hosts, on timeout or on a nonzero exit code, and the
        /// caller then sends the original PDB.
        /// </summary>
        private static async Task<Stream?> GetIndexedPdbAsync(AhHttpContext context, Stream pdbStream, SrcSrvIni srcsrv)
        {
            if (Environment.OSVersion.Platform == PlatformID.Win32NT)
            {
                var pdbFileName = Path.GetTempFileName();
                var txtFileName = Path.GetTempFileName();
                try
                {
                    // pdbstr.exe works on files, so the PDB and the ini are first written to temp
                    // files. The using blocks close them before the tool opens them.
                    using (var tempPdbStream = new FileStream(pdbFileName, FileMode.Create, FileAccess.Write))
                        await pdbStream.CopyToAsync(tempPdbStream);
                    using (var writer = new StreamWriter(txtFileName, false, PrivobexLib.UTF8Encoding))
                        srcsrv.Save(writer);

                    // Stdout and stderr lines go into one list so they can be logged if the tool
                    // fails.
                    List<string> processOutput = new();
                    using var process = new Process();
                    process.StartInfo = new ProcessStartInfo
                    {
                        FileName = context.Server.MapPath("/pdbstr.exe"),
                        Arguments = $"-w -p:\"{pdbFileName}\" -i:\"{txtFileName}\" -s:srcsrv",
                        UseShellExecute = false,
                        CreateNoWindow = true,
                        RedirectStandardOutput = true,
                        RedirectStandardError = true
                    };
                    // The redirected-output events can fire on other threads while this method
                    // awaits, so each append to the list takes a lock.
                    process.OutputDataReceived += (s, e) =>
                    {
                        if (!string.IsNullOrEmpty(e.Data))
                            lock (processOutput) processOutput.Add(e.Data);
                    };
                    process.ErrorDataReceived += (s, e) =>
                    {
                        if (!string.IsNullOrEmpty(e.Data))
                            lock (processOutput) processOutput.Add(e.Data);
                    };

                    Log(MessageLevel.Debug, "Executing pdbstr.exe " + process.StartInfo.Arguments);

                    process.Start();
                    process.BeginOutputReadLine();
                    process.BeginErrorReadLine();

                    try
                    {
                        // After 5 seconds the token cancels the wait. The process is then killed
                        // and its collected output logged.
                        using var cts = new CancellationTokenSource(5000); // 5 second timeout
                        await process.WaitForExitAsync(cts.Token);
                    }
                    catch (OperationCanceledException)
                    {
                        // Kill can throw if the process ended just after the timeout; that is
                        // ignored.
                        try { process.Kill(); } catch { }
                        string pdbStreamDescription;
                        lock (processOutput)
                            pdbStreamDescription = "Process output:" + Environment.NewLine + string.Join(Environment.NewLine, processOutput);
                        Log(MessageLevel.Error, "pdbstr.exe has not exited after 5 seconds.", pdbStreamDescription);
                        return null;
                    }

                    if (process.ExitCode != 0)
                    {
                        string pdbStreamDescription;
                        lock (processOutput)
                            pdbStreamDescription = "Process output:" + Environment.NewLine + string.Join(Environment.NewLine, processOutput);
                        Log(MessageLevel.Error, "pdbstr.exe returned " + process.ExitCode, pdbStreamDescription);
                        return null;
                    }

                    // The file is opened with FileShare.Delete and then deleted. It stays readable
                    // through this stream and is removed once the stream is disposed.
                    var fileToReturn = new FileStream(pdbFileName, FileMode.Open, FileAccess.ReadWrite, FileShare.Delete);
                    File.Delete(pdbFileName);
                    return fileToReturn;
                }
                finally
                {
                    // Only the ini file is cleaned up here; the PDB copy has already been handed
                    // back or left in place.
                    try { File.Delete(txtFileName); } catch { }
                }
            }

            return null;
        }

        private static void WriteFileNotFound(AhHttpContext context)
        {
            context.Response.Clear();
            context.Response.StatusCode = 404;
            context.Response.ContentType = "text/plain";
            context.Response.Output.Write("The requested file was not found.");
        }

        /// <summary>
        /// All entries go to the "Symbol Server" category, with optional detail text.
        /// </summary>
        private static void Log(MessageLevel level, string message, string? details = null)
        {
            Logger.Log(level, message, "Symbol Server", details);
        }
        /// <summary>
        /// Puts the exception's full text into the details and also passes the exception object. A
        /// null exception logs only the message.
        /// </summary>
        public static void Log(MessageLevel level, string message, Exception? exception)
        {
            if (exception == null)
            {
                Log(level, message);
                return;
            }

            Logger.Log(level, message, "Symbol Server", exception.ToString(), exception);
        }
    }
}

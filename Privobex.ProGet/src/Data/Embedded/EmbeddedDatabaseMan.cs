using System.Collections.Immutable;
using System.Diagnostics;
using Privobex;
using Privobex.Diagnostics;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Npgsql;

#nullable enable

namespace Privobex.ProGet.Data.Embedded;

public static partial class EmbeddedDatabaseMan
{
    /// <summary>
    /// True only when the directory exists and directly holds at least one file; files inside
    /// subdirectories alone don't count, since EnumerateFiles is not recursive here.
    /// </summary>
    public static bool IsConfigured => Directory.Exists(DataDirectory) && Directory.EnumerateFiles(DataDirectory).Any();
    public static string DataDirectory
    {
        get
        {
            if (OperatingSystem.IsWindows())
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "ProGet", "Database");

            return "/var/proget/database";
        }
    }

    /// <summary>
    /// Despite the name this is a zip file next to the executable, handed as-is to the inedosql
    /// update command.
    /// </summary>
    private static string SqlScriptsDirectory => Path.Combine(AppContext.BaseDirectory, "SqlScriptsPostgres.zip");

    public static async Task<InitializeDbResults> InitializeDatabaseAsync()
    {
        // The alphabet is the 62 ASCII letters and digits, built from the inclusive ranges of
        // Char.
        var passwordChars = new List<char>();
        passwordChars.AddRange(Char('A', 'Z'));
        passwordChars.AddRange(Char('a', 'z'));
        passwordChars.AddRange(Char('0', '9'));

        // 32 characters drawn uniformly from 62 symbols give about 190 bits of randomness (32 ×
        // log2 62 ≈ 190.5).
        var password = RandomNumberGenerator.GetString(CollectionsMarshal.AsSpan(passwordChars), 32);
        // initdb reads the superuser password from this file through --pwfile; the finally block
        // deletes it whether initdb succeeds, fails or throws.
        var pwFile = Path.GetTempFileName();
        try
        {
            File.WriteAllText(pwFile, password, PrivobexLib.UTF8Encoding);
            if (OperatingSystem.IsLinux())
            {
                // The file is handed to the postgres account, which initdb runs as through gosu,
                // and only its owner may read it.
                File.SetUnixFileMode(pwFile, UnixFileMode.UserWrite | UnixFileMode.UserRead);
                new Mono.Unix.UnixFileInfo(pwFile).SetOwner("postgres");
            }

            // The directory must exist before ChownPostgresAsync can read and change its owner.
            Directory.CreateDirectory(DataDirectory);

            // if running on Linux as non-root (i.e. docker), need to chown ASAP
            if(OperatingSystem.IsLinux())
                await ChownPostgresAsync();

            // Creates the cluster with proget as its superuser name, UTF8 encoding and an ICU
            // locale; on Linux this runs as postgres, so the data directory must already belong to
            // that account.
            var output = await ExecuteBinProcessAsync("initdb",
                "--encoding=UTF8",
                "--locale-provider=icu",
                "--icu-locale=en-US.utf8",
                "-D", DataDirectory,
                "-U", "proget",
                "--pwfile=" + pwFile
            );

            // On failure the connection string is null and InitializeDbResults.Succeeded reports
            // false; the caller gets initdb's captured lines to show.
            if (output.ExitCode != 0)
            {
                return new InitializeDbResults(output, null);
            }

            File.WriteAllBytes(Path.Combine(DataDirectory, "pg_hba.conf"), HbaConf.ToArray());

            var postgresqlConf = File.ReadAllText(Path.Combine(DataDirectory, "postgresql.conf"), PrivobexLib.UTF8Encoding);
            // Only a commented-out port line at the start of a line matches, such as "#port =
            // 5432", which becomes "port = 5728"; if nothing matches, the file is written back
            // unchanged.
            postgresqlConf = PortRegex().Replace(postgresqlConf, "port = 5728");
            File.WriteAllText(Path.Combine(DataDirectory, "postgresql.conf"), postgresqlConf, PrivobexLib.UTF8Encoding);

            // Points at the postgres maintenance database, because the proget database does not
            // exist yet at this stage.
            return new InitializeDbResults(
                output,
                new NpgsqlConnectionStringBuilder()
                {
                    Host = "127.0.0.1",
                    Port = 5728,
                    Database = "postgres",
                    Username = "proget",
                    Password = password
                }.ToString()
            );
        }
        finally
        {
            File.Delete(pwFile);
        }
    }
    public static async Task<ProcessOutput> StartDatabaseAsync()
    {
        // Runs before pg_ctl start because the server reads postgresql.conf when it starts.
        AddMissingLogSettings();
        await FixOwnershipOfDataDirectory();

        var status = await ExecuteBinProcessAsync("pg_ctl", "start", "-D",  DataDirectory);

        return status;
    }
    public static Task<ProcessOutput> StopDatabaseAsync()
    {
        return ExecuteBinProcessAsync("pg_ctl", "stop", "-D",  DataDirectory);
    }
    
    public static Task<ProcessOutput> RestartDatabaseAsync()
    {
        return ExecuteBinProcessAsync("pg_ctl", "restart", "-D",  DataDirectory);
    }

    /// <summary>
    /// Creates an empty database.
    /// </summary>
    /// <param name="connectionString">Connection string to connect to an arbitrary database, which will be used to create the new database.</param>
    public static async Task CreateProGetDatabaseAsync(string connectionString)
    {
        using var conn = new NpgsqlConnection(connectionString);
        await conn.OpenAsync();

        using var cmd = new NpgsqlCommand("CREATE DATABASE proget", conn);
        await cmd.ExecuteNonQueryAsync();
    }

    public static async Task<EmbeddedDatabaseStatus> GetDatabaseStatusAsync()
    {
        var output = await ExecuteBinProcessAsync("pg_ctl", "status", "-D" , DataDirectory);
        // Exit code 0 maps to OK and 1 to Stopped; any other code counts as Stopped only if the
        // first captured line contains "no server running", otherwise as Error.
        return output.ExitCode switch
        {
            0 => EmbeddedDatabaseStatus.OK,
            1 => EmbeddedDatabaseStatus.Stopped,
            _ => output.Lines.Length > 0 && output.Lines[0].Text.Contains("no server running") ? EmbeddedDatabaseStatus.Stopped : EmbeddedDatabaseStatus.Error
        };
    }

    public static async Task<ProcessOutput> ExecuteChangeScriptsAsync(string connectionString)
    {
        // Runs the current executable again with the inedosql update command, applying the scripts
        // in the zip to the given connection; stdout and stderr lines are gathered into one list
        // in arrival order, with stderr lines flagged.
        var startInfo = new ProcessStartInfo
        {
            FileName = Environment.ProcessPath!,
            ArgumentList =
            {
                "inedosql",
                "update",
                SqlScriptsDirectory,
                "--platform=pgsql",
                "--connection-string=" + connectionString,
            },
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };

        using var process = new Process { StartInfo = startInfo };
        var output = new List<ProcessOutputLine>();
        process.OutputDataReceived += (s, e) =>
        {
            // A null Data value marks the end of that stream and is not recorded.
            if (e.Data != null)
            {
                // Both handlers can run at the same time on different threads, so the shared list
                // is locked.
                lock (output)
                    output.Add(new ProcessOutputLine(e.Data));
            }
        };
        process.ErrorDataReceived += (s, e) =>
        {
            if (e.Data != null)
            {
                lock (output)
                    output.Add(new ProcessOutputLine(e.Data, true));
            }
        };

        process.Start();

        process.BeginOutputReadLine();
        process.BeginErrorReadLine();

        await process.WaitForExitAsync();

        return new ProcessOutput(output.ToArray().ToImmutableArray(), process.ExitCode);
    }

    public static async Task<int> BackupDatabaseAsync(Stream output, Action<string> outputText)
    {
        // Runs pg_dump in custom archive format (-Fc) on the proget database, copies its stdout
        // bytes into the caller's stream and passes each stderr line (the --verbose progress) to
        // outputText; returns the exit code and leaves the stream open.
        var startInfo = new ProcessStartInfo
        {
            FileName = OperatingSystem.IsWindows() ? Path.Combine(GetPostgresBinDirectory(), GetExeName("pg_dump")) : "gosu",
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            EnvironmentVariables =
            {
                ["PGPASSWORD"] = new NpgsqlConnectionStringBuilder(SharedConfig.PostgresConnectionString).Password
            },
        };
        if (OperatingSystem.IsLinux())
        {
            startInfo.ArgumentList.Add("postgres");
            startInfo.ArgumentList.Add(Path.Combine(GetPostgresBinDirectory(), GetExeName("pg_dump")));
        }
        startInfo.ArgumentList.Add("-Fc");
        startInfo.ArgumentList.Add("--host=127.0.0.1");
        startInfo.ArgumentList.Add("--port=5728");
        startInfo.ArgumentList.Add("--username=proget");
        startInfo.ArgumentList.Add("--verbose");
        startInfo.ArgumentList.Add("--no-password");
        startInfo.ArgumentList.Add("proget");

        using var process = new Process { StartInfo = startInfo };
        using var cts = new CancellationTokenSource();
        process.Start();

        var readOutputTask = Task.Run(async () =>
        {
            // The archive is binary, so the raw base stream is copied instead of being read as
            // text lines.
            await process.StandardOutput.BaseStream.CopyToAsync(output);
        });

        var readErrorTask = Task.Run(async () =>
        {
            try
            {
                while (true)
                {
                    var line = await process.StandardError.ReadLineAsync(cts.Token).ConfigureAwait(false);
                    if (line == null)
                        break;

                    outputText(line);
                }
            }
            catch (Exception)
            {
            }
        });

        await process.WaitForExitAsync();

        // Once the process has exited the stderr reader gets 250 ms to drain before its pending
        // read is cancelled.
        if (!readErrorTask.IsCompleted)
            cts.CancelAfter(250);

        await readErrorTask;
        // The stdout copy has no timeout, so the method returns only after the whole archive has
        // reached the stream.
        await readOutputTask;

        return process.ExitCode;
    }

    /// <summary>
    /// Restores a custom-format archive into the proget database; --clean drops existing objects
    /// before recreating them, and stdout and stderr lines go to separate callbacks. Returns
    /// pg_restore's exit code.
    /// </summary>
    public static async Task<int> RestoreDatabaseAsync(string backupFileName, Action<string> outputText, Action<string> errorText)
    {
        var startInfo = new ProcessStartInfo
        {
            FileName = OperatingSystem.IsWindows() ? Path.Combine(GetPostgresBinDirectory(), GetExeName("pg_restore")) : "gosu",
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            EnvironmentVariables =
            {
                ["PGPASSWORD"] = new NpgsqlConnectionStringBuilder(SharedConfig.PostgresConnectionString).Password
            }
        };
        if (OperatingSystem.IsLinux())
        {
            startInfo.ArgumentList.Add("postgres");
            startInfo.ArgumentList.Add(Path.Combine(GetPostgresBinDirectory(), GetExeName("pg_restore")));
        }
        startInfo.ArgumentList.Add("-Fc");
        startInfo.ArgumentList.Add("--host=127.0.0.1");
        startInfo.ArgumentList.Add("--port=5728");
        startInfo.ArgumentList.Add("--username=proget");
        startInfo.ArgumentList.Add("--verbose");
        startInfo.ArgumentList.Add("--no-password");
        startInfo.ArgumentList.Add("--clean");
        startInfo.ArgumentList.Add("--dbname=proget");
        startInfo.ArgumentList.Add(backupFileName);

        using var process = new Process { StartInfo = startInfo };
        using var cts = new CancellationTokenSource();
        process.Start();

        var readOutputTask = Task.Run(async () =>
        {
            try
            {
                while (true)
                {
                    var line = await process.StandardOutput.ReadLineAsync(cts.Token).ConfigureAwait(false);
                    if (line == null)
                        break;

                    outputText(line);
                }
            }
            catch (Exception)
            {
            }
        });

        var readErrorTask = Task.Run(async () =>
        {
            try
            {
                while (true)
                {
                    var line = await process.StandardError.ReadLineAsync(cts.Token).ConfigureAwait(false);
                    if (line == null)
                        break;

                    errorText(line);
                }
            }
            catch (Exception)
            {
            }
        });

        await process.WaitForExitAsync();

        // The same 250 ms grace period covers both readers, and is applied only if one of them is
        // still running.
        if (!readErrorTask.IsCompleted || !readOutputTask.IsCompleted)
            cts.CancelAfter(250);

        await Task.WhenAll(readErrorTask, readOutputTask);

        return process.ExitCode;
    }

    /// <summary>
    /// Only Windows adds the .exe suffix; for example "pg_ctl" becomes "pg_ctl.exe".
    /// </summary>
    private static string GetExeName(string name) => OperatingSystem.IsWindows() ? name + ".exe" : name;
    private static string GetPostgresBinDirectory()
    {
        if (OperatingSystem.IsWindows())
            return Path.Combine(AppContext.BaseDirectory, "postgres", "bin");

        // Outside Windows the PostgreSQL 17 binaries are expected at this fixed path.
        return "/usr/lib/postgresql/17/bin";
    }
    /// <summary>
    /// Builds "gosu postgres &lt;bin path&gt; &lt;args&gt;" on Linux or calls the bundled binary on
    /// Windows, collects stdout and stderr lines in one list with stderr flagged, and returns them
    /// together with the exit code.
    /// </summary>
    private static async Task<ProcessOutput> ExecuteBinProcessAsync(string name, params string[] args)
    {
        var startInfo = new ProcessStartInfo
        {
            FileName = OperatingSystem.IsWindows() ? Path.Combine(GetPostgresBinDirectory(), GetExeName(name)) : "gosu",
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        if (OperatingSystem.IsLinux())
        {
            startInfo.ArgumentList.Add("postgres");
            startInfo.ArgumentList.Add(Path.Combine(GetPostgresBinDirectory(), GetExeName(name)));
        }
        foreach (var arg in args)
        {
            startInfo.ArgumentList.Add(arg);
        }

        var output = new List<ProcessOutputLine>();

        using var process = new Process { StartInfo = startInfo };
        process.Start();

        await process.SafeWaitForExitAsync(
            d =>
            {
                // The two callbacks may run concurrently, so additions to the shared list are
                // locked.
                lock (output)
                    output.Add(new ProcessOutputLine(d));
            },
            d =>
            {
                lock (output)
                    output.Add(new ProcessOutputLine(d, true));
            }
        );

        return new ProcessOutput(output.ToArray().ToImmutableArray(), process.ExitCode);
    }

    [System.Runtime.Versioning.SupportedOSPlatform("linux")]
    private static async Task ChownPostgresAsync()
    {
        // Only the owner of the directory itself is checked; when it is already postgres, nothing
        // inside it is changed.
        if (new Mono.Unix.UnixFileInfo(DataDirectory).OwnerUser.UserName != "postgres")
        {
            using (var process = new Process())
            {
                process.StartInfo = new ProcessStartInfo
                {
                    FileName = "chown",
                    ArgumentList = { "-R", "postgres", DataDirectory },
                    UseShellExecute = false,
                };

                process.Start();
                await process.WaitForExitAsync();

                if (process.ExitCode != 0)
                {
                    // The exception propagates out of InitializeDatabaseAsync, whose finally block
                    // still deletes the password file.
                    throw new InvalidOperationException($"Owner of {DataDirectory} must be \"postgres\"; attempt to change ownership automatically failed.");
                }
            }
        }
    }

    /// <summary>
    /// Three u8 literals joined into one UTF-8 span; entries are separated by \n and the last line
    /// has no trailing newline.
    /// </summary>
    private static ReadOnlySpan<byte> HbaConf =>
        "# TYPE  DATABASE        USER            ADDRESS                 METHOD\n"u8 +
        "local   all             proget                                  md5\n"u8 +
        "host    all             proget          127.0.0.1/32            md5"u8;

    /// <summary>
    /// Multiline makes ^ match at the start of every line, so only a line beginning with "#port" is
    /// found.
    /// </summary>
    [GeneratedRegex(@"^#port\s*=\s*[0-9]+", RegexOptions.Multiline)]
    private static partial Regex PortRegex();
    /// <summary>
    /// This and the next two patterns match only uncommented settings at a line start, so a
    /// commented default such as "#log_statement = 'none'" still counts as missing.
    /// </summary>
    [GeneratedRegex(@"^log_statement\s*=\s*\S+", RegexOptions.Multiline)]
    private static partial Regex LogStatementRegex();
    [GeneratedRegex(@"^log_min_duration_statement\s*=\s*\S+", RegexOptions.Multiline)]
    private static partial Regex LogMinDurationRegex();
    [GeneratedRegex(@"^logging_collector\s*=\s*\S+", RegexOptions.Multiline)]
    private static partial Regex LoggingCollectorRegex();

    /// <summary>
    /// Inclusive range: Char('0', '9') yields ten characters, since Range gets a count of '9' - '0'
    /// + 1 = 10.
    /// </summary>
    private static IEnumerable<char> Char(char from, char to) => Enumerable.Range(from, to - from + 1).Select(c => (char)c);

    // existing systems may not have the desired Postgres log settings
    private static void AddMissingLogSettings()
    {
        var changed = false;

        var postgresqlConf = File.ReadAllText(Path.Combine(DataDirectory, "postgresql.conf"), PrivobexLib.UTF8Encoding);

        // Each setting is appended at the end only when no active line for it exists, so values
        // already set are never overwritten.
        if (!LoggingCollectorRegex().IsMatch(postgresqlConf))
        {
            postgresqlConf += Environment.NewLine + "logging_collector = on";
            changed = true;
        }

        if (!LogStatementRegex().IsMatch(postgresqlConf))
        {
            postgresqlConf += Environment.NewLine + "log_statement = 'none'";
            changed = true;
        }

        if (!LogMinDurationRegex().IsMatch(postgresqlConf))
        {
            postgresqlConf += Environment.NewLine + "log_min_duration_statement = -1"; // -1 means disabled
            changed = true;
        }

        if (changed)
        {
            try
            {
                File.WriteAllText(Path.Combine(DataDirectory, "postgresql.conf"), postgresqlConf, PrivobexLib.UTF8Encoding);
            }
            catch { } // will fail on linux if database running under different account; we still need database to start, so we don't care about these settings then
        }
    }

    // there were some instances where the ownership of the Database directory was not correct, which would break database upgrades in the future or generally cause probelms
    private static async Task FixOwnershipOfDataDirectory()
    {
        // Runs only on Linux when DOTNET_RUNNING_IN_CONTAINER equals "true" in any letter case;
        // elsewhere the method does nothing.
        if (OperatingSystem.IsLinux() && string.Equals(Environment.GetEnvironmentVariable("DOTNET_RUNNING_IN_CONTAINER"), "true", StringComparison.OrdinalIgnoreCase))
        {
            Logger.Log(MessageLevel.Debug, $"Attempting to ensure ownership of {DataDirectory}...");
            try
            {
                using var process = Process.Start(
                    new ProcessStartInfo
                    {
                        FileName = "chown",
                        ArgumentList = { "-R", "postgres", DataDirectory },
                        RedirectStandardError = true,
                        RedirectStandardOutput = true
                    }
                );
                await process!.WaitForExitAsync(); // we want to wait to get an error if necessary
                // A non-zero exit is only logged as a warning, so StartDatabaseAsync still goes on
                // to run pg_ctl start.
                if (process.ExitCode != 0)
                {
                    Logger.Log(MessageLevel.Warning, $"chown returned {process.ExitCode}: {process.StandardError.ReadToEnd()}");
                }
            }
            catch (Exception ex)
            {
                // A failure to launch chown is likewise only logged, never thrown.
                Logger.Log(MessageLevel.Warning, "chown failed: " + ex.Message, null, ex.ToString(), ex);
            }
        }
    }
}

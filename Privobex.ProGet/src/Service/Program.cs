/*
 * Parses the command line for the service executable and dispatches to subcommands that host the
 * service, bring the database schema up to the assembly version, back up, restore, import, export
 * or query the database, store a license key, reset the admin account, and install or remove a
 * Windows service. Main names the application, sends the "inedosql" verb straight to the database
 * updater, loads shared configuration, and rewrites legacy-style arguments before the command
 * framework parses them. The run command either hosts a supervisor or, with --unsupervised,
 * updates the schema and then hosts the background and web services in-process until a watcher or
 * restart token stops them. UpdateDatabaseSchemaAsync is used by both run and upgradedb, and both
 * read the connection strings held in SharedConfig.
 */
using System.Buffers;
using System.CodeDom.Compiler;
using System.ComponentModel;
using System.Data.Common;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO.Pipes;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.AccessControl;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using ConsoleMan;
using Privobex.Data;
using Privobex.Diagnostics;
using Privobex.Extensibility;
using Privobex.ExecutionEngine;
using Privobex.Licensing;
using Privobex.ProGet.Data;
using Privobex.ProGet.Diagnostics;
using Privobex.ProGet.Extensions;
using Privobex.ProGet.Extensions.UserDirectories;
using Privobex.ProGet.WebApplication;
using Privobex.Security;
using Privobex.Serialization;
using Privobex.WindowsServices;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Npgsql;
using Embedded = Privobex.ProGet.Data.Embedded;

namespace Privobex.ProGet.Service;

#nullable enable

#pragma warning disable CA1050

/// <summary>Provides a startup interface for ProGet.</summary>
public sealed partial class Program : IConsoleCommandContainer
{
    // trim enum names used for configuration
#pragma warning disable IL2026

    /// <summary>Gets the name of the ProGet executable.</summary>
    public static string Name => "proget";
    /// <summary>Gets the description of the program.</summary>
    public static string Description => "Hosts the ProGet service and performs various operations.";

    /// <summary>Configures the program.</summary>
    /// <param name="builder">Command builder instance.</param>
    public static void Configure(ICommandBuilder builder)
    {
        // Registers the subcommands offered on every platform; each command type supplies its
        // name, description and options through static members that the command framework reads.
        builder.WithCommand<RunCommand>()
            .WithCommand<ResetAdminPasswordCommand>()
            .WithCommand<UpgradeDbCommand>()
            .WithCommand<DatabaseCommand>()
            .WithCommand<LicenseCommand>();

        // Install and uninstall are added only on Windows because they rely on Windows service
        // APIs, and both types are marked as Windows-only.
        if (OperatingSystem.IsWindows())
        {
            builder.WithCommand<InstallCommand>()
                .WithCommand<UninstallCommand>();
        }
    }

    /// <summary>The main entry point.</summary>
    /// <param name="args">The command line args.</param>
    /// <returns>The exit code.</returns>
    public static async Task<int> Main(string[] args)
    {
        // Name and assembly version are set before any other work so later steps in this process
        // see them; the same assembly version is what UpdateDatabaseSchemaAsync compares with the
        // stored schema version.
        PrivobexLib.ApplicationName = "ProGet";
        PrivobexLib.ApplicationVersion = typeof(Program).Assembly.GetName().Version!;

        // handle the special ProGet case
        if (args.Length > 0 && args[0] == "inedosql")
            return await Privobex.DbUpdater.ConsoleHost.RunAsync([.. args.Skip(1)]).ConfigureAwait(false);

        // Runs after the "inedosql" check, so that path skips loading the shared configuration;
        // every command below depends on the connection strings it provides.
        SharedConfig.Initialize();

        // Arguments go through FixLegacyArguments first, so an old service command line such as
        // "serviceonly /s" reaches the parser as "run --mode=serviceonly -s".
        return await Command
            .Create<Program>()
            .ExecuteAsync(FixLegacyArguments(args))
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Builds a generic host and attaches the platform's service lifetime, Windows service
    /// integration on Windows and systemd on Linux; any other OS throws before a host is created.
    /// </summary>
    private static HostApplicationBuilder CreateHostBuilder()
    {
        // An empty argument array keeps the host's configuration from re-reading the command line
        // that the command framework has already parsed.
        var builder = Host.CreateApplicationBuilder([]);

        if (System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.Windows))
            builder.Services.AddWindowsService();
        else if (System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.Linux))
            builder.Services.AddSystemd();
        else
            throw new PlatformNotSupportedException("ProGet is not supported on this platform.");

        return builder;
    }

    /// <summary>
    /// Matches a whole argument of the form "/name=value": group 1 is a name of ASCII letters only
    /// and group 2 is the rest, which may be empty. "/mode=webonly" gives "mode" and "webonly";
    /// "/s" has no "=" and does not match.
    /// </summary>
    [GeneratedRegex(@"\A/(?<1>[a-zA-Z]+)=(?<2>.*)\z", RegexOptions.ExplicitCapture)]
    private static partial Regex LegacyArgumentRegex();

    /// <summary>
    /// Maps legacy argument forms onto the current syntax and returns the original array unchanged
    /// when nothing needed rewriting.
    /// </summary>
    private static string[] FixLegacyArguments(string[] args)
    {
        // force the "run" command if the "/s" flag was provided, which indicates the service is starting
        // (/s is used when setting ImagePath of a service that was installed in a previous version)
        List<string> newArgs = new(args.Length + 1);
        // Stays false when every argument passes through as-is, which lets the method return the
        // caller's array instead of a copy.
        bool replaced = false;
        bool usedLegacyServiceFlag = false;

        foreach (string arg in args)
        {
            // "/s" is compared case-insensitively and handled before the regex; it becomes "-s",
            // the name of the run command's service flag.
            if (string.Equals(arg, "/s", StringComparison.OrdinalIgnoreCase))
            {
                newArgs.Add("-s");
                replaced = true;
                usedLegacyServiceFlag = true;
                continue;
            }

            // A match keeps the name's casing, so "/Mode=both" becomes "--Mode=both".
            var match = LegacyArgumentRegex().Match(arg);
            if (match.Success)
            {
                newArgs.Add($"--{match.Groups[1].ValueSpan}={match.Groups[2].ValueSpan}");
                replaced = true;
            }
            else if (arg is "serviceonly" or "webonly" or "both")
            {
                // Bare mode words become an option, for example "serviceonly" becomes
                // "--mode=serviceonly"; this comparison is case-sensitive, unlike the "/s" check.
                newArgs.Add("--mode=" + arg);
                replaced = true;
            }
            else
            {
                // Arguments that match no legacy form are copied unchanged, in their original
                // order.
                newArgs.Add(arg);
            }
        }

        // When "/s" was used and no "run" appears anywhere (case-insensitive), "run" is put first
        // so the parser dispatches to the run command. Example: ["serviceonly", "/s"] becomes
        // ["run", "--mode=serviceonly", "-s"].
        if (usedLegacyServiceFlag && !newArgs.Contains("run", StringComparer.OrdinalIgnoreCase))
        {
            newArgs.Insert(0, "run");
            replaced = true;
        }

        // Returns the same array instance when no argument was rewritten.
        if (!replaced)
            return args;

        // Otherwise a new array is built from the rewritten list.
        return [.. newArgs];
    }

    /// <summary>
    /// Returns 0 when the stored schema version already equals the assembly version, 1000 after
    /// creating and initializing a new embedded database, -1 when an embedded setup step fails, and
    /// otherwise the exit code of the schema updater.
    /// </summary>
    private static async Task<int> UpdateDatabaseSchemaAsync()
    {
        // Having neither a SQL Server nor a PostgreSQL connection string is treated as a first
        // run, which sets up an embedded PostgreSQL database.
        if (string.IsNullOrEmpty(SharedConfig.ConnectionString) && string.IsNullOrEmpty(SharedConfig.PostgresConnectionString))
        {
            // Embedded data exists but there is no connection string to reach it; the method stops
            // with -1 instead of initializing again over the existing data.
            if (Embedded.EmbeddedDatabaseMan.IsConfigured)
            {
                await Console.Error.WriteLineAsync("Embedded database has already been created but no connection string is available.").ConfigureAwait(false);
                return -1;
            }

            await Console.Out.WriteLineAsync("Initializing embedded database...").ConfigureAwait(false);
            // The result carries Succeeded, the process output for error reporting, and the server
            // connection string used by the steps that follow.
            var res = await Embedded.EmbeddedDatabaseMan.InitializeDatabaseAsync().ConfigureAwait(false);
            if (!res.Succeeded)
            {
                await Console.Error.WriteLineAsync($"Initialization failed with exit code {res.ProcessOutput.ExitCode}.").ConfigureAwait(false);
                foreach (var line in res.ProcessOutput.Lines)
                    await Console.Error.WriteLineAsync(line.Text).ConfigureAwait(false);

                return -1;
            }

            await Console.Out.WriteLineAsync("Embedded database initialized.").ConfigureAwait(false);
            await Console.Out.WriteLineAsync("Starting embedded database...").ConfigureAwait(false);
            // The server must be running before the database can be created on it; a nonzero exit
            // code from the start process ends setup with its output echoed to stderr.
            var startOutput = await Embedded.EmbeddedDatabaseMan.StartDatabaseAsync().ConfigureAwait(false);
            if (startOutput.ExitCode != 0)
            {
                await Console.Error.WriteLineAsync($"Embedded database failed to start with exit code {startOutput.ExitCode}.").ConfigureAwait(false);
                foreach (var line in startOutput.Lines)
                    await Console.Error.WriteLineAsync(line.Text).ConfigureAwait(false);

                return -1;
            }

            await Console.Out.WriteLineAsync("Embedded database is online.").ConfigureAwait(false);
            await Console.Out.WriteLineAsync("Creating proget database...").ConfigureAwait(false);
            try
            {
                // Uses the server-level connection string from initialization; any failure is
                // reduced to its message and -1.
                await Embedded.EmbeddedDatabaseMan.CreateProGetDatabaseAsync(res.ConnectionString).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                await Console.Error.WriteLineAsync("Failed to create proget database: " + ex.Message).ConfigureAwait(false);
                return -1;
            }

            // Keeps the server address and credentials from initialization but switches the
            // database to the one just created; this string is stored in shared configuration and
            // also used for the configuration writes below.
            var csb = new NpgsqlConnectionStringBuilder(res.ConnectionString) { Database = "proget" };
            var connString = csb.ToString();
            // Must come before the updater call, which reads SharedConfig.PostgresConnectionString
            // to find the new database.
            SharedConfig.AddPostgreSqlConnection(connString, true);
            await Console.Out.WriteLineAsync("Initializing database schema...").ConfigureAwait(false);
            // Applies the PostgreSQL script archive that sits next to the executable to the newly
            // created database.
            var updateResult = await Privobex.DbUpdater.ConsoleHost.RunAsync([
                "update",
                Path.Combine(AppContext.BaseDirectory, "SqlScriptsPostgres.zip"),
                "--platform=pgsql",
                "--connection-string=" + SharedConfig.PostgresConnectionString
            ]).ConfigureAwait(false);

            // A failed schema update is only reported here; the method still goes on and returns
            // 1000.
            if (updateResult != 0)
                await Console.Error.WriteLineAsync("Database schema failed to initialize.").ConfigureAwait(false);
            else
                await Console.Out.WriteLineAsync("Database schema initialized.").ConfigureAwait(false);

            // The optional init file is expected in the parent directory of the embedded data
            // directory.
            var initConfigPath = Path.Combine(Path.GetDirectoryName(Embedded.EmbeddedDatabaseMan.DataDirectory)!, ".initconfig.json");
            if (File.Exists(initConfigPath))
            {
                using (var initConfigStream = File.OpenRead(initConfigPath))
                {
                    // Deserializes through the source-generated context; a JSON "null" document
                    // yields null and skips the configuration writes.
                    var initConfig = await JsonSerializer.DeserializeAsync(initConfigStream, InitConfigJsonContext.Default.InitConfig).ConfigureAwait(false);
                    if (initConfig is not null)
                    {
                        await Console.Out.WriteLineAsync("Initializing configuration values...").ConfigureAwait(false);
                        using (var conn = new NpgsqlConnection(connString))
                        {
                            // One connection is opened and shared by all four writes, then
                            // disposed at the end of the block.
                            await conn.OpenAsync().ConfigureAwait(false);
                            // Values go straight to the database through the stored procedure,
                            // overwriting whatever is there; SetConfig skips null or empty values.
                            SetConfig("Extensions.ExtensionsPath", initConfig.ExtensionsPath, conn);
                            SetConfig("Extensions.CommonCachePath", initConfig.ExtensionsCommonCachePath, conn);
                            SetConfig("Extensions.BuiltInExtensionsPath", initConfig.BuiltInExtensionsPath, conn);
                            SetConfig("Storage.PackagesRootPath", initConfig.PackagesRootPath, conn);
                            await Console.Out.WriteLineAsync("Configuration values written.").ConfigureAwait(false);
                        }
                    }
                }
            }

            // 1000 tells RunAsync the database was just created and the process should return
            // without hosting; through upgradedb it becomes the exit code as-is.
            return 1000;

            // Calls the Configuration_SetValue procedure with positional parameters $1 and $2 on
            // the already-open connection, and does nothing when the value is null or empty.
            static void SetConfig(string name, string? value, NpgsqlConnection conn)
            {
                if (!string.IsNullOrEmpty(value))
                {
                    using var cmd = new NpgsqlCommand("CALL \"Configuration_SetValue\"($1, $2)", conn);
                    cmd.Parameters.AddWithValue(name);
                    cmd.Parameters.AddWithValue(value);

                    cmd.ExecuteNonQuery();
                }
            }
        }

        await Console.Out.WriteLineAsync($"ProGet version is {typeof(Program).Assembly.GetName().Version}.").ConfigureAwait(false);

        // Null when the stored version is missing, cannot be parsed, or cannot be read; a null
        // value never equals the assembly version, so the updater always runs in that case.
        var currentVersion = GetCurrentVersion();
        await Console.Out.WriteLineAsync($"Current DB schema version is {currentVersion?.ToString() ?? "unknown"}.").ConfigureAwait(false);
        // Matching versions need no update and return 0, which skips the updater, the init file
        // and the upgrade notification.
        if (currentVersion == typeof(Program).Assembly.GetName().Version)
            return 0;

        await Console.Out.WriteLineAsync("Updating database schema...").ConfigureAwait(false);

        int result;
        // The SQL Server script archive is used unless PostgreSQL is enabled, in which case the
        // PostgreSQL archive and the pgsql platform switch are passed instead.
        if (!SharedConfig.PostgresEnabled)
        {
            result = await Privobex.DbUpdater.ConsoleHost.RunAsync([
                "update",
                Path.Combine(AppContext.BaseDirectory, "SqlScripts.zip"),
                "--connection-string=" + SharedConfig.ConnectionString
            ]).ConfigureAwait(false);
        }
        else
        {
            result = await Privobex.DbUpdater.ConsoleHost.RunAsync([
                "update",
                Path.Combine(AppContext.BaseDirectory, "SqlScriptsPostgres.zip"),
                "--platform=pgsql",
                "--connection-string=" + SharedConfig.PostgresConnectionString
            ]).ConfigureAwait(false);
        }

        // Reads the version again after the updater finishes; the updater's exit code is not
        // checked before this line.
        await Console.Out.WriteLineAsync($"Updated to version {GetCurrentVersion()?.ToString() ?? "unknown"}").ConfigureAwait(false);

        // Applies to Windows with SQL Server only. Unlike the embedded path, values go through
        // ProGetConfig and fill only settings that are still empty, so existing configuration is
        // kept.
        if (OperatingSystem.IsWindows() && !SharedConfig.PostgresEnabled)
        {
            // The init file here lives in the common application data folder, under a folder named
            // after the product.
            var initConfigPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "ProGet", ".initconfig.json");
            if (File.Exists(initConfigPath))
            {
                using (var initConfigStream = File.OpenRead(initConfigPath))
                {
                    var initConfig = await JsonSerializer.DeserializeAsync(initConfigStream, InitConfigJsonContext.Default.InitConfig).ConfigureAwait(false);
                    if (initConfig is not null)
                    {
                        await Console.Out.WriteLineAsync("Initializing configuration values...").ConfigureAwait(false);
                        if (!string.IsNullOrEmpty(initConfig.ExtensionsPath) && string.IsNullOrEmpty(ProGetConfig.Extensions.ExtensionsPath))
                            ProGetConfig.Extensions.ExtensionsPath = initConfig.ExtensionsPath;
                        if (!string.IsNullOrEmpty(initConfig.ExtensionsCommonCachePath) && string.IsNullOrEmpty(ProGetConfig.Extensions.CommonCachePath))
                            ProGetConfig.Extensions.CommonCachePath = initConfig.ExtensionsCommonCachePath;
                        if (!string.IsNullOrEmpty(initConfig.BuiltInExtensionsPath) && string.IsNullOrEmpty(ProGetConfig.Extensions.BuiltInExtensionsPath))
                            ProGetConfig.Extensions.BuiltInExtensionsPath = initConfig.BuiltInExtensionsPath;
                        if (!string.IsNullOrEmpty(initConfig.PackagesRootPath) && string.IsNullOrEmpty(ProGetConfig.Storage.PackagesRootPath))
                            ProGetConfig.Storage.PackagesRootPath = initConfig.PackagesRootPath;
                        await Console.Out.WriteLineAsync("Configuration values written.").ConfigureAwait(false);
                    }
                }
            }
        }

        // An upgrade notification is only considered when the previous schema version was known.
        if (currentVersion is not null)
        {
            string? message = null;
            var newVersion = typeof(Program).Assembly.GetName().Version!;
            // Formats as "20", then Major, a dot and Build, leaving out Minor; Major 5 and Build 7
            // give "205.7".
            var fromVersionFormatted = $"20{currentVersion.Major}.{currentVersion.Build}";
            var toVersionFormatted = $"20{newVersion.Major}.{newVersion.Build}";

            // Only upgrades get a message: a different Major picks the release-notes text,
            // otherwise a different Minor or Build picks the change-list text, and a change in
            // Revision alone gives no message.
            if (currentVersion < newVersion)
            {
                if (currentVersion.Major != newVersion.Major)
                {
                    message = $"The upgrade has been completed successfully, and the system is operating as expected. This was a major upgrade, and you can read the release notes here:\nhttps://docs.vendor.example/proget-upgrade-20{newVersion.Major}\n\nThe upgrade notes will indicate if any additional actions are required. Please report any issues through the [standard support channels](https://vendor.example/support).";
                }
                else if (currentVersion.Minor != newVersion.Minor || currentVersion.Build != newVersion.Build)
                {
                    message = $"The upgrade has been completed successfully, and the system is operating as expected. A list of changes between {fromVersionFormatted} to {toVersionFormatted} is available on MyPrivobex:\nhttps://my.vendor.example/downloads/upgrade?product=ProGet&fromVersion={fromVersionFormatted}&toVersion={toVersionFormatted}\"\n\nNo special action is required at this time. Please report any issues through the [standard support channels](https://vendor.example/support).";
                }

            }
            // Sits outside the upgrade check, so any change of Major, including a downgrade, turns
            // off vulnerability-assessment replication.
            if (currentVersion.Major != newVersion.Major)
            {
                // disable export to vuln services by default for major upgrades
                ProGetConfig.Replication.VulnAssessmentReplicationEnabled = false;
            }
            // Any failure while adding the notification is swallowed so it cannot change the
            // update result.
            if (message is not null)
            {
                try
                {
                    DB.Notifications_AddNotification("ProGet has been upgraded from " + fromVersionFormatted + " to " + toVersionFormatted, message);
                }
                catch { }
            }
        }

        // Hands back the updater's exit code from whichever archive was applied.
        return result;
    }

    [SupportedOSPlatform("windows")]
    private static partial class ServiceControlSecurity
    {
        /// <summary>
        /// Flag telling SetNamedSecurityInfo that only the DACL argument is being applied.
        /// </summary>
        private const uint DACL_SECURITY_INFORMATION = 0x00000004;

        /// <summary>
        /// Binds to the UTF-16 entry point of SetNamedSecurityInfo in advapi32; null arrays leave
        /// the owner, group or SACL unchanged.
        /// </summary>
        [LibraryImport("advapi32.dll", EntryPoint = "SetNamedSecurityInfoW", StringMarshalling = StringMarshalling.Utf16)]
        private static partial uint SetNamedSecurityInfo(
            string pObjectName,
            SE_OBJECT_TYPE ObjectType,
            uint SecurityInfo,
            [In] byte[]? psidOwner,
            [In] byte[]? psidGroup,
            [In] byte[]? pDacl,
            [In] byte[]? pSacl);

        /// <summary>
        /// Values are numbered implicitly from 0, so SE_SERVICE is 2; reordering members would
        /// change the value passed to Windows.
        /// </summary>
        private enum SE_OBJECT_TYPE : uint
        {
            SE_UNKNOWN_OBJECT_TYPE = 0,
            SE_FILE_OBJECT,
            SE_SERVICE,
            SE_PRINTER,
            SE_REGISTRY_KEY,
            SE_LMSHARE,
            SE_KERNEL_OBJECT,
            SE_WINDOW_OBJECT,
            SE_DS_OBJECT,
            SE_DS_OBJECT_ALL,
            SE_PROVIDER_DEFINED_OBJECT,
            SE_WMIGUID_OBJECT,
            SE_REGISTRY_WOW64_32KEY,
        }

        /// <summary>
        /// Writes the managed DACL into a byte array sized to its BinaryLength and applies it to
        /// the named service; a nonzero return is a Win32 error code thrown as Win32Exception.
        /// </summary>
        public static void SetServiceSecurity(string serviceName, DiscretionaryAcl dacl)
        {
            var daclArr = new byte[dacl.BinaryLength];
            dacl.GetBinaryForm(daclArr, 0);

            uint result = SetNamedSecurityInfo(
                pObjectName: serviceName,
                ObjectType: SE_OBJECT_TYPE.SE_SERVICE,
                SecurityInfo: DACL_SECURITY_INFORMATION,
                psidOwner: null,
                psidGroup: null,
                pDacl: daclArr,
                pSacl: null);

            if (result != 0)
                throw new Win32Exception((int)result);
        }
    }

    /// <summary>
    /// Groups the database maintenance subcommands under the "database" verb.
    /// </summary>
    private sealed class DatabaseCommand : IConsoleCommandContainer
    {
        public static string Name => "database";
        public static string Description => "Commands for performing database maintenance operations";

        public static void Configure(ICommandBuilder builder)
        {
            builder.WithCommand<DumpCommand>()
              .WithCommand<RestoreCommand>()
              .WithCommand<ImportCommand>()
              .WithCommand<ExportCommand>()
              .WithCommand<QueryCommand>();
        }

        public sealed class DumpCommand : IConsoleCommand
        {
            public static string Name => "dump";
            public static string Description => "Writes a database backup to a file";

            public static void Configure(ICommandBuilder builder) => builder.WithOption<FileOption>();
            /// <summary>
            /// Streams an embedded database backup into the file named by --file, echoes progress
            /// lines to the console, and returns the backup call's result as the exit code.
            /// </summary>
            public static async Task<int> ExecuteAsync(CommandContext context, CancellationToken cancellationToken)
            {
                var filePath = context.GetOption<FileOption>();
                await Console.Out.WriteLineAsync($"Writing database backup to {filePath}...").ConfigureAwait(false);
                // File.Create overwrites an existing file, unlike the export command, which
                // refuses to.
                using var outputStream = File.Create(filePath);

                return await Embedded.EmbeddedDatabaseMan.BackupDatabaseAsync(outputStream, Console.WriteLine).ConfigureAwait(false);
            }

            public sealed class FileOption : IConsoleOption
            {
                public static bool Required => true;
                public static string Name => "--file";
                public static string Description => "Output file for database backup";
            }
        }

        public sealed class RestoreCommand : IConsoleCommand
        {
            public static string Name => "restore";
            public static string Description => "Restores a database backup";

            public static void Configure(ICommandBuilder builder) => builder.WithOption<FileOption>();

            public static async Task<int> ExecuteAsync(CommandContext context, CancellationToken cancellationToken)
            {
                var filePath = context.GetOption<FileOption>();
                await Console.Out.WriteLineAsync($"Restoring database from backup file {filePath}...").ConfigureAwait(false);
                // Progress lines go to stdout and error lines to stderr through the two callbacks;
                // the restore result becomes the exit code.
                return await Embedded.EmbeddedDatabaseMan.RestoreDatabaseAsync(filePath, Console.WriteLine, Console.Error.WriteLine).ConfigureAwait(false);
            }

            public sealed class FileOption : IConsoleOption
            {
                public static bool Required => true;
                public static string Name => "--file";
                public static string Description => "Input file for database backup";
            }
        }

        public sealed class ImportCommand : IConsoleCommand
        {
            public static string Name => "import";
            public static string Description => "Import from a database export file";

            public static void Configure(ICommandBuilder builder) => builder.WithOption<FileOption>();

            /// <summary>
            /// Runs synchronously and returns completed tasks: -1 when the file is missing or the
            /// import throws, otherwise 0.
            /// </summary>
            public static Task<int> ExecuteAsync(CommandContext context, CancellationToken cancellationToken)
            {
                // The path is resolved against the current directory before the existence check
                // and before it is handed to the importer.
                var filePath = Path.GetFullPath(context.GetOption<FileOption>());
                if (!File.Exists(filePath))
                {
                    CM.WriteError<FileOption>("File not found");
                    return Task.FromResult(-1);
                }

                try
                {
                    // Set before BeginImport so the importer's log lines reach the console; the
                    // handler is static and stays set for the rest of the process.
                    DatabaseImporter.LogMessageHandler = Console.WriteLine;
                    DatabaseImporter.BeginImport(filePath, true);
                }
                catch (Exception ex)
                {
                    // The full exception, stack trace included, is printed and the command returns
                    // -1.
                    CM.WriteError($"Error importing database: {ex}");
                    return Task.FromResult(-1);
                }

                return Task.FromResult(0);
            }

            public sealed class FileOption : IConsoleOption
            {
                public static bool Required => true;
                public static string Name => "--file";
                public static string Description => "Input file for database import";
            }
        }

        public sealed class ExportCommand : IConsoleCommand
        {
            public static string Name => "export";
            public static string Description => "Export database to file";

            public static void Configure(ICommandBuilder builder) => builder.WithOption<FileOption>();

            public static async Task<int> ExecuteAsync(CommandContext context, CancellationToken cancellationToken)
            {
                // The path is resolved to a full path, and an existing file stops the export with
                // -1, so export never overwrites.
                var filePath = Path.GetFullPath(context.GetOption<FileOption>());
                if (File.Exists(filePath))
                {
                    CM.WriteError<FileOption>("File already exists");
                    return -1;
                }

                CM.WriteLine("Exporting database to ", new TextSpan(filePath, ConsoleColor.White), "...");
                // The stream is disposed when the method returns, and the command's cancellation
                // token is passed to the export.
                using var stream = File.Create(filePath);
                await DatabaseExporter.ExportDatabaseAsync(stream, cancellationToken).ConfigureAwait(false);
                CM.WriteLine("Export complete.");

                return 0;
            }

            public sealed class FileOption : IConsoleOption
            {
                public static bool Required => true;
                public static string Name => "--file";
                public static string Description => "Output file for database export";
            }
        }

        public sealed class QueryCommand : IConsoleCommand
        {
            /// <summary>
            /// A comma or double quote anywhere in a value forces it to be quoted.
            /// </summary>
            private static readonly SearchValues<char> CsvEscapeValues = SearchValues.Create(",\"");
            /// <summary>
            /// Whitespace forces quoting only at the first or last position of a value; see
            /// CsvEscape.
            /// </summary>
            private static readonly SearchValues<char> CsvWhiteSpaceValues = SearchValues.Create(" \t\r\n");

            public static string Name => "query";
            /// <summary>
            /// The empty description together with Undisclosed keeps this command out of the help
            /// output.
            /// </summary>
            public static string Description => string.Empty; // this command is otherwise undocumented, and only exists as an emergency tool for support
            public static bool Undisclosed => true;

            public static void Configure(ICommandBuilder builder) => builder.WithOption<FileOption>();
            public static Task<int> ExecuteAsync(CommandContext context, CancellationToken cancellationToken) => Task.FromResult(Query(context.GetOption<FileOption>()));

            /// <summary>
            /// Reads SQL from a file, or from stdin when the file is "-", runs it on whichever
            /// backend is enabled, and prints a header row of column names, one CSV line per row,
            /// and a final blank line. Only the reader's first result set is printed.
            /// </summary>
            private static int Query(string file)
            {
                string sql;
                // "-" reads stdin until end of input, so piped SQL works without a temporary file.
                if (file == "-")
                {
                    sql = Console.In.ReadToEnd();
                }
                else
                {
                    // A missing file is reported against --file and the command returns -1 before
                    // any connection is opened.
                    if (!File.Exists(file))
                    {
                        CM.WriteError<FileOption>(file + " not found.");
                        return -1;
                    }

                    sql = File.ReadAllText(file);
                }

                if (SharedConfig.PostgresEnabled)
                {
                    // The null-forgiving operator relies on PostgresEnabled implying that a
                    // PostgreSQL connection string exists.
                    using var conn = new NpgsqlConnection(SharedConfig.PostgresConnectionString!);
                    conn.Open();
                    using var cmd = new NpgsqlCommand(sql, conn);

                    using var reader = cmd.ExecuteReader();
                    // The header row uses CsvEscape on each column name, in ordinal order.
                    Console.WriteLine(string.Join(',', Enumerable.Range(0, reader.FieldCount).Select(f => CsvEscape(reader.GetName(f)))));
                    while (reader.Read())
                        Console.WriteLine(string.Join(',', Enumerable.Range(0, reader.FieldCount).Select(f => CsvEscapeValue(reader.GetValue(f)))));
                }
                else
                {
                    // The SQL Server branch mirrors the PostgreSQL one, using the SqlClient
                    // connection and reader types.
                    using var conn = new SqlConnection(SharedConfig.ConnectionString);
                    conn.Open();
                    using var cmd = new SqlCommand(sql, conn);

                    using var reader = cmd.ExecuteReader();
                    Console.WriteLine(string.Join(',', Enumerable.Range(0, reader.FieldCount).Select(f => CsvEscape(reader.GetName(f)))));
                    while (reader.Read())
                        Console.WriteLine(string.Join(',', Enumerable.Range(0, reader.FieldCount).Select(f => CsvEscapeValue(reader.GetValue(f)))));
                }

                Console.WriteLine();

                return 0;

                // Strings go through CsvEscape, byte arrays become Base64, DateTime uses the
                // round-trip "o" format, and other values use ToString unquoted; DBNull's ToString
                // is empty, so NULL columns print as empty fields.
                static string CsvEscapeValue(object value)
                {
                    return value switch
                    {
                        string s => CsvEscape(s),
                        byte[] b => Convert.ToBase64String(b),
                        DateTime d => d.ToString("o"),
                        _ => value?.ToString() ?? string.Empty
                    };
                }
            }

            /// <summary>
            /// Returns an empty field for null or empty input, and otherwise wraps the value in
            /// quotes with inner quotes doubled when it needs escaping. Examples: a"b gives "a""b",
            /// " x" is quoted because it starts with a space, and "a b" stays unquoted because its
            /// space is neither first nor last.
            /// </summary>
            private static string CsvEscape(string value)
            {
                if (string.IsNullOrEmpty(value))
                    return string.Empty;

                var span = value.AsSpan();
                if (span.ContainsAny(CsvEscapeValues) || span.IndexOfAny(CsvWhiteSpaceValues) == 0 || span.LastIndexOfAny(CsvWhiteSpaceValues) == (span.Length - 1))
                    return "\"" + value.Replace("\"", "\"\"") + "\"";

                return value;
            }

            public sealed class FileOption : IConsoleOption
            {
                public static bool Required => true;
                public static string Name => "--file";
                public static string Description => "File name of the SQL script to run. Use - to read from stdin";
            }
        }
    }

    // we don't have an attribute to control trimming of just a for an entire class, so need to exclude here
    [UnconditionalSuppressMessage("Trimming", "IL2111", Justification = "Options are constructed by the Program")]
    [UnconditionalSuppressMessage("Trimming", "IL2119", Justification = "Options are constructed by the Program")]
    [SupportedOSPlatform("windows")]
    private sealed class InstallCommand : IConsoleCommand
    {
        /// <summary>
        /// Registers the executable as a Windows service after removing any service that already
        /// has the same name.
        /// </summary>
        public static string Name => "install";
        public static string Description => "Installs the ProGet service as a Windows service.";

        public static void Configure(ICommandBuilder builder)
        {
            builder.WithOption<WebFlag>()
                .WithOption<UserOption>()
                .WithOption<PasswordOption>();
        }

        public static Task<int> ExecuteAsync(CommandContext context, CancellationToken cancellationToken)
        {
            // The password may be absent and is then passed as null; the user falls back to the
            // built-in network service account.
            Install(context.HasFlag<WebFlag>(), context.GetOption<UserOption>(), context.GetOptionOrDefault<PasswordOption>());
            return Task.FromResult(0);
        }

        /// <summary>
        /// Deletes any existing service with the same name, then creates one whose command line is
        /// the quoted exe path followed by "run serviceonly -s" (or "run both -s" with --web); at
        /// startup FixLegacyArguments turns the bare mode word into --mode.
        /// </summary>
        private static void Install(bool web, string user, string? password)
        {
            using (var service = WindowsService.GetService(ProGetService.Name))
            {
                if (service != null)
                {
                    Console.WriteLine("Service " + ProGetService.Name + " already exists; attempting to uninstall...");
                    service.Delete();
                    Console.WriteLine("Service removed.");
                }
            }

            // web flag is used when refreshing the Windows service after an upgrade from a pre-2019 version (which used webonly as the default mode)
            var modeArg = web ? "both" : "serviceonly";

            // The executable path is derived by replacing ".dll" in the assembly location with
            // ".exe".
            var file = typeof(Program).Assembly.Location.Replace(".dll", ".exe");
            var path = $"\"{file}\" run {modeArg} -s";
            Console.WriteLine("Attempting to create service " + ProGetService.Name + "...");
            // The service handle is disposed as soon as the description has been set.
            using (var service = WindowsService.CreateService(ProGetService.Name, ProGetService.FriendlyName, path, user, password))
            {
                service.Description = ProGetService.Description;

                Console.WriteLine("Service installed.");
            }
        }

        /// <summary>
        /// Hidden flag that switches the installed mode from serviceonly to both.
        /// </summary>
        public sealed class WebFlag : IConsoleFlagOption { public static string Name => "--web"; public static string Description => string.Empty; public static bool Undisclosed => true; }
        public sealed class UserOption : IConsoleOption
        {
            public static bool Required => true;
            public static string Name => "--user";
            public static string Description => "The user name of the service account.";
            /// <summary>
            /// The static property uses "new" to replace the interface's default value with the
            /// network service account.
            /// </summary>
            public static new string DefaultValue => "NT AUTHORITY\\NETWORK SERVICE";
        }
        public sealed class PasswordOption : IConsoleOption
        {
            public static bool Required => false;
            public static string Name => "--password";
            public static string Description => "The password of the service account.";
        }
    }

    private sealed class LicenseCommand : IConsoleCommandContainer
    {
        public static string Name => "license";
        public static string Description => "Manage ProGet's license key.";

        public static void Configure(ICommandBuilder builder) => builder.WithCommand<SetCommand>();

        private sealed class SetCommand : IConsoleCommand
        {
            public static string Name => "set";
            public static string Description => "Sets ProGet's license key.";

            public static void Configure(ICommandBuilder builder) => builder.WithOption<KeyOption>();

            /// <summary>
            /// The key is checked by constructing a license key object; any exception is shown
            /// against --key and nothing is stored, so only a key that parses is saved.
            /// </summary>
            public static Task<int> ExecuteAsync(CommandContext context, CancellationToken cancellationToken)
            {
                var key = context.GetOption<KeyOption>();
                try
                {
                    _ = new ProGetLicenseKey(key);
                }
                catch (Exception ex)
                {
                    CM.WriteError<KeyOption>(ex.Message);
                    return Task.FromResult(-1);
                }

                ProGetConfig.Licensing.SetKey(key);
                return Task.FromResult(0);
            }

            public sealed class KeyOption : IConsoleOption
            {
                public static bool Required => true;
                public static string Name => "--key";
                public static string Description => "License key to use";
            }
        }
    }

    private sealed class ResetAdminPasswordCommand : IConsoleCommand
    {
        public static string Name => "resetadminpassword";
        public static string Description => "Switches to the built-in user directory and changes the Admin account password to \"Admin\".";

        public static void Configure(ICommandBuilder builder)
        {
            // nothing to configure
        }

        /// <summary>
        /// Makes the built-in user directory the only enabled one, turns on username/password
        /// sign-in and turns off integrated and SAML sign-in, then ensures an Administrators group,
        /// an Admin user with password "Admin", and an Administer role granted to that group.
        /// </summary>
        public static Task<int> ExecuteAsync(CommandContext context, CancellationToken cancellationToken)
        {
            Console.WriteLine("Ensuring user directories exist...");
            // The directory name comes from the DisplayName attribute and is null if the attribute
            // is absent.
            var name = typeof(BuiltInUserDirectory).GetCustomAttribute<DisplayNameAttribute>()?.DisplayName;
            var configurationXML = Persistence.SerializeToPersistedObjectXml(new BuiltInUserDirectory());

            DB.UserDirectories_CreateOrUpdateDirectory(name, configurationXML, null, 1);

            Console.WriteLine("Enabling only BuiltInDirectory...");
            // Disables every directory, including directory 1, so the following line must run
            // afterwards to leave directory 1 enabled and all others disabled.
            foreach (var d in DB.UserDirectories_GetDirectories())
                DB.UserDirectories_SetEnabled(d.UserDirectory_Id, false);

            DB.UserDirectories_SetEnabled(1, true);

            Console.WriteLine("Setting UsernamePasswordAuthenticationEnabled to true...");
            ProGetConfig.Web.UsernamePasswordAuthenticationEnabled = true;

            Console.WriteLine("Setting IntegratedAuthenticationEnabled to false...");
            ProGetConfig.Web.IntegratedAuthenticationEnabled = false;

            Console.WriteLine("Setting SAMLAuthenticationEnabled to false...");
            ProGetConfig.Web.SAMLAuthenticationEnabled = false;

            Console.WriteLine("Ensuring \"Administrators\" group...");
            // The group is created only when no group name matches "Administrators"
            // case-insensitively.
            var adminGroup = DB.Users_GetGroups().FirstOrDefault(g => string.Equals(g.Group_Name, "Administrators", StringComparison.OrdinalIgnoreCase));
            if (adminGroup is null)
                DB.Users_CreateGroup("Administrators");

            Console.WriteLine("Ensuring \"Admin\" user ...");
            // Creates or updates the Admin user with membership in Administrators given as groups
            // XML.
            DB.Users_CreateOrUpdateUser("Admin", "Admin", null, "<groups><group>Administrators</group></groups>");

            Console.WriteLine("Setting \"Admin\" password to \"Admin\"...");
            BuiltInUserDirectory.SetPassword("Admin", "Admin");

            Console.WriteLine("Ensuring \"Administer\" task ...");
            // An existing Administer role is updated by id, or created when none exists; its task
            // list is a comma-joined list of every task id present at this moment.
            var adminTask = DB.Security_GetRoles().FirstOrDefault(r => string.Equals(r.Role_Name, "Administer", StringComparison.OrdinalIgnoreCase));
            int? roleId = DB.Security_CreateOrUpdateRole(
                roleId: adminTask?.Role_Id,
                name: "Administer",
                description: "Allows unrestricted access to all functionality within ProGet.",
                taskIds: string.Join(",", DB.Security_GetTasks().Select(t => t.Task_Id.ToString()))
            );

            Console.WriteLine("Assigning \"Administer\" task ...");
            // Grants the role to the Administrators group, using the returned role id.
            DB.Security_AddPrivilege(null, "Administrators", "G", roleId, null, null, "G");

            Console.WriteLine("Admin account reset.");
            return Task.FromResult(0);
        }
    }

    private sealed class RunCommand : IConsoleCommand
    {
        /// <summary>
        /// Parsed from --mode, which defaults to "both"; it selects which hosted services are
        /// started.
        /// </summary>
        private enum WebServerMode { Both, ServiceOnly, WebOnly }

        public static string Name => "run";
        public static string Description => "Runs the ProGet service.";

        public static void Configure(ICommandBuilder builder)
        {
            builder.WithOption<ModeOption>()
                .WithOption<RunAsServiceFlag>()
                .WithOption<LinuxContainerFlag>()
                .WithOption<UrlsOption>()
                .WithOption<SupervisorPidOption>()
                .WithOption<ControlPipeOption>()
                .WithOption<DatabaseImportFileOption>()
                .WithOption<UnsupervisedOption>();
        }

        /// <summary>
        /// Without --unsupervised the process hosts only SupervisorService, which is not added in
        /// WebOnly mode; with it, the services run in-process through RunAsync. Either way the exit
        /// code is read from Environment.ExitCode, which RunAsync sets to -1 on a bad control pipe
        /// argument.
        /// </summary>
        public static async Task<int> ExecuteAsync(CommandContext context, CancellationToken cancellationToken)
        {
            var mode = context.GetEnumValue<ModeOption, WebServerMode>();

            if (context.HasFlag<UnsupervisedOption>())
            {
                // The supervisor PID is passed only when the option is present and parses as an
                // int; otherwise null.
                await RunAsync(
                    mode,
                    context.GetOptionOrDefault<UrlsOption>(),
                    context.TryGetOption<SupervisorPidOption, int>(out var supervisorPid) ? supervisorPid : null,
                    context.GetOptionOrDefault<ControlPipeOption>(),
                    context.GetOptionOrDefault<DatabaseImportFileOption>(),
                    cancellationToken
                ).ConfigureAwait(false);
            }
            else
            {
                var hostBuilder = CreateHostBuilder();
                if (mode != WebServerMode.WebOnly)
                    hostBuilder.Services.AddHostedService<SupervisorService>();

                await hostBuilder.Build().RunAsync(cancellationToken).ConfigureAwait(false);
            }
            return Environment.ExitCode;
        }

        [UnconditionalSuppressMessage("Trimming", "IL3050:RequiresDynamicCode", Justification = "Program uses reflection in non-AOT context")]
        private static async Task RunAsync(WebServerMode mode, string? urls, int? supervisorPid, string? controlPipe, string? databaseImportFile, CancellationToken cancellationToken)
        {
            // A control pipe is rejected off Windows with exit code -1 before anything else
            // starts.
            if (!OperatingSystem.IsWindows() && !string.IsNullOrEmpty(controlPipe))
            {
                Console.Error.WriteLine("--controlPipe is only supported on Windows.");
                Environment.ExitCode = -1;
                return;
            }

            // Console logging is added first so output from the schema update below is visible.
            Logger.TryAddMessenger<ConsoleMessenger>();

            // Import mode needs PostgreSQL and a non-blank import file; it skips the schema update
            // and the background service.
            bool importMode = SharedConfig.PostgresEnabled && !string.IsNullOrWhiteSpace(databaseImportFile);

            if (!importMode)
            {
                int updateResult;
                try
                {
                    // Any exception from the update is mapped to -1 so the host still starts.
                    updateResult = await UpdateDatabaseSchemaAsync().ConfigureAwait(false);
                }
                catch
                {
                    updateResult = -1;
                }

                // 1000 means a new embedded database was just created; the method returns without
                // hosting and leaves the exit code unchanged.
                if (updateResult == 1000)
                {
                    await Console.Out.WriteLineAsync("Database was initialized. Restarting service process...").ConfigureAwait(false);
                    return;
                }
                else if (updateResult != 0)
                {
                    // Any other nonzero result is reported through DatabaseMan and the host still
                    // starts.
                    DatabaseMan.ChangeScriptError();
                }
            }

            // These messengers are added only after the schema step, since they report through
            // subscriptions and the database.
            Logger.TryAddMessenger<SubscriptionMessenger>();
            Logger.TryAddMessenger<DatabaseErrorMessenger>();

            if (importMode)
            {
                // The database is marked unavailable before the import begins.
                DatabaseMan.MarkUnavailable();
                DatabaseImporter.BeginImport(databaseImportFile!, false);
            }

            var builder = CreateHostBuilder();
            builder.Services.AddHttpClient();

            if (!importMode)
            {
                // The background service starts in both or serviceonly mode, but never in import
                // mode.
                if (mode == WebServerMode.Both || mode == WebServerMode.ServiceOnly)
                    builder.Services.AddHostedService<ProGetService>();
            }

            // The web service starts in both or webonly mode, import mode included.
            if (mode == WebServerMode.Both || mode == WebServerMode.WebOnly)
                builder.Services.AddHostedService<ProGetWebService>();

            // --urls only triggers a deprecation warning and has no other effect.
            if (!string.IsNullOrEmpty(urls))
                Logger.Warning("--urls argument has been deprecated and is now ignored.");

            var watchTasks = new List<Task>(2);

            if (supervisorPid is not null)
                watchTasks.Add(WatchSupervisorPidAsync(supervisorPid.GetValueOrDefault(), cancellationToken));

            if (OperatingSystem.IsWindows() && !string.IsNullOrEmpty(controlPipe))
                watchTasks.Add(WatchControlPipeAsync(controlPipe!, cancellationToken));

            // With watchers, the host stops when either watcher completes or RestartMan signals a
            // restart; without them it runs on the command's token only.
            if (watchTasks.Count > 0)
            {
                using var cts = new CancellationTokenSource();
                // ContinueWith fires whenever the first watcher finishes, whatever the reason, and
                // cancels the linked token.
                _ = Task.WhenAny(watchTasks).ContinueWith(_ => cts.Cancel());

                using var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(cts.Token, RestartMan.RestartToken);
                await builder.Build().RunAsync(linkedCts.Token).ConfigureAwait(false);
            }
            else
            {
                await builder.Build().RunAsync(cancellationToken).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Opens the inherited anonymous pipe from its handle string and reads one byte at a time;
        /// the task completes on byte 'E', at end of stream, or on any error, and each of these
        /// stops the host.
        /// </summary>
        [SupportedOSPlatform("windows")]
        internal static async Task WatchControlPipeAsync(string pipeHandleAsString, CancellationToken cancellationToken = default)
        {
            try
            {
                using var pipeClient = new AnonymousPipeClientStream(PipeDirection.In, pipeHandleAsString);
                var buffer = new byte[1];
                while (await pipeClient.ReadAsync(buffer, cancellationToken).ConfigureAwait(false) > 0)
                {
                    if (buffer[0] == (byte)'E')
                        return;
                }
            }
            catch {  /* ignored */ }
        }

        /// <summary>
        /// Completes when the supervisor process exits; an unknown PID makes GetProcessById throw,
        /// so the task completes at once and the host shuts down.
        /// </summary>
        internal static async Task WatchSupervisorPidAsync(int pid, CancellationToken cancellationToken = default)
        {
            try
            {
                using var process = Process.GetProcessById(pid);
                await process.WaitForExitAsync(cancellationToken).ConfigureAwait(false);
            }
            catch { /* ignored */ }
        }

        [UnconditionalSuppressMessage("Trimming", "IL2111", Justification = "Options are constructed by the Program")]
        [UnconditionalSuppressMessage("Trimming", "IL2119", Justification = "Options are constructed by the Program")]
        private sealed class ModeOption : IConsoleEnumOption<WebServerMode>
        {
            public static bool Required => false;
            public static string Name => "--mode";
            public static string Description => string.Empty;
            public static bool Undisclosed => true;
            /// <summary>
            /// "both" is used when --mode is absent, which maps to WebServerMode.Both.
            /// </summary>
            public static new string DefaultValue => "both";
        }

        /// <summary>
        /// Declared so command lines carrying -s, such as the one written by install, parse
        /// successfully; ExecuteAsync does not read it.
        /// </summary>
        private sealed class RunAsServiceFlag : IConsoleFlagOption { public static string Name => "-s"; public static string Description => string.Empty; public static bool Undisclosed => true; }
        private sealed class LinuxContainerFlag : IConsoleFlagOption { public static string Name => "--linuxContainer"; public static string Description => string.Empty; public static bool Undisclosed => true; }
        private sealed class UrlsOption : IConsoleOption { public static bool Required => false; public static string Name => "--urls"; public static string Description => string.Empty; public static bool Undisclosed => true; }
        private sealed class SupervisorPidOption : IConsoleOption { public static bool Required => false; public static string Name => "--supervisorPid"; public static string Description => string.Empty; public static bool Undisclosed => true; }
        private sealed class ControlPipeOption : IConsoleOption { public static bool Required => false; public static string Name => "--controlPipe"; public static string Description => string.Empty; public static bool Undisclosed => true; }
        private sealed class DatabaseImportFileOption : IConsoleOption { public static bool Required => false; public static string Name => "--databaseImportFile"; public static string Description => string.Empty; public static bool Undisclosed => true; }
        private sealed class UnsupervisedOption : IConsoleFlagOption { public static string Name => "--unsupervised"; public static string Description => string.Empty; public static bool Undisclosed => true; }
    }

    [SupportedOSPlatform("windows")]
    private sealed class UninstallCommand : IConsoleCommand
    {
        public static string Name => "uninstall";
        public static string Description => "Uninstalls the ProGet Windows service.";

        public static void Configure(ICommandBuilder builder)
        {
            // nothing to configure
        }

        /// <summary>
        /// Tries to stop the service and waits without a timeout until it is stopped, ignoring any
        /// error, then deletes it if it exists; returns 0 in every case that does not throw.
        /// </summary>
        public static Task<int> ExecuteAsync(CommandContext context, CancellationToken cancellationToken)
        {
            if (!OperatingSystem.IsWindows())
                throw new PlatformNotSupportedException();

            try
            {
                using var sc = new System.ServiceProcess.ServiceController(ProGetService.Name); // ServiceController only supported on Windows
                if (sc.CanStop)
                {
                    Console.WriteLine("Stopping service " + ProGetService.Name + "...");
                    sc.Stop();
                    sc.WaitForStatus(System.ServiceProcess.ServiceControllerStatus.Stopped);
                }
            }
            catch { /* ignored */ }

            // The handle from GetService is disposed in the finally block on every path.
            var service = WindowsService.GetService(ProGetService.Name);
            try
            {
                if (service != null)
                {
                    Console.WriteLine("Uninstalling service " + ProGetService.Name + "...");
                    service.Delete();
                    Console.WriteLine("Service removed.");
                }
                else
                {
                    Console.WriteLine("Service " + ProGetService.Name + " is not installed.");
                }

                return Task.FromResult(0);
            }
            finally
            {
                service?.Dispose();
            }
        }
    }

    private sealed class UpgradeDbCommand : IConsoleCommand
    {
        public static string Name => "upgradedb";
        public static string Description => "Upgrades the database schema version to this version of ProGet.";

        public static void Configure(ICommandBuilder builder)
        {
            // nothing to configure
        }

        /// <summary>
        /// Returns the update result directly as the exit code, including 1000 after embedded
        /// initialization.
        /// </summary>
        public static Task<int> ExecuteAsync(CommandContext context, CancellationToken cancellationToken) => UpdateDatabaseSchemaAsync();
    }

    [JsonSourceGenerationOptions]
    [JsonSerializable(typeof(InitConfig))]
    private sealed partial class InitConfigJsonContext : JsonSerializerContext;
    /// <summary>
    /// Shape of .initconfig.json; with default source-generation options, JSON property names must
    /// match these names exactly, including case.
    /// </summary>
    private sealed class InitConfig
    {
        public string? ExtensionsPath { get; set; }
        public string? ExtensionsCommonCachePath { get; set; }
        public string? BuiltInExtensionsPath { get; set; }
        public string? PackagesRootPath { get; set; }
    }

    /// <summary>
    /// Reads Diagnostics.DbVersion from the configuration table and returns null when the value is
    /// missing, unparsable, or the database call throws.
    /// </summary>
    internal static Version? GetCurrentVersion()
    {
        try
        {
            var strVer = DB.Configuration_GetValue("Diagnostics.DbVersion")?.Value_Text;
            // The result of TryParse is ignored because a failed parse leaves ver null, which is
            // the value wanted.
            Version.TryParse(strVer, out var ver);
            return ver;
        }
        catch
        {
            return null;
        }
    }
}

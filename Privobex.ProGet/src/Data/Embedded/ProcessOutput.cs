using System.Collections.Immutable;

namespace Privobex.ProGet.Data.Embedded;

/// <summary>
/// Represents the output of a process, including the exit code and the output lines.
/// </summary>
/// <param name="Lines">Output lines.</param>
/// <param name="ExitCode">Exit code of the process.</param>
public sealed record ProcessOutput(ImmutableArray<ProcessOutputLine> Lines, int ExitCode);

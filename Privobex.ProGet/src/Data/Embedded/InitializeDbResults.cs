/*
 * Pairs the captured initdb output with the connection string, which stays null after failure;
 * Succeeded checks only the exit code.
 */
#nullable enable


namespace Privobex.ProGet.Data.Embedded;

public sealed record InitializeDbResults(ProcessOutput ProcessOutput, string? ConnectionString)
{
    public bool Succeeded => this.ProcessOutput.ExitCode == 0;
}

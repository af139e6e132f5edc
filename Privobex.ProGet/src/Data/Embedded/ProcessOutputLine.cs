/*
 * One captured line of child process output; Error is true for stderr lines.
 */
namespace Privobex.ProGet.Data.Embedded;

public readonly record struct ProcessOutputLine(string Text, bool Error = false);

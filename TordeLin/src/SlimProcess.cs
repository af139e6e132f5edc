using System.Diagnostics;
using System.Threading.Tasks;

namespace TordeLin
{
    /// <summary>
    /// Runs a program without a window and waits for it to exit.
    /// </summary>
    internal static class SlimProcess
    {
        public static async Task<int> RunAsync(string fileName, string arguments)
        {
            using var process = Process.Start(new ProcessStartInfo(fileName, arguments) { UseShellExecute = false, CreateNoWindow = true })!;
            await process.WaitForExitAsync();
            return process.ExitCode;
        }
    }
}

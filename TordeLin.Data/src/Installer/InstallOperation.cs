using System;
using System.IO;
using System.Threading.Tasks;

#nullable enable

namespace TordeLin.Installer;

/// <summary>
/// A long-running step the hub shows while it runs: a line of text and a progress percentage, or
/// an indeterminate progress when no amount is known.
/// </summary>
public abstract class InstallOperation : ViewModel
{
    private string? currentOperation;
    private bool indeterminateProgress = true;
    private int progress;

    public string? CurrentOperation { get => this.currentOperation; protected set => this.SetValue(ref this.currentOperation, value); }
    public bool IndeterminateProgress { get => this.indeterminateProgress; protected set => this.SetValue(ref this.indeterminateProgress, value); }
    /// <summary>
    /// Percent done, from 0 to 100.
    /// </summary>
    public int Progress { get => this.progress; protected set => this.SetValue(ref this.progress, value); }

    /// <summary>
    /// For a step that reports no progress: Progress moves on with the time elapsed, reaching 99
    /// after the given duration, until the progress is made indeterminate again.
    /// </summary>
    protected void StartFakeProgress(TimeSpan duration)
    {
        var started = DateTime.UtcNow;
        _ = Task.Run(async () =>
        {
            while (!this.IndeterminateProgress && this.Progress < 99)
            {
                this.Progress = (int)Math.Min(99, (DateTime.UtcNow - started) / duration * 100);
                await Task.Delay(500);
            }
        });
    }

    /// <summary>
    /// Copies source to destination; with a length above zero, Progress follows the bytes copied,
    /// otherwise the progress stays indeterminate.
    /// </summary>
    protected async Task DownloadWithProgressAsync(Stream source, Stream destination, long length)
    {
        this.IndeterminateProgress = length <= 0;
        this.Progress = 0;

        var buffer = new byte[81920];
        long copied = 0;
        int read;
        while ((read = await source.ReadAsync(buffer)) > 0)
        {
            await destination.WriteAsync(buffer.AsMemory(0, read));
            copied += read;
            if (length > 0)
                this.Progress = (int)(copied * 100 / length);
        }
    }
}

using System.IO.MemoryMappedFiles;
using System.Security.Cryptography;
using Privobex.Agents.Hosting;

namespace Privobex.Agents.Tests;

public class SharedMemoryTests
{
    [Fact]
    public async Task Messenger_PassesMessageLargerThanItsBuffer()
    {
        // Outside Windows the name is the path of the file that backs the shared memory.
        var name = OperatingSystem.IsWindows() ? Guid.NewGuid().ToString("N") : Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        using var server = SharedMemoryMessenger.Create(name, 64);
        using var client = SharedMemoryMessenger.Connect(name, 64);
        var payload = RandomNumberGenerator.GetBytes(300);

        var sending = client.SendMessageAsync(new byte[] { 1, 2 }, new MemoryStream(payload));
        using var message = await server.GetNextMessageAsync().WaitAsync(TimeSpan.FromSeconds(20));
        await sending.WaitAsync(TimeSpan.FromSeconds(20));

        Assert.Equal([1, 2, .. payload], ((MemoryStream)message!).ToArray());
    }

    [Fact]
    public void CircularBuffer_WrapsAroundItsEnd()
    {
        using var file = MemoryMappedFile.CreateNew(null, 16);
        using var view = file.CreateViewAccessor();
        var writer = new CircularBufferWriter(view.SafeMemoryMappedViewHandle, 8, 0);
        var reader = new CircularBufferReader(view.SafeMemoryMappedViewHandle, 8, 0);
        var buffer = new byte[8];

        Assert.Equal(5, writer.Write([1, 2, 3, 4, 5]));
        Assert.Equal(5, reader.Read(buffer));
        // Three bytes fit before the end, four more at the start; one byte always stays free.
        Assert.Equal(7, writer.Write([6, 7, 8, 9, 10, 11, 12, 13]));
        Assert.Equal(0, writer.Write([14]));
        Assert.Equal(7, reader.Read(buffer));
        Assert.Equal([6, 7, 8, 9, 10, 11, 12], buffer[..7]);
        Assert.Equal(0, reader.Read(buffer));
    }
}

using Privobex.ProGet.Service;

namespace Privobex.ProGet.Tests;

[Collection("shared configuration")]
public class CommandLineTests
{
    [Fact]
    public async Task LicenseSetRefusesTheKey()
    {
        var error = new StringWriter();
        var original = Console.Error;
        // Console.Error is process-wide, so it is put back in finally even when Main throws.
        Console.SetError(error);
        try
        {
            var exitCode = await Program.Main(["license", "set", "--key", "ABC-123"]);
            Assert.Equal(-1, exitCode);
        }
        finally
        {
            Console.SetError(original);
        }

        Assert.Contains("The license key is not valid.", error.ToString());
    }
}

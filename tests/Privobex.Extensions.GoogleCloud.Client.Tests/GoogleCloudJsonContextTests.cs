using System.Text.Json;
using Privobex.Extensions.GoogleCloud.Client;

namespace Privobex.Extensions.GoogleCloud.Client.Tests;

public class GoogleCloudJsonContextTests
{
    [Fact]
    public void ReadsStorageResponsesWithNumbersAsStrings()
    {
        var json = """{"items":[{"name":"a/b.nupkg","bucket":"bk","size":"1234"}],"nextPageToken":"t2","prefixes":["a/"]}""";
        var list = JsonSerializer.Deserialize(json, GoogleCloudJsonContext.Default.StorageObjectListResponse)!;
        Assert.Equal("a/b.nupkg", list.Items![0].Name);
        Assert.Equal(1234, list.Items[0].Size);
        Assert.Equal("t2", list.NextPageToken);
        Assert.Equal(["a/"], list.Prefixes!);

        var rewrite = JsonSerializer.Deserialize("""{"done":false,"rewriteToken":"r","totalBytesRewritten":"10","objectSize":"20"}""", GoogleCloudJsonContext.Default.RewriteResponse)!;
        Assert.False(rewrite.Done);
        Assert.Equal(10, rewrite.TotalBytesRewritten);
    }
}

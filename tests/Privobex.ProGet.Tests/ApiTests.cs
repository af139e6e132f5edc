using System.Net;
using System.Net.Http.Headers;
using System.Text;
using Newtonsoft.Json.Linq;

namespace Privobex.ProGet.Tests;

[Collection("shared configuration")]
public sealed class ApiTests(LicensedWebApplication app) : IClassFixture<LicensedWebApplication>
{
    [Fact]
    public async Task ManagementApiCreatesListsGetsUpdatesAndDeletesAFeed()
    {
        using var http = AdminClient();
        var create = await http.PostAsync("api/management/feeds/create", Json(new { name = "mgmt-feed", feedType = "universal", description = "made by the API" }));
        Assert.True(create.StatusCode == HttpStatusCode.Created, await create.Content.ReadAsStringAsync());
        Assert.Equal("made by the API", (string?)JObject.Parse(await create.Content.ReadAsStringAsync())["description"]);

        var list = JArray.Parse(await http.GetStringAsync("api/management/feeds/list"));
        Assert.Contains(list, f => (string?)f["name"] == "mgmt-feed" && (string?)f["feedType"] == "universal");

        var update = await http.PostAsync("api/management/feeds/update/mgmt-feed", Json(new { description = "changed", active = false }));
        Assert.True(update.StatusCode == HttpStatusCode.Created, await update.Content.ReadAsStringAsync());
        var got = JObject.Parse(await http.GetStringAsync("api/management/feeds/get/mgmt-feed"));
        Assert.Equal("changed", (string?)got["description"]);
        Assert.False((bool?)got["active"]);

        var delete = await http.PostAsync("api/management/feeds/delete/mgmt-feed", null);
        Assert.True(delete.StatusCode == HttpStatusCode.OK, await delete.Content.ReadAsStringAsync());
        Assert.Equal(HttpStatusCode.NotFound, (await http.GetAsync("api/management/feeds/get/mgmt-feed")).StatusCode);
    }

    private HttpClient AdminClient()
    {
        var http = app.CreateClient();
        http.DefaultRequestHeaders.Add("X-ApiKey", "Admin:Admin");
        return http;
    }

    private static StringContent Json(object body) => new(Newtonsoft.Json.JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json");
}

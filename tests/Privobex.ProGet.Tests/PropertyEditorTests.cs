using System.ComponentModel;
using System.Net;
using Privobex.Extensibility.FileSystems;
using Privobex.Extensions.Credentials;
using Privobex.ProGet.Data;
using Privobex.Serialization;

namespace Privobex.ProGet.Tests;

/// <summary>
/// The settings forms of the administration pages, whose fields are the property editors.
/// </summary>
[Collection("shared configuration")]
public sealed class PropertyEditorTests(LicensedWebApplication app) : IClassFixture<LicensedWebApplication>
{
    // Ids the credential page gives its controls: the name box, then the editor's user name and
    // password boxes, then the save button.
    private const string Name = "ah1", UserName = "ah2", Password = "ah3", Save = "ah4";

    [Fact]
    public async Task CredentialPageSavesTheUserNameAndPasswordTypedIntoItsEditors()
    {
        using var http = await app.SignInAsync();

        var form = await http.GetStringAsync("administration/credentials/edit");
        Assert.Contains($"<input id=\"{Password}\" name=\"{Password}\" type=\"password\" />", form);

        var save = await http.PostAsync("administration/credentials/edit", LicensedWebApplication.PageForm(Save, "click", (Name, "Deploy"), (UserName, "deployer"), (Password, "s3cret")));
        Assert.Equal(HttpStatusCode.OK, save.StatusCode);

        var saved = Assert.Single(DB.Credentials_GetCredentials(), c => c.Credential_Name == "Deploy");
        var credentials = Assert.IsType<UsernamePasswordCredentials>(Persistence.DeserializeFromPersistedObjectXml(saved.Configuration_Xml));
        Assert.Equal("deployer", credentials.UserName);
        Assert.Equal("s3cret", AH.Unprotect(credentials.Password));
        Assert.Contains("Deploy", await http.GetStringAsync("administration/credentials"));
    }

    [Fact]
    public async Task PasswordLeftEmptyKeepsTheStoredSecret()
    {
        var id = DB.Credentials_CreateOrUpdateCredential("Kept", null, Persistence.SerializeToPersistedObjectXml(new UsernamePasswordCredentials { UserName = "old", Password = AH.CreateSecureString("s3cret") })).Value;
        using var http = await app.SignInAsync();

        var form = await http.GetStringAsync($"administration/credentials/edit?CredentialId={id}");
        Assert.Contains($"<input id=\"{UserName}\" name=\"{UserName}\" type=\"text\" value=\"old\" />", form);
        Assert.Contains("placeholder=\"unchanged\"", form);

        await http.PostAsync($"administration/credentials/edit?CredentialId={id}", LicensedWebApplication.PageForm(Save, "click", (Name, "Kept"), (UserName, "new"), (Password, "")));

        var credentials = (UsernamePasswordCredentials)Persistence.DeserializeFromPersistedObjectXml(DB.Credentials_GetCredential(id).Configuration_Xml);
        Assert.Equal("new", credentials.UserName);
        Assert.Equal("s3cret", AH.Unprotect(credentials.Password));
    }

    [Fact]
    public async Task PackageStorePageSavesEachKindOfFieldOfTheStoreType()
    {
        var feedId = DB.Feeds_CreateFeed("editors", "NuGet", null).Value;
        var url = $"administration/feeds/configure-package-store?FeedId={feedId}&PackageStoreType={Uri.EscapeDataString(typeof(BucketFileSystem).FullName + "," + typeof(BucketFileSystem).Assembly.GetName().Name)}";
        using var http = await app.SignInAsync();

        var form = await http.GetStringAsync(url);
        Assert.Contains("<label>Prefixes: (one per line)</label>", form);
        Assert.Contains("<option value=\"2\">West</option>", form);
        Assert.Contains("type=\"number\"", form);
        Assert.Contains("type=\"checkbox\"", form);

        // ah1..ah5: bucket, part size, secure, region, prefixes; ah6: save. A part size that is no
        // number is stored as 0.
        var save = await http.PostAsync(url, LicensedWebApplication.PageForm("ah6", "click", ("ah1", "pkgs"), ("ah2", "x"), ("ah3", "true"), ("ah4", "2"), ("ah5", "a\r\nb")));
        Assert.Equal(HttpStatusCode.Found, save.StatusCode);

        var store = Assert.IsType<BucketFileSystem>(Persistence.DeserializeFromPersistedObjectXml(DB.Feeds_GetFeed(feedId).PackageStoreConfiguration_Xml));
        Assert.Equal(("pkgs", 0, true, BucketRegion.West), (store.Bucket, store.PartSize, store.Secure, store.Region));
        Assert.Equal(["a", "b"], store.Prefixes);
    }

    public enum BucketRegion { East = 1, West = 2 }

    /// <summary>
    /// A package store with one setting of each kind the editors handle.
    /// </summary>
    public sealed class BucketFileSystem : FileSystem
    {
        [Persistent] public string? Bucket { get; set; }
        [Persistent, DisplayName("Part size")] public int PartSize { get; set; } = 5;
        [Persistent] public bool Secure { get; set; }
        [Persistent] public BucketRegion Region { get; set; } = BucketRegion.East;
        [Persistent] public string[]? Prefixes { get; set; }

        public override bool CaseSensitive => true;
        public override Task<Stream?> OpenReadAsync(string fileName, FileAccessHints hints = FileAccessHints.None, CancellationToken cancellationToken = default) => throw new NotSupportedException();
        public override Task<Stream> CreateFileAsync(string fileName, FileAccessHints hints = FileAccessHints.None, CancellationToken cancellationToken = default) => throw new NotSupportedException();
        public override Task DeleteFileAsync(string fileName, CancellationToken cancellationToken = default) => throw new NotSupportedException();
        public override Task CreateDirectoryAsync(string directoryName, CancellationToken cancellationToken = default) => throw new NotSupportedException();
        public override Task DeleteDirectoryAsync(string directoryName, bool recursive, CancellationToken cancellationToken = default) => throw new NotSupportedException();
        public override Task<FileSystemItem?> GetInfoAsync(string path, CancellationToken cancellationToken = default) => throw new NotSupportedException();
        public override IAsyncEnumerable<FileSystemItem> ListContentsAsync(string path, CancellationToken cancellationToken = default) => throw new NotSupportedException();
    }
}

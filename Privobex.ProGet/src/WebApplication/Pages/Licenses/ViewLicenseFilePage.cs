/*
 * Displays one license file in a popup window, chosen by a hex hash from the query string. The
 * page shows the license definition's name, the file description and the file's UTF-8 text. When
 * the definition has several files, it links to the others through this same page.
 */
using System.Text;
using Privobex.ProGet.Licenses;
using Privobex.Serialization;
using Privobex.Web.Controls;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Licenses;

[PageTitle("View License File")]
[Privobex.Web.PageFree.CanonicalUrl("/licenses/files/view")]
internal sealed class ViewLicenseFilePage: ProGetSimplePage, Privobex.Web.IPrivilegesValidator
{
    [QueryStringArgument]
    public string? FileHash { get; set; }

    /// <summary>
    /// The privilege validator is empty, so this page runs no privilege check of its own.
    /// </summary>
    void Privobex.Web.IPrivilegesValidator.ValidatePrivileges() { }

    protected override Privobex.Web.Controls.FauxMasterPage FauxMasterPage => Privobex.Web.Controls.FauxMasterPages.PopupWindowPage;

    public static string BuildUrl(string fileHashString) => HttpArgumentProvider.BuildUrl<ViewLicenseFilePage>(Arg(nameof(FileHash), fileHashString));
    /// <summary>
    /// Byte hashes are converted to a hex string and go through the string overload.
    /// </summary>
    public static string BuildUrl(byte[] fileHash) => BuildUrl(new Serialization.HexString(fileHash).ToString());

    protected override void CreateChildControls()
    {
        var allData = LicenseMan.AllLicenseData;
        var fileHash = Privobex.Serialization.HexString.Parse(this.FileHash);

        // Matches by comparing hash bytes element by element. If no file matches, an
        // HttpArgumentException for FileHash is thrown.
        var licenseFile = allData.LicenseFiles.FirstOrDefault(l => l.File_Hash_Bytes.SequenceEqual(fileHash.ToByteArray()))
            ?? throw new HttpArgumentException(nameof(FileHash), $"License File (Hash={this.FileHash}) not found.");
        var definition = LicenseMan.GetLicenseDefinition(licenseFile.License_Id);

        this.Title = $"View {definition}";

        this.HeadContent.Add(new StyleBlock("body { margin: 10px; }"));

        // The pre-line style keeps the file's line breaks while collapsing runs of spaces.
        this.MainContent.Add(
            new H2(this.Title) { Style = "margin-bottom:0;" },
            new P(new I(licenseFile.File_Description_Text)) { Style = "margin-top:0;" },
            new Div(PrivobexLib.UTF8Encoding.GetString(licenseFile.File_Contents_Bytes)) { Style = "border: 1px solid #ccc; margin:5px; padding: 5px;white-space: pre-line;" }
        );

        // Runs only when the definition lists more than one hash. The current hash is excluded,
        // and each other hash links back to this page, labeled with its first 8 characters.
        if (definition.FileHashes.Length > 1)
        {
            this.MainContent.Add(
                new P(
                    "Alternate text: ", 
                    from h in definition.FileHashes
                    where h != fileHash
                    select new A(new Element("code", h.ToString()[..8])
                    {
                    })
                    {
                        Href = BuildUrl(h.ToString())
                    }
                )
            );
        }
    }
}

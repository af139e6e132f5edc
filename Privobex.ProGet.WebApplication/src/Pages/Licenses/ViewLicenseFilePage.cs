/*
 * Shows the stored text of one license file in a popup window, found by the hex hash in the query
 * string. Links to the other texts of the same license follow it. The lookup searches the cached
 * license data, and an unknown hash ends in an argument error.
 */
using Privobex.PrivobexLib;
using Privobex.ProGet.Licenses;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Licenses;

[PageTitle("View License File")]
[CanonicalUrl("/licenses/files/view")]
internal sealed class ViewLicenseFilePage : ProGetSimplePage, IPrivilegesValidator
{
    [QueryStringArgument]
    public string FileHash { get; set; }

    void IPrivilegesValidator.ValidatePrivileges()
    {
    }

    /// <summary>
    /// Uses the popup-window layout, matching the PopupHyperlink that opens this page from the
    /// list.
    /// </summary>
    protected override FauxMasterPage FauxMasterPage => FauxMasterPages.PopupWindowPage;

    public static string BuildUrl(string fileHashString) => HttpArgumentProvider.BuildUrl<ViewLicenseFilePage>(Arg("FileHash", fileHashString));
    /// <summary>
    /// Converts raw hash bytes to their hex string and reuses the string overload.
    /// </summary>
    public static string BuildUrl(byte[] fileHash) => BuildUrl(new HexString(fileHash).ToString());

    protected override void CreateChildControls()
    {
        var data = LicenseMan.AllLicenseData;
        // The hash is parsed from hex once and compared byte for byte against each stored file. If
        // no file matches, an argument error naming FileHash is thrown.
        var fileHash = HexString.Parse(this.FileHash);

        var file = data.LicenseFiles.FirstOrDefault(l => l.File_Hash_Bytes.SequenceEqual(fileHash.ToByteArray()))
            ?? throw new HttpArgumentException(nameof(this.FileHash), "License File (Hash=" + this.FileHash + ") not found.");

        var definition = LicenseMan.GetLicenseDefinition(file.License_Id);
        this.Title = $"View {definition}";

        this.HeadContent.Add(
            new StyleBlock("body { margin: 10px; }")
        );

        // The file bytes are decoded as UTF-8. The pre-line style keeps the text's line breaks
        // while collapsing runs of spaces.
        this.MainContent.Add(
            new H2(this.Title) { Style = "margin-bottom:0;" },
            new P(new I(file.File_Description_Text)) { Style = "margin-top:0;" },
            new Div(UTF8Encoding.GetString(file.File_Contents_Bytes)) { Style = "border: 1px solid #ccc; margin:5px; padding: 5px;white-space: pre-line;" }
        );

        // Alternate texts are listed only when the license has more than one file hash. The
        // current hash is excluded, and each link reopens this page for another hash.
        if (definition.FileHashes.Length > 1)
        {
            this.MainContent.Add(
                new P(
                    "Alternate text: ",
                    definition.FileHashes
                        .Where(h => h != fileHash)
                        .Select(h => new A(new Element("code", h.ToString(8))) { Href = BuildUrl(h.ToString()) })
                )
            );
        }
    }
}

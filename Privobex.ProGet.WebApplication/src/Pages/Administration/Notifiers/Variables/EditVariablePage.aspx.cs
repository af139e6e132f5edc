/*
 * Modal form that creates or edits a custom variable scoped either globally or to one feed.
 * ValidatePrivileges checks access against the stored variable's scope. CreateChildControls builds
 * the scope list from what the user may manage and denies access when that list is empty. On save,
 * the trimmed value is parsed to choose a data type code, and the variable is written by a
 * create-or-update call keyed by VariableId before the modal closes.
 */
using System.Linq;
using Privobex.Data;
using Privobex.ExecutionEngine.Variables;
using Privobex.ProGet.Data;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.ProGet.WebApplication.Controls._ToPrivobexLib;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.ClientResources;
using Privobex.Web.ClientStateProviders;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

#nullable enable

namespace Privobex.ProGet.WebApplication.Pages.Administration.Notifiers.Variables;

[ModalPage]
[CanonicalUrl("/administration/notifiers/variables/edit")]
internal sealed class EditVariablePage : ProGetSimplePage, IPrivilegesValidator
{
    [QueryStringArgument(IsOptional = true)]
    public int? VariableId { get; set; }

    /// <summary>
    /// Omitting variableId produces the create form's URL.
    /// </summary>
    public static string BuildUrl(int? variableId = default) => BuildUrl<EditVariablePage>(Arg("VariableId", variableId));

    protected override void CreateChildControls()
    {
        this.Title = (VariableId == null ? "Create" : "Edit") + " Custom Variable";

        // Every later use of variable is null-conditional, so when no record is returned the
        // fields start empty.
        var variable = DB.Variables_GetVariable(this.VariableId);

        var ddlScope = new Select();
        // Only system managers get the global option, whose empty value marks global scope.
        if (WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.ManageSystem))
            ddlScope.Controls.Add(new Option("(global)", ""));
        foreach (var feed in FeedCache.GetAuthorizedFeeds(ProGetSecuredTask.ManageNotifiers))
            ddlScope.Controls.Add(new Option(feed.Feed_Name, feed.Feed_Id.ToString()));
        // For a global variable, the null Feed_Id formats as an empty string, which selects the
        // "(global)" option. When there is no variable at all, the selection stays null.
        ddlScope.SelectedValue = variable?.Feed_Id.ToString();

        // A user with neither system rights nor notifier rights on any feed is denied here.
        if (ddlScope.Controls.Count == 0)
            throw new SecuredTaskDeniedException(ProGetSecuredTask.ManageSystem, WebUserContext.UserInfo?.Name);

        var txtName = new AhTextInput
        {
            MaxLength = 50,
            Required = true,
            Value = variable?.Variable_Name
        };

        var txtValue = new AhTextArea
        {
            Required = true,
            Value = UTF8Encoding.GetString(variable?.Variable_Value ?? []),
            Rows = 3
        };

        var chkHide = new AhCheckboxInput("Obscure the value of this variable from casual viewing")
        {
            Checked = variable?.Sensitive_Indicator == YNIndicator.Yes
        };

        this.MainContent.Add(
            new SlimFormField("Feed scope:", ddlScope),
            new SlimFormField("Name:", txtName),
            new SlimFormField("Value:", txtValue),
            new SlimFormField("Options:", chkHide),
            new ActionButtonContainer(
                new PostBackButtonLink("Save Custom Variable", () =>
                {
                    var value = txtValue.Value.Trim();
                    // Leading sigils $, @ and % are stripped, so "$Foo" and "@Foo" are both saved
                    // as "Foo".
                    var name = txtName.Value.Trim().TrimStart('$', '@', '%');

                    // An array parse gives "V" and a map gives "M". Anything else, including a
                    // failed parse that returns null, gives "S".
                    var dataType = ProcessedString.Parse(value)?.Value switch
                    {
                        ArrayTextValue => "V",
                        MapTextValue => "M",
                        _ => "S"
                    };

                    var variableId = Data.DB.Variables_CreateOrUpdateVariable(
                        name,
                        dataType,
                        UTF8Encoding.GetBytes(txtValue.Value.Trim()),
                        AH.ParseInt(ddlScope.SelectedValue),
                        chkHide.Checked,
                        false,
                        this.VariableId);

                    this.CloseModalWindow();
                }),
                new CloseModalButtonLink()
            )
        );
    }

    void IPrivilegesValidator.ValidatePrivileges()
    {
        // Create requests and ids with no stored variable pass this check; the scope-list check in
        // CreateChildControls still applies to them.
        if (this.VariableId == null)
            return;

        var variable = DB.Variables_GetVariable(this.VariableId);
        if (variable == null)
            return;

        // A global variable requires ManageSystem, while a feed-scoped one requires
        // ManageNotifiers on that particular feed.
        if (variable.Feed_Id == null)
        {
            if (!WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.ManageSystem))
                throw new SecuredTaskDeniedException(ProGetSecuredTask.ManageSystem, WebUserContext.UserInfo?.Name);
        }
        else if (!FeedCache.GetAuthorizedFeeds(ProGetSecuredTask.ManageNotifiers).Any(f => f.Feed_Id == variable.Feed_Id))
        {
            throw new SecuredTaskDeniedException(ProGetSecuredTask.ManageNotifiers, WebUserContext.UserInfo?.Name);
        }
    }
}

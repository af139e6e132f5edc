/*
 * Renders a modal that creates or edits one custom variable, scoped either globally or to a single
 * feed. Privileges are checked per scope: global needs AdministerPackages and a feed needs
 * ManageFeed on that feed. The check runs on load for an existing variable and again for the scope
 * posted on save. The save handler classifies the trimmed value as vector, map or scalar before
 * writing the name, type code, UTF-8 bytes, scope and sensitivity through
 * DB.Variables_CreateOrUpdateVariable.
 */
using Privobex.Data;
using Privobex.ExecutionEngine.Variables;
using Privobex.ProGet.Security;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Serialization;
using Privobex.UPack.Packaging;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using Privobex.ProGet.Data;

namespace Privobex.ProGet.WebApplication.Pages.Administration.Notifiers.Variables;

[ModalPage, CanonicalUrl("/administration/notifiers/variables/edit")]
internal sealed class EditVariablePage : ProGetSimplePage, IPrivilegesValidator
{
    [QueryStringArgument(IsOptional = true)]
    public int? VariableId { get; set; }

    public static string BuildUrl(int? variableId = null) => HttpArgumentProvider.BuildUrl<EditVariablePage>(Arg(nameof(VariableId), variableId));

    protected override void CreateChildControls()
    {
        this.Title = (this.VariableId == null ? "Create" : "Edit") + " Custom Variable";

        var variable = DB.Variables_GetVariable(this.VariableId);
        // An existing variable is checked against its own scope before any of its values are
        // rendered into the form.
        if (variable != null)
            ValidateScopePrivileges(variable.Feed_Id);


        var ddlScope = new Select();

        if (WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.AdministerPackages))
            ddlScope.Controls.Add(new Privobex.Web.Controls.SimpleHtml.Option("(global)", ""));

        foreach (var feed in FeedCache.GetAuthorizedFeeds(ProGetSecuredTask.ManageFeed, false))
            ddlScope.Controls.Add(new Privobex.Web.Controls.SimpleHtml.Option(feed.Feed_Name, feed.Feed_Id.ToString()));


        ddlScope.SelectedValue = variable?.Feed_Id.ToString();
        // A user without AdministerPackages for whom FeedCache returns no manageable feeds gets no
        // scope options and is denied outright.
        if (ddlScope.Controls.Count == 0)
            throw new SecuredTaskDeniedException(ProGetSecuredTask.AdministerPackages, WebUserContext.UserInfo?.Name);

        var txtName = new AhTextInput
        {
            MaxLength = 50,
            Required = true,
            Value = variable?.Variable_Name
        };
        var txtValue = new AhTextArea
        {
            Required = true,
            Value = PrivobexLib.UTF8Encoding.GetString(variable?.Variable_Value ?? []),
            Rows = 3
        };

        var chkHide = new AhCheckboxInput("Obscure the value of this variable from casual viewing")
        {
            Checked = variable?.Sensitive_Indicator == YNIndicator.Yes
        };

        this.MainContent.AhControls(
            new SlimFormField("Feed scope:", ddlScope),
            new SlimFormField("Name:", txtName),
            new SlimFormField("Value:", txtValue),
            new SlimFormField("Options:", chkHide),
            new ActionButtonContainer
            (
                new PostBackButtonLink("Save Custom Variable", () => 
                {
                    var value = txtValue.Value.Trim();
                    string valueType;
                    // Example: a value parsed as an array gives type "V" and a map gives "M";
                    // anything else, including a value Parse returns null for, is stored as "S".
                    switch(ProcessedString.Parse(value)?.Value)
                    {
                        case ArrayTextValue:
                            valueType = "V";
                            break;

                        case MapTextValue:
                            valueType = "M";
                            break;

                        default:
                            valueType = "S";
                            break;
                    }

                    var feedId = AH.ParseInt(ddlScope.SelectedValue);
                    // Checked again with the posted scope, so the posted selection, not just the
                    // list that was rendered, must pass the same rule.
                    ValidateScopePrivileges(feedId);

                    // The name loses any leading $, @ or % sigil, e.g. "@list" is stored as
                    // "list", and ListVariablesPage re-adds a sigil from the type code.
                    DB.Variables_CreateOrUpdateVariable(
                        txtName.Value.Trim().TrimStart('$', '@', '%'),
                        valueType,
                        PrivobexLib.UTF8Encoding.GetBytes(txtValue.Value.Trim()),
                        feedId,
                        chkHide.Checked,
                        false,
                        this.VariableId
                    );

                    this.CloseModalWindow();
                }),
                new CloseModalButtonLink()
            )
        );
    }
    /// <summary>
    /// Left empty because access depends on the variable's feed, which ValidateScopePrivileges
    /// checks inside CreateChildControls and the save handler.
    /// </summary>
    void IPrivilegesValidator.ValidatePrivileges()
    {
    }
    private static void ValidateScopePrivileges(int? feedId)
    {
        if (feedId == null)
            WebUserContext.ValidatePrivileges(ProGetSecuredTask.AdministerPackages);
        else
            WebUserContext.ValidatePrivileges(ProGetSecuredTask.ManageFeed, feedId);
    }
}

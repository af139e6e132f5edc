/*
 * Renders an admin modal that shows whether enhanced SQL Server monitoring can be enabled and lets
 * the user switch the setting on or off. It checks two prerequisites once, when the controls are
 * built: write access to the shared config file and db_owner membership of the database user.
 * Those results drive both the checklist boxes and which buttons appear. Each button's postback
 * handler writes the setting, invalidates the cached configuration and closes the modal. If any
 * step throws, the handler instead swaps the status box for a warning that shows the exception
 * message.
 */
using System.ServiceProcess;
using Privobex.Diagnostics;
using Privobex.ExecutionEngine;
using Privobex.ProGet.Data;
using Privobex.ProGet.Diagnostics;
using Privobex.Serialization;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.Security;
using Privobex.Data;

namespace Privobex.ProGet.WebApplication.Pages.Administration.Database
{
    [ModalPage(Height = 350)]
    [CanonicalUrl("/administration/database/dbo")]
    [PageTitle("Enhanced Database Monitoring & Maintenance")]
    [SecuredTaskRequired(ProGetSecuredTask.ProgetAdmin)]
    internal sealed class ConfigureSqlServerDboPage : ProGetSimplePage
    {
        public static string BuildUrl() => HttpArgumentProvider.BuildUrl<ConfigureSqlServerDboPage>();

        protected override void CreateChildControls()
        {
            var editRights = SharedConfig.CheckEditPermissions();
            // A null result from the check is treated like a negative one, so an undetermined
            // membership shows an unchecked box and hides the Enable button.
            var dbo = DB.CheckSqlServerDbo() ?? false;

            InfoBox featureMessage;

            // Compared with != true so a null setting counts as disabled and shows the
            // requirements checklist rather than the success box.
            if (ProGetConfig.Diagnostics.SqlServerDbo != true)
            {
                featureMessage = new InfoBox(
                    InfoBoxType.Info,
                    new SimpleHtml.P("Enabling this feature will give ProGet the ability to monitor and maintain its SQL Server database, as well as perform tasks like exporting or migrating data."),
                    new Ul(
                        new Li((editRights ? "☑" : "☐"), " ProGet has permission to edit the ProGet.config file"),
                        new Li(dbo ? "☑" : "☐", " The database user specified in the connection string(or used via integrated authentication) must be a member of the db_owner role.")
                    ),
                    new InfoBlock(
                        InfoBlockType.Warning,
                        "You must allow modify permissions on the ProGet.config to ProGet to enable this feature. See the ",
                        PrivobexDocsLink.ConfigurationFile("Installation Configuration documentation"),
                        " documentation for more information."
                    )
                    {
                        Visible = !editRights,
                        Solid = false
                    },
                    new InfoBlock(
                        InfoBlockType.Warning,
                        "You will need to manually add the connection string user as a db_owner on your ProGet database. See the ",
                        PrivobexDocsLink.DatabaseMonitoringAndMaintenance("Database Monitoring and Maintenance"),
                        " documentation for more information"
                    )
                    {
                        Visible = !dbo,
                        Solid = false
                    }
                );
                featureMessage.Classes.Add("monitor-requirements");
            }
            else
            {
                featureMessage = InfoBox.Success("Enhanced Database Monitoring & Maintenance is currently enabled.  See the ", PrivobexDocsLink.DatabaseMonitoringAndMaintenance("Database Monitoring and Maintenance"), " documentation for more information.");
            }

            // Starts empty and hidden; only a failing postback handler fills it with the exception
            // message and reveals it.
            var error = new SimpleHtml.P() { Visible = false };

            // Stays hidden until a handler catches an exception, at which point it takes the place
            // of featureMessage on the re-rendered page.
            var failedMessage = new InfoBox(InfoBoxType.Warning,
                new SimpleHtml.H2("Failed to Enable Database Monitoring & Maintenance"),
                error
            )
            {
                Visible = false
            };

            this.MainContent.Add(
                featureMessage,
                failedMessage,
                new ActionButtonContainer(
                    new PostBackButtonLink("Disable Feature", () =>
                    {
                    try {
                        // The shared config file is rewritten only on non-Linux hosts; on Linux
                        // just the diagnostic setting changes.
                        if (!OperatingSystem.IsLinux())
                        {
                            SharedConfig.UpdateConfigFile(config =>
                            {
                                // Setting both values to null removes the copies that the Enable
                                // handler wrote into the shared config file.
                                config.IntegratedAuthenticationEnabled = null;
                                config.UseHttpsRedirection = null;
                            });
                        }

                        ProGetConfig.Diagnostics.SqlServerDbo = false;
                        // Invalidating after the write makes later reads of ProGetConfig see the
                        // new value; closing the modal comes last and is skipped if any earlier
                        // step throws.
                        ProGetConfig.InvalidateCache();
                        CloseModalWindow();
                    }
                        catch(Exception ex)
                        {
                            // Hiding the status box leaves only the failure warning visible, with
                            // the exception text appended as its own paragraph.
                            featureMessage.Visible = false;
                            error.Controls.Add(new SimpleHtml.P(ex.Message));
                            error.Visible = true;
                            failedMessage.Visible = true;

                        }
                    })
                    {
                        Color = ButtonColor.Red,
                        Solid = true,
                        Visible = ProGetConfig.Diagnostics.SqlServerDbo == true
                    },

                    new PostBackButtonLink("Enable Feature", () =>
                    {
                        try {
                            if (!OperatingSystem.IsLinux())
                            {
                                SharedConfig.UpdateConfigFile(config =>
                                {
                                    // Copies the current web settings into the shared config file
                                    // before the feature is switched on, so both stores hold the
                                    // same values.
                                    config.IntegratedAuthenticationEnabled = ProGetConfig.Web.IntegratedAuthenticationEnabled;
                                    config.UseHttpsRedirection = ProGetConfig.Web.UseHttpsRedirection;
                                });
                            }

                            ProGetConfig.Diagnostics.SqlServerDbo = true;
                            ProGetConfig.InvalidateCache();
                            CloseModalWindow();
                        }
                        catch(Exception ex)
                        {
                            featureMessage.Visible = false;
                            error.Controls.Add(new SimpleHtml.P(ex.Message));
                            error.Visible = true;
                            failedMessage.Visible = true;

                        }

                    })
                    {
                        Color = ButtonColor.Red,
                        Solid = true,
                        Visible = ProGetConfig.Diagnostics.SqlServerDbo != true && dbo && editRights
                    },
                    
                    new CloseModalButtonLink()
                )
            );
        }
    }
}

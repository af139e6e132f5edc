/*
 * Shows the database's transaction ID age advice and a button that runs VACUUM FREEZE. While
 * rendering, it reads the database info using the request's cancellation token. It then picks one
 * of three boxes according to the transaction ID age, below an explanation that is always shown.
 * The postback awaits DatabaseMan.VacuumFreezeAsync and closes the modal once the call returns.
 */
using Privobex.ProGet.Data;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Administration.Database
{
    [CanonicalUrl("/administration/database/vacuum-freeze")]
    [ModalPage]
    [PageTitle("Vacuum Freeze Database")]
    [SecuredTaskRequired(ProGetSecuredTask.ViewAdministration)]
    internal sealed class VacuumFreezeDatabasePage : ProGetSimplePage
    {
        public static string BuildUrl()
        {
            return HttpArgs.HttpArgumentProvider.BuildUrl<VacuumFreezeDatabasePage>();
        }

        protected override async Task CreateChildControlsAsync()
        {
            var dbInfo = await DatabaseMan.GetDatabaseInfoAsync(this.Context.CancellationToken);
            // Missing info counts as age 0, which shows the "normal" box.
            var transactionAge = dbInfo?.TransactionIdAge ?? 0;

            // The three Visible conditions split the range so that exactly one box shows. An age
            // of 1,000,000,000 or more shows the error box, 500,000,000 up to 999,999,999 shows
            // the moderate warning, and anything lower shows the normal box. For example,
            // 750,000,000 shows the moderate warning, and exactly 500,000,000 shows it too.
            this.MainContent.Add(
                InfoBox.Info(
                    new P("PostgreSQL uses a limited pool of transaction IDs to track changes in your database. Over time, especially with \nheavy usage or large cleanups, these IDs can become exhausted if old data isn't properly maintained. When the age \nshown above gets too high, the database risks entering a protective mode that can block new writes."),
                    new P("VACUUM FREEZE safely marks old data as permanently visible, freeing up transaction IDs and resetting the age counter. \nThis is a targeted maintenance operation that helps prevent serious issues before they occur."),
                    new P("This is a potentially time and resource intensive operation depending on the size of your database.")
                ),
                new InfoBox(InfoBoxType.Error, new P("This database's transaction ID age is very high. Is is recommended to run a VACUUM FREEZE as soon as possible to prevent outages."))
                {
                    Visible = transactionAge >= 1_000_000_000
                },
                new InfoBox(InfoBoxType.Warning, new P("This database's transaction ID age is moderately high. Consider running a VACUUM FREEZE in your next maintenance window."))
                {
                    Visible = transactionAge >= 500_000_000 && transactionAge < 1_000_000_000
                },
                new InfoBox(InfoBoxType.Warning, new P("This database's transaction ID age is normal. No action is needed at this time."))
                {
                    Visible = transactionAge < 500_000_000
                },
                new ActionButtonContainer(
                    new ButtonLinks.PostBackButtonLink(
                        "Run Vacuum Freeze",
                        async () =>
                        {
                            // The modal closes only after the freeze finishes. If it throws, the
                            // close is never reached.
                            await DatabaseMan.VacuumFreezeAsync();
                            this.CloseModalWindow();
                        }),
                    new CloseModalButtonLink()
                )
            );
        }
    }
}

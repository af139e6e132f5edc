/*
 * One installation tab: its title, a link to configuration help, a caption and the formatted
 * command to run.
 */
using Privobex.Serialization;
using Privobex.Web.Controls;
using Privobex.Web.Controls.SimpleHtml;

namespace Privobex.ProGet.WebApplication.UnifiedFeedBrowsing
{
    internal sealed class InstallationInstructions
    {
        public string TabTitle { get; set; }
        public string ConfigurationHelpUrl { get; set; }
        public string Caption { get; set; }
        public FormattedText CommandText { get; set; }
    }
}

/*
 * Builds an HTML span that displays an assessment severity by mapping the severity code to CSS
 * classes, plus an inline color style for custom severities. Each constructor hands any content to
 * the base span and then runs the same initialization.
 */
using Privobex.ProGet.Data.Domains;
using Privobex.Web.Controls;
using Privobex.Web.Controls.SimpleHtml;

namespace Privobex.ProGet.WebApplication.Controls
{
    internal sealed class AssessmentSpan : Span
    {
        public AssessmentSpan(string severityCode, int? customColor)
        {
            this.Initialize(severityCode, customColor);
        }

        public AssessmentSpan(string severityCode, int? customColor, object content)
            : base(content)
        {
            this.Initialize(severityCode, customColor);
        }

        public AssessmentSpan(string severityCode, int? customColor, params object[] content)
            : base(content)
        {
            this.Initialize(severityCode, customColor);
        }

        /// <summary>
        /// Every span gets the "assessment" class; exactly one severity class is added after it.
        /// </summary>
        private void Initialize(string severityCode, int? customColor)
        {
            this.Classes.Add("assessment");

            // These are plain string equality checks, so matching is case-sensitive and ordinal.
            if (severityCode == AssessmentSeverityCodes.NotApplicable)
            {
                this.Classes.Add("not-applicable");
            }
            else if (severityCode == AssessmentSeverityCodes.Warning)
            {
                this.Classes.Add("warning");
            }
            else if (severityCode == AssessmentSeverityCodes.Error)
            {
                this.Classes.Add("error");
            }
            else if (severityCode == AssessmentSeverityCodes.Custom)
            {
                // Without a custom color the fallback 0xA6ADB6 is used; the foreground comes from
                // the background color so text stays readable.
                var color = new Color(customColor ?? 0xA6ADB6);
                // Only the custom case sets an inline style; the other severities get a class
                // alone.
                this.Style = $"background-color: {color}; color: {color.GetOptimalForegroundColor()};";
                this.Classes.Add("custom");
            }
            else
            {
                // A null severity code, or any code not matched above, lands here, so the span
                // still carries a severity class.
                this.Classes.Add("unknown");
            }
        }
    }
}

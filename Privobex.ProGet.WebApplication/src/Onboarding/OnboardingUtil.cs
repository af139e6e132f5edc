/*
 * Builds the colored onboarding boxes that tell a new user their next setup step. OnboardingUtil
 * keeps the page and feed it was created with, and its license-blocking method returns one of two
 * boxes depending on whether that step is done. OnboardingInfoBox assembles a box from a checkbox
 * heading, a body, an action line, a guidance line, a Next Step button and an optional image.
 * After construction, ShowGuidanceInsteadOfActionText switches between the action and guidance
 * lines. OnboardingModalInfoBox is a plain info box whose heading is the instruction text.
 */
using System;
using System.Linq;
using Privobex.ProGet.Data;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.ProGet.WebApplication.Pages;

namespace Privobex.ProGet.WebApplication.Onboarding
{
    /// <summary>
    /// Onboarding Utility that will populate onboarding info boxes.
    /// </summary>
    internal sealed class OnboardingUtil
    {
        private readonly ProGetSimplePage page;
        private readonly Feeds.Feed feed;

        /// <summary>
        /// Encapsulates onboarding page + feed info.
        /// </summary>
        /// <param name="pageInContext">ProGetSimplePage</param>
        /// <param name="feedInContext">Feed (optional)</param>
        public OnboardingUtil(ProGetSimplePage pageInContext, Feeds.Feed feedInContext)
        {
            // Both values are only stored here; the feed may be null, as the parameter note says.
            this.page = pageInContext;
            this.feed = feedInContext;
        }

        /// <summary>
        /// Progress (license blocking)
        /// </summary>
        /// <param name="completed">Has the  license blocking option been configured?</param>
        /// <returns>Onboarding info box</returns>
        private OnboardingInfoBox Configure_License_Blocking(bool completed) =>
            completed 
            ? new OnboardingInfoBox(
            "License Blocking Rules are Configured",
            null,
            new SimplePageControl(
                new P("By using third-party, open-source packages in your application, you agree to whatever licensing terms the packages' authors specify. For example, if you were to use a GPL-3.0-licensed package, you would be required to open source your application, and then license it under GPL-3.0. If your organization failed to do that, then it could face a lawsuit from the package authors or other legal liabilities."),
                new P("See our ", PrivobexDocsLink.LicenseDetectionAndBlocking("License Detection and Blocking"), " to learn more.")
            ),     
            actionText: "click the \"Add Script\" button",                                   
            guidanceText: "navigate to Reporting & SCA > Licenses to create a script",      
            imageName: "connect-proget.svg",
            complete: true)
            : new OnboardingInfoBox(                                                         
            "Configure License Blocking Rules",                                             
                null,                                                                       
                new SimplePageControl(                                                      
                    new P("By using third-party, open-source packages in your application, you agree to whatever licensing terms the packages' authors specify. For example, if you were to use a GPL-3.0-licensed package, you would be required to open source your application, and then license it under GPL-3.0. If your organization failed to do that, then it could face a lawsuit from the package authors or other legal liabilities."),
                    new P("See our ", PrivobexDocsLink.LicenseDetectionAndBlocking("License Detection and Blocking"), " to learn more.")
                ),     
                actionText: "click the \"Add Script\" button",                                   
                guidanceText: "navigate to Reporting & SCA > Licenses to create a script",      
                imageName: "connect-proget.svg");

        /// <summary>
        /// A colorful info box with instructions on the "next action step" in the new user onboarding.
        /// </summary>
        internal sealed class OnboardingInfoBox : CuteInfoBox
        {
            /// <summary>
            /// The action wrapper starts visible and the guidance wrapper hidden, so a new box
            /// shows its action line until ShowGuidanceInsteadOfActionText is set to true.
            /// </summary>
            private readonly SimplePageControl ctlAction = new SimplePageControl();
            private readonly SimplePageControl ctlGuidance = new SimplePageControl { Visible = false };
            /// <summary>
            /// ActionText and GuidanceText read and write these literals, so changing those
            /// properties after construction changes the text in the rendered box.
            /// </summary>
            private readonly LiteralHtml ctlActionHtml = new LiteralHtml();
            private readonly LiteralHtml ctlGuidanceHtml = new LiteralHtml();

            /// <summary>
            /// Toggles if the "action"/"to do" notes are visible. Gets negated when called to show guidance.
            /// </summary>
            /// <returns>Whether the message on the box is the "action step" or the "next-step question".</returns>
            public bool ShowGuidanceInsteadOfActionText
            {
                // The setter makes exactly one of the action and guidance wrappers visible. The
                // getter reads the guidance wrapper's visibility.
                get { return ctlGuidance.Visible; }
                // Only the outer wrappers change here. The paragraph inside each keeps the
                // visibility fixed in the constructor, so text that was empty, or that belongs to
                // a completed box, stays hidden even after switching.
                set {
                    ctlAction.Visible = !value;
                    ctlGuidance.Visible = value;
                }
            }

            public string ActionText
            {
                get { return ctlActionHtml.Text; }
                // Setting text later does not make its paragraph visible: a box built with a null
                // actionText keeps that paragraph hidden.
                set { ctlActionHtml.Text = value; }
            }

            public string GuidanceText
            {
                get { return ctlGuidanceHtml.Text; }
                set { ctlGuidanceHtml.Text = value; }
            }

            /// <summary>
            /// Only headingText is required. Setting complete hides the body, the action and
            /// guidance text and the image, but keeps the heading and the Next Step button.
            /// </summary>
            public OnboardingInfoBox(string headingText, string bodyText = null, SimplePageControl bodyContent = null, string actionText = null, string guidanceText = null, string imageName = null, bool complete = false)
            {
                ctlActionHtml.Text = actionText;
                ctlGuidanceHtml.Text = guidanceText;

                // The paragraph shows only for an unfinished box with non-empty text. For example,
                // complete = true hides it even when actionText is "click the Add Script button".
                ctlAction.Controls.Add(
                    new P(new Span(ctlActionHtml) { Class = "todo action" }) { Visible = !complete && !string.IsNullOrEmpty(actionText) }
                );

                ctlGuidance.Controls.Add(
                    new P(new Span(ctlGuidanceHtml) { Class = "todo nextstep" }) { Visible = !complete && !string.IsNullOrEmpty(guidanceText) }
                );

                // A body container is always needed, because its visibility is set below and
                // bodyText may be added to it.
                if (bodyContent == null)
                    bodyContent = new SimplePageControl();

                bodyContent.Visible = !complete;

                // bodyText goes after any controls already in bodyContent, so both arguments can
                // be used together.
                if (bodyText != null)
                    bodyContent.Controls.Add(new P(bodyText));

                // A completed box renders as a success box with a ticked-box glyph in its heading;
                // an unfinished one renders as an info box with an empty-box glyph.
                base.BoxType = complete ? InfoBoxType.Success : InfoBoxType.Info;
                base.Controls.Add(
                    new H2(
                        new Span(complete ? "☑\uFE0E " : "☐\uFE0E ") { Style = "font-family: \"Segoe UI Symbol\";" },
                        headingText
                    ),
                    bodyContent,
                    ctlAction,
                    ctlGuidance,
                    new ActionButtonContainer(
                        new ButtonLink("#", "Next Step »")
                    )
                );
                // The leading space appends to any existing class instead of replacing it.
                base.Class += " onboarding";

                // Show icon if not complete; hide icon if complete
                if (!complete && !string.IsNullOrEmpty(imageName))
                {
                    // imageName is a file name inside the images folder, and the with-otters class
                    // is added only when an image is added.
                    base.Controls.Add(new Img("/resources/images/otters/" + imageName));
                    base.Class += " with-otters";
                }
            }
        }

        /// <summary>
        /// An info box containing onboarding instructions.
        /// </summary>
        internal sealed class OnboardingModalInfoBox : InfoBox
        {
            /// <summary>
            /// Unlike OnboardingInfoBox, this box has no body, button or completion state; the
            /// whole instruction string becomes its heading.
            /// </summary>
            public OnboardingModalInfoBox(string instructions)
            {
                base.Controls.Add(new H2(instructions));
                base.BoxType = InfoBoxType.Info;
            }
        }
    }
}

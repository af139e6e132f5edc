/*
 * Builds a Normal-type info box with the onboarding class that holds a heading, a body and an
 * optional image from the otters images folder. The string overloads wrap their text in H2 and P
 * elements and chain down to the main constructor.
 */
using Privobex.Web.Controls;
using Privobex.Web.Controls.SimpleHtml;

namespace Privobex.ProGet.WebApplication.Onboarding
{
    using Web = Privobex.Web;

    /// <summary>The official InfoBox, with a little bit of color in case you need to be welcoming!  Display in place of a standard InfoBox.</summary>
    internal class CuteInfoBox : InfoBox
    {
        protected CuteInfoBox() { } // permit subclassing

        public CuteInfoBox(H2 heading, SimplePageControl bodyContent, string? imageName = null)
        {
            this.BoxType = Web.Controls.InfoBoxType.Normal;
            this.Controls.AhAdd(heading, bodyContent);
            this.Class += " onboarding";

            // The image and the with-otters class are added only for a non-empty name, after the
            // heading and body, so the image is the last child.
            if (!string.IsNullOrEmpty(imageName))
            {
                this.Controls.Add(new Img("/resources/images/otters/" + imageName));
                this.Class += " with-otters";
            }
        }

        public CuteInfoBox(string headingText, SimplePageControl bodyContent, string? imageName = null) : this(new H2(headingText), bodyContent, imageName) { }

        public CuteInfoBox(string headingText, string bodyText, string? imageName = null, params object[] additionalContent) : this(headingText, MungeBodyContent(bodyText, additionalContent), imageName) { }

        private static SimplePageControl MungeBodyContent(string bodyText, object[] additionalContent)
        {
            var bodyContent = new SimplePageControl(new P(bodyText));
            // Extra content goes after the paragraph; an empty params array leaves the paragraph
            // alone.
            if (additionalContent.Length > 0)
            {
                bodyContent.Controls.AhAdd(additionalContent);
            }

            return bodyContent;
        }
    }
}

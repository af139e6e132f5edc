/*
 * Builds onboarding info boxes from a heading, body content and an optional image, through three
 * constructors that chain down to the H2-based one.
 */
using Privobex.Web.Controls;
using Privobex.Web.Controls.SimpleHtml;

namespace Privobex.ProGet.WebApplication.Onboarding;

internal class CuteInfoBox : InfoBox
{
    protected CuteInfoBox() { }

    public CuteInfoBox(H2 heading, SimplePageControl bodyContent, string? imageName = null) : this()
    {
        this.BoxType = InfoBoxType.Default;
        this.Controls.Add(heading, bodyContent);
        this.Class += " onboarding";
        // An image name adds an img from /resources/images/otters/ after the body, plus the
        // with-otters class; a null or empty name skips both.
        if (!string.IsNullOrEmpty(imageName))
        {
            this.Controls.Add(new Img("/resources/images/otters/" + imageName));
            this.Class += " with-otters";
        }
    }

    public CuteInfoBox(string headingText, SimplePageControl bodyContent, string? imageName = null) :
        this(new H2(headingText), bodyContent, imageName)
    {
    }

    public CuteInfoBox(string headingText, string bodyText, string? imageName = null, params object[] additionalContent) :
        this(headingText, mungeBodyContent(bodyText, additionalContent), imageName)
    {
    }

    /// <summary>
    /// Wraps the text in a paragraph and appends the extra content only when some was passed.
    /// </summary>
    private static SimplePageControl mungeBodyContent(string bodyText, object[] additionalContent)
    {
        var content = new SimplePageControl(new P(bodyText));
        if (additionalContent.Length > 0) content.Controls.Add(additionalContent);
        return content;
    }
}

namespace Privobex.ProGet.WebApplication.UnifiedFeedBrowsing
{
    /// <summary>
    /// Contains raw text along with the format it is written in.
    /// </summary>
    internal sealed class FormattedText
    {
        /// <summary>
        /// Gets or sets the raw text.
        /// </summary>
        public string Text { get; set; }

        /// <summary>
        /// Gets or sets the format of the raw text.
        /// </summary>
        public TextFormat Format { get; set; }
    }
}

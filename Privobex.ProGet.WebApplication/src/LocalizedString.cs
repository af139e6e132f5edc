/*
 * Pairs a localization key with its resolved text and renders that text as HTML. The text is
 * written as markup, not encoded. When the user has dictionary edit mode on, the text is wrapped
 * in a div that links to the edit page for its key. In either case, **x** becomes bold and *x*
 * becomes italic. ToHtmlString runs the same rendering into a string.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using System.Web;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.ProGet.WebApplication.Pages.Administration.Localization;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.SimpleHtml;

namespace Privobex.ProGet.WebApplication;

public sealed partial class LocalizedString : ISimpleControl
{
    public LocalizedString(string key, string value)
    {
        // A null value becomes empty, so Value, ToString and GetHashCode never see null.
        this.Value = value ?? string.Empty;
        this.Key = key;
    }

    public string Value { get; }
    public string Key { get; }

    public override string ToString()
    {
        return this.Value;
    }

    public void WriteHtml(SlimHtmlTextWriter writer)
    {
        if (string.IsNullOrEmpty(this.Value))
            return;

        string buildDictionaryEditControl()
        {
            // The editor uses dotted keys. For example, "FeedTypes/NuGet/Name" becomes
            // "FeedTypes.NuGet.Name".
            var dictionaryKey = this.Key.Replace('/', '.');
            var div = new Div { Class = "dictionary-edit", Title = "Click the edit link to edit translation " + dictionaryKey };
            div.Attributes.Add("data-lhref", EditLanguageValuePage.BuildUrl(dictionaryKey));
            div.Controls.Add(
                new Span(new Svg("/resources/images/icons/pencil.svg") { Class = "dictionary-edit-tooltip-icon" }, "Edit") { Class = "dictionary-edit-tooltip" },
                new Svg("/resources/images/icons/pencil.svg") { Class = "edit-button" },
                new LiteralHtml(this.Value, false)
            );
            return div.ToString();
        }

        string finalString = UserConfig.DictionaryEditModeEnabled
            ? buildDictionaryEditControl()
            : this.Value;

        // Bold runs before italic, so "**a**" is not read as italic. Only the captured text is
        // HTML-encoded. For example, "**Save** *now*" becomes "<b>Save</b> *now*" and then
        // "<b>Save</b> <i>now</i>". In edit mode, the div markup goes through both patterns as
        // well.
        if (finalString.Contains('*'))
        {
            string value = BoldRegex().Replace(finalString, m => "<b>" + HttpUtility.HtmlEncode(m.Groups[1].Value) + "</b>");
            value = ItalicRegex().Replace(value, m => "<i>" + HttpUtility.HtmlEncode(m.Groups[1].Value) + "</i>");
            writer.Write(value);
        }
        else
        {
            writer.Write(finalString);
        }
    }

    public string ToHtmlString()
    {
        return this.ToHtmlString(false);
    }

    public string ToHtmlString(bool disableFormatting)
    {
        using var sw = new StringWriter();
        using (var f = new SlimHtmlTextWriter(sw))
        {
            f.DisableFormatting = disableFormatting;
            this.WriteHtml(f);
        }

        return sw.ToString();
    }

    /// <summary>
    /// Equality and hashing use only Value. Two different keys with the same text therefore compare
    /// equal.
    /// </summary>
    public override bool Equals(object? obj)
    {
        return obj is LocalizedString l && this.Value == l.Value;
    }

    public override int GetHashCode()
    {
        return this.Value.GetHashCode();
    }

    /// <summary>
    /// The lazy .*? with Singleline lets a bold span cross line breaks while ending at the first
    /// closing "**".
    /// </summary>
    [GeneratedRegex(@"\*\*(.*?)\*\*", RegexOptions.Compiled | RegexOptions.Singleline)]
    private static partial Regex BoldRegex();
    [GeneratedRegex(@"\*([^\*]+)\*", RegexOptions.Compiled | RegexOptions.Singleline)]
    private static partial Regex ItalicRegex();
}

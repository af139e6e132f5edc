/*
 * Builds boxed link tiles and the container that groups them on a page. LinkBoxCollection renders
 * its boxes as children and then emits a script that calls LinkBoxCollection.Init with the
 * container's ID. Each box type draws an icon from a CSS class, an image URL or literal text,
 * followed by a title and a description. All three controls request the same script and
 * stylesheet, and add a dark-mode stylesheet only when the user has dark mode on.
 * LinkBoxIcon.Classes turns a feed type into an icon class name.
 */
using System.Collections.Generic;
using Privobex.ProGet.Feeds;
using Privobex.Web;
using Privobex.Web.ClientResources;
using Privobex.Web.Controls;
using Privobex.Web.Controls.SimpleHtml;

namespace Privobex.ProGet.WebApplication.Controls._ToPrivobexLib;

public sealed class LinkBoxCollection : Div
{
	public LinkBoxCollection(params ILinkBoxItem[] boxes)
	{
		// The Init script written after rendering refers to this ID, so the ID must be emitted.
		this.IsIdRequired = true;
		this.Controls.Add(boxes);
	}
	protected override IEnumerable<ClientResource> GetClientResources()
	{
		yield return new JavascriptResource(this.GetType().Assembly, "/Controls/_ToPrivobexLib/LinkBox.cs.js");
		yield return new StylesheetResource(this.GetType().Assembly, "/Controls/_ToPrivobexLib/LinkBox.cs.css");
		if (UserConfig.DarkMode)
			yield return new StylesheetResource(this.GetType().Assembly, "/Controls/_ToPrivobexLib/LinkBox.cs.DarkMode.css");
	}

	protected override void WriteHtml(SlimHtmlTextWriter writer)
	{
		// Inserted at index 0 so this class comes before any classes added by callers.
		this.Classes.Insert(0, "link-box-collection");
		base.WriteHtml(writer);

		// Written after base.WriteHtml so the script follows the container's markup.
		writer.WriteStartTag("script");
		writer.WriteLine("LinkBoxCollection.Init('" + this.ID + "')");
		writer.WriteEndTag();
	}
}

/// <summary>
/// The whole tile is an anchor, so the entire box links to href.
/// </summary>
public sealed class IconCharacterLinkBox : A, ILinkBoxItem
{
	public IconCharacterLinkBox(LinkBoxIconType type, string iconValue, string href, string title, params object[] descriptionContent)
	{
		this.Classes.Add("inline-link-box");
		this.Title = title;
		this.Href = href;

		// Class treats iconValue as CSS classes, Image as an image URL, and any other
		// type as literal text shown in the icon div.
		if (type == LinkBoxIconType.Class)
			this.Controls.Add(new Div { Classes = { "character-icon", iconValue } });
		else if (type == LinkBoxIconType.Image)
			this.Controls.Add(new Img(iconValue) { Class = "character-icon" });
		else
			this.Controls.Add(new Div(iconValue) { Class = "character-icon" });

		this.Controls.Add(
			new H3(this.Title),
			new Div(descriptionContent) { Class = "description" }
		);
	}
	protected override IEnumerable<ClientResource> GetClientResources()
	{
		yield return new JavascriptResource(this.GetType().Assembly, "/Controls/_ToPrivobexLib/LinkBox.cs.js");
		yield return new StylesheetResource(this.GetType().Assembly, "/Controls/_ToPrivobexLib/LinkBox.cs.css");
		if (UserConfig.DarkMode)
			yield return new StylesheetResource(this.GetType().Assembly, "/Controls/_ToPrivobexLib/LinkBox.cs.DarkMode.css");
	}
}

/// <summary>
/// A div that carries href as a plain attribute; the title heading holds the actual anchor.
/// </summary>
public sealed class LinkBox : Div, ILinkBoxItem
{
	public LinkBox(LinkBoxIconType type, string iconValue, string href, string title, params object[] descriptionContent)
	{
		this.Classes.Add("inline-link-box");
		this.Title = title;
		this.Attributes.Add("href", href);

		var iconBox = new Div { Class = "character-icon-box" };
		// For the Class type, iconValue is appended to the icon's class string, so it can hold
		// several space-separated classes.
		if (type == LinkBoxIconType.Class)
			iconBox.Controls.Add(new Div { Class = "character-icon " + iconValue });
		else if (type == LinkBoxIconType.Image)
			iconBox.Controls.Add(new Img(iconValue) { Classes = { "character-icon" } });
		else
			iconBox.Controls.Add(new Div(iconValue) { Classes = { "character-icon" } });

		this.Controls.Add(
			iconBox,
			new H3(new A(href, this.Title)),
			new Div(descriptionContent) { Classes = { "description" } }
		);
	}
	protected override IEnumerable<ClientResource> GetClientResources()
	{
		yield return new JavascriptResource(this.GetType().Assembly, "/Controls/_ToPrivobexLib/LinkBox.cs.js");
		yield return new StylesheetResource(this.GetType().Assembly, "/Controls/_ToPrivobexLib/LinkBox.cs.css");
		if (UserConfig.DarkMode)
			yield return new StylesheetResource(this.GetType().Assembly, "/Controls/_ToPrivobexLib/LinkBox.cs.DarkMode.css");
	}
}

public class LinkBoxIcon
{

	public class Classes
	{
		/// <summary>
		/// Three feed types map to names that differ from their enum names, e.g. Maven2 gives
		/// 'maven'. Every other type uses its lowercased enum name.
		/// </summary>
		public static string FromFeedType(FeedType feedType)
		{
			return feedType switch
			{
				FeedType.Universal => "proget",
				FeedType.Maven2 => "maven",
				FeedType.Debian2 => "debian",
				_ => feedType.ToString().ToLower()
			};
		}
	}
}

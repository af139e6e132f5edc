/*
 * Renders a PVRS category as an image whose file name and tooltip come from the category number,
 * and supplies a colour for a category number. The category is either passed in directly or
 * computed from a vulnerability, using the risk profile that PolicyMan resolves for the optional
 * feed and project.
 */
using Privobex.ProGet.Policies;
using Privobex.ProGet.Vulnerabilities;
using Privobex.Security.Scoring;
using Privobex.Web;
using Privobex.Web.Controls;

namespace Privobex.ProGet.WebApplication.Controls.Vulnerabilities;

#nullable enable

public sealed class PvrsScoreDisplay : Element
{
	public PvrsScoreDisplay(PvrsCategory pvrs) 
		: base("img")
	{
		this.PvrsCategory = pvrs;
	}

	public PvrsCategory PvrsCategory { get; }

	public PvrsScoreDisplay(PgvdVulnerability vulnerability, int? feedId = null, int? projectId = null)
		: this(vulnerability.GetPvrsCategory(PolicyMan.GetRiskProfile(feedId, projectId)))
	{
	}

	/// <summary>
	/// Category 1 and any out-of-range value share the same colour.
	/// </summary>
	public static string GetCategoryColor(int category)
	{
		return category switch
		{
			5 => "#333333", // Black for Category 5
			4 => "#cb2431", // Red for Category 4
			3 => "#f2d637", // Yellow for Category 3
			2 => "#499e8d", // Teal for Category 2
			1 => "#DCDCDC", // White for Category 1
			_ => "#DCDCDC"  // Default white for unknown categories
		};
	}

	protected override void WriteHtml(SlimHtmlTextWriter writer)
	{
		// Writes the tag by hand without calling base, so only src and title reach the output. A
		// category outside 1–5 still points at category_N.svg but gets an empty title.
		writer.WriteStartTag("img");
		writer.WriteAttribute("src", $"/Resources/Images/Pvrs/category_{this.PvrsCategory.Category}.svg");
		writer.WriteAttribute("title", this.PvrsCategory.Category switch
		{
			5 => "PVRS Category 5 (Remediate in Next Maintenance Release)",
			4 => "PVRS Category 4 (Remediate in Next Maintenance Release)",
			3 => "PVRS Category 3 (Remediate in Upcoming Maintenance Release)",
			2 => "PVRS Category 2 (Remediate in Next Major Release)",
			1 => "PVRS Category 1 (No Special Action Required)",
			_ => ""
		});

		writer.WriteEndTag();
	}
}

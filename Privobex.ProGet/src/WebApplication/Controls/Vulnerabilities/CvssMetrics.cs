/*
 * Renders a vulnerability's CVSS details as a label/value table with a severity-styled score
 * badge. CvssMetrics takes an array of scores but renders only the first one. It picks the row set
 * by matching the score's vector type against CVSS 4, 3 and 2 in that order; anything else,
 * including an empty array, gives a placeholder table of 'unfiled' cells. The top row of each
 * table embeds a CvssScoreDisplay, which reads the first score's base score and maps it to a
 * severity name through the CVSSRange bands. Both controls build their child controls inside
 * WriteHtml and then hand off to the base rendering.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Privobex.ProGet.Data;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.Security.Scoring;
using Privobex.Security.Scoring.CvssVectors;
using Privobex.Web;
using Privobex.Web.ClientResources;
using Privobex.Web.Controls;
using Privobex.Web.Controls.SimpleHtml;

#nullable enable

namespace Privobex.ProGet.WebApplication.Controls.Vulnerabilities;

public class CvssMetrics : Div
{
	public CvssScore[] CvssScores { get; }
	public CvssMetrics(CvssScore[] cvssScores)
	{
		this.CvssScores = cvssScores;
	}

	/// <summary>
	/// Supplies the side-by-side stylesheet, adds its dark-mode variant only when the current user
	/// has dark mode on, then passes through whatever the base Div contributes.
	/// </summary>
	protected override IEnumerable<ClientResource> GetClientResources()
	{
		yield return this.GetSideBySideStyleSheetResource();
		if (UserConfig.DarkMode)
			yield return this.GetSideBySideDarkModeStyleSheetResource();
		foreach (var cr in base.GetClientResources())
			yield return cr;
	}
	protected override void WriteHtml(SlimHtmlTextWriter writer)
	{
		// Any entries after the first are ignored. An empty array yields null, which matches none
		// of the typed patterns below and falls into the placeholder branch.
		var scoreToRender = this.CvssScores.FirstOrDefault();
		this.Classes.Add("cvss-metrics");

		// CVSS 4 rows go through SimpleRow and HeaderRow so blank metrics drop out. Each grouped
		// set gets a heading row that stays visible while at least one of its three values is
		// non-blank. The score row and the first three metrics have no heading.
		if (scoreToRender is CvssScore<CVSS4> score40)
		{
			this.Controls.Add(
				new AhTable(
					// score
					new AhTableRow("CVSS Score " + score40.Version.ToString("#0.0"), new CvssScoreDisplay(score40)),

					// base
					SimpleRow("Privileges required", score40.Vector.PrivilegesRequired.ToString()),
					SimpleRow("User interaction", score40.Vector.UserInteraction.ToString()),

					// threat
					SimpleRow("Maturity", score40.Vector.ExploitMaturity.ToString()),

					// attack and impact
					SimpleRow("Safety", score40.Vector.Safety.ToString()),
					SimpleRow("Automatable", score40.Vector.Automatable.ToString()),
					SimpleRow("Urgency", score40.Vector.ProviderUrgency.ToString()),
					SimpleRow("Recovery", score40.Vector.Recovery.ToString()),
					SimpleRow("Density", score40.Vector.ValueDensity.ToString()),
					SimpleRow("Effort", score40.Vector.VulnerabilityResponseEffort.ToString()),
					HeaderRow("Attack", score40.Vector.AttackVector.ToString(), score40.Vector.AttackComplexity.ToString(), score40.Vector.AttackRequirements.ToString()),
					SimpleRow("Vector", score40.Vector.AttackVector.ToString()),
					SimpleRow("Complexity", score40.Vector.AttackComplexity.ToString()),
					SimpleRow("Requirements", score40.Vector.AttackRequirements.ToString()),

					// requirements
					HeaderRow("Requirements", score40.Vector.ConfidentialityRequirements.ToString(), score40.Vector.IntegrityRequirements.ToString(), score40.Vector.AvailabilityRequirements.ToString()),
					SimpleRow("Confidentiality", score40.Vector.ConfidentialityRequirements.ToString()),
					SimpleRow("Integrity", score40.Vector.IntegrityRequirements.ToString()),
					SimpleRow("Availability", score40.Vector.AvailabilityRequirements.ToString()),

					// system
					HeaderRow("System", score40.Vector.VulnerableSystemIntegrity.ToString(), score40.Vector.VulnerableSystemAvailability.ToString(), score40.Vector.VulnerableSystemConfidentiality.ToString()),
					SimpleRow("Integrity", score40.Vector.VulnerableSystemIntegrity.ToString()),
					SimpleRow("Availability", score40.Vector.VulnerableSystemAvailability.ToString()),
					SimpleRow("Confidentiality", score40.Vector.VulnerableSystemConfidentiality.ToString()),

					// subsequent system
					HeaderRow("Subsequent System", score40.Vector.SubsequentSystemIntegrity.ToString(), score40.Vector.SubsequentSystemAvailability.ToString(), score40.Vector.SubsequentSystemConfidentiality.ToString()),
					SimpleRow("Integrity", score40.Vector.SubsequentSystemIntegrity.ToString()),
					SimpleRow("Availability", score40.Vector.SubsequentSystemAvailability.ToString()),
					SimpleRow("Confidentiality", score40.Vector.SubsequentSystemConfidentiality.ToString())
				)
			);
		}
		else if (scoreToRender is CvssScore<CVSS3> score30)
		{
			// CVSS 3 and 2 rows use AhTableRow directly, so every row shows even when its value is
			// blank.
			this.Controls.Add(
				new AhTable(
					new AhTableRow("CVSS Score " + score30.Version.ToString("#0.0"), new CvssScoreDisplay(score30)),
					new AhTableRow("Attack vector", score30.Vector.AttackVector.ToString()),
					new AhTableRow("Attack complexity", score30.Vector.AttackComplexity.ToString()),
					new AhTableRow("Privileges required", score30.Vector.PrivilegesRequired.ToString()),
					new AhTableRow("User interaction", score30.Vector.UserInteraction.ToString()),
					new AhTableRow("Scope", score30.Vector.Scope.ToString()),
					new AhTableRow("Confidentiality", score30.Vector.Confidentiality.ToString()),
					new AhTableRow("Integrity", score30.Vector.Integrity.ToString()),
					new AhTableRow("Availability", score30.Vector.Availability.ToString())
				)
			);
		}
		else if (scoreToRender is CvssScore<CVSS2> score20)
		{
			this.Controls.Add(
				new AhTable(
					new AhTableRow("CVSS Score " + score20.Version.ToString("#0.0"), new CvssScoreDisplay(score20)),
					new AhTableRow("Access vector", score20.Vector.AccessVector.ToString()),
					new AhTableRow("Access complexity", score20.Vector.AccessComplexity.ToString()),
					new AhTableRow("Authentication", score20.Vector.Authentication.ToString()),
					new AhTableRow("Confidentiality Impact", score20.Vector.Confidentiality.ToString()),
					new AhTableRow("Integrity Impact", score20.Vector.Integrity.ToString()),
					new AhTableRow("Availability Impact", score20.Vector.Availability.ToString())
				)
			);
		}
		else
		{
			// Placeholder for a missing or unrecognised score. It is labelled as version 3.1,
			// reuses the CVSS 3 row names, and holds an empty CvssScoreDisplay whose null score
			// renders as 'unfiled'.
			this.Controls.Add(
				new AhTable(
					new AhTableRow("CVSS Score 3.1", new CvssScoreDisplay()),

					new AhTableRow("Attack vector", new I("unfiled")),
					new AhTableRow("Attack complexity", new I("unfiled")),
					new AhTableRow("Privileges required", new I("unfiled")),
					new AhTableRow("User interaction", new I("unfiled")),
					new AhTableRow("Scope", new I("unfiled")),
					new AhTableRow("Confidentiality", new I("unfiled")),
					new AhTableRow("Integrity", new I("unfiled")),
					new AhTableRow("Availability", new I("unfiled"))
				)
			);
		}

		// The table must already be in Controls here; anything added after this call is left out
		// of the output.
		base.WriteHtml(writer);

		// Hides the row when its value is null, empty or whitespace.
		static AhTableRow SimpleRow(string label, string value) => new AhTableRow(label, value) { Visible = !string.IsNullOrWhiteSpace(value) };
		// Builds a heading cell spanning both columns. For example, checks of "", " " and one
		// non-blank value keep it visible, while all-blank checks hide it.
		static AhTableRow HeaderRow(string heading, params string[] checks) => new AhTableRow(new AhTableCell(new H6(heading)) { ColumnSpan = 2 }) { Visible = checks.Any(c => !string.IsNullOrWhiteSpace(c)) };
	}
}

/// <summary>
/// Span showing a CVSS base score, its severity word, or both, with a class such as 'cvss-score
/// high' for styling.
/// </summary>
internal sealed class CvssScoreDisplay : Element
{
	public bool DisplaySeverity { get; set; } = true;
	public CvssScoreDisplay(params CvssScore[] scores)
		: base("span")
	{
		// With no scores passed, Score stays null and the control renders as 'unfiled'.
		this.Score = scores.FirstOrDefault()?.BaseScore;
	}

	public decimal? Score { get; }
	public bool DisplayText { get; set; }

	protected override void WriteHtml(SlimHtmlTextWriter writer)
	{
		// At least one of the two parts must be shown; the defaults show the number only.
		if (!this.DisplaySeverity && !this.DisplayText)
			throw new InvalidOperationException("Cannot hide both the severity and the text.");

		// Stays 'unfiled' when there is no score or the score falls in none of the four bands.
		// Bands are tested from Critical down, and the first match wins.
		string? severity = "unfiled";

		if (this.Score.HasValue)
		{
			if (CVSSRange.Critical.Contains(this.Score.Value))
				severity = "Critical";
			else if (CVSSRange.High.Contains(this.Score.Value))
				severity = "High";
			else if (CVSSRange.Medium.Contains(this.Score.Value))
				severity = "Medium";
			else if (CVSSRange.Low.Contains(this.Score.Value))
				severity = "Low";
		}

		// The severity is lowercased for the class, e.g. 'Critical' gives 'cvss-score critical'.
		this.Classes.Add("cvss-score " + severity?.ToLower());

		if (this.DisplaySeverity)
			this.Controls.Add(this.Score.HasValue ? $"{this.Score:#0.0}" : new I("unfiled"));

		// When both parts are shown, the output is the number, a space, then the severity word,
		// e.g. '10.0 Critical' if 10 falls in the Critical band.
		if (this.DisplaySeverity && this.DisplayText)
			this.Controls.Add(" ");

		if (this.DisplayText)
			this.Controls.Add(severity);

		base.WriteHtml(writer);
	}
}

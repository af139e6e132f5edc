/*
 * Builds a pie chart from plain divs and a generated stylesheet, with no script or image. Slices
 * are sorted largest first, and each becomes a div whose pseudo-elements are coloured half-discs,
 * rotated so the visible wedges follow each other around the circle. Each slice also gets a legend
 * line with a colour swatch. Every selector uses a fresh GUID-based ID, so the style block affects
 * only this chart, and the wrapper lays out the chart body and legend side by side with flexbox.
 */
using System.Text;
using Privobex.Web.Controls;
using Privobex.Web.Controls.SimpleHtml;

namespace Privobex.ProGet.WebApplication.Controls;

internal sealed class HtmlPieChart : Div
{
    public HtmlPieChart(params Slice[] pieSlices)
    {
        // A new GUID per element keeps the generated rules from matching other charts on the same
        // page.
        this.ID = "pie-" + Guid.NewGuid().ToString("N");
        this.Class = "wrapper";

        // With no slices, the chart is just the empty wrapper.
        if (pieSlices == null || pieSlices.Length == 0)
        {
            return;
        }

        // OrderByDescending is stable, so equal sizes keep their given order and the first element
        // is always a largest slice.
        var ordered = pieSlices.OrderByDescending(p => p.Size).ToArray();
        var legend = new Div
        {
            ID = "pie-" + Guid.NewGuid().ToString("N"),
            Class = "legend"
        };
        var body = new Div
        {
            ID = "pie-" + Guid.NewGuid().ToString("N")
        };
        // A normal slice div is a 100px-wide clip whose transform origin is the circle's centre,
        // so only the half-disc drawn by :BEFORE shows through it. The big variant is the full
        // 200px square, with :AFTER filling its right half.
        var styleSheet = new StringBuilder($@"
                #{this.ID} {{
                    padding: 10px;
                    display: flex;
                    justify-content: space-between;
                }}
                
                #{legend.ID}.legend {{
                    padding-left: 20px;
                    font-size: 12px;
                }}
                
                #{legend.ID}.legend .legend-block {{
                    width: 9px;
                    height: 9px;
                    display: inline-block;
                    border: solid 1px #ccc;
                    margin-right: 5px;
                }}
                
                #{legend.ID}.legend .legend-line {{
                    border-bottom: solid 1px #ccc;
                }}
                
                #{legend.ID}.legend .legend-line:last-child {{
                    border-bottom: none;
                }}

                #{body.ID} {{
                    position: relative;
                    left: -50px;
                    width: 200px;
                    height: 200px;
                    min-width: 200px;
                    min-height: 200px;
                }}

                #{body.ID} .pie {{
                    position: absolute;
                    width: 100px;
                    height: 200px;
                    overflow: hidden;
                    left: 150px;
                    -moz-transform-origin: left center;
                    -ms-transform-origin: left center;
                    -o-transform-origin: left center;
                    -webkit-transform-origin: left center;
                    transform-origin: left center;
                }}

                 #{body.ID} .pie.big {{
                    width: 200px;
                    height: 200px;
                    left: 50px;
                    -moz-transform-origin: center center;
                    -ms-transform-origin: center center;
                    -o-transform-origin: center center;
                    -webkit-transform-origin: center center;
                    transform-origin: center center;
                }}

                 #{body.ID} .pie:BEFORE {{
                    content: """";
                    position: absolute;
                    width: 100px;
                    height: 200px;
                    left: -100px;
                    border-radius: 100px 0 0 100px;
                    -moz-transform-origin: right center;
                    -ms-transform-origin: right center;
                    -o-transform-origin: right center;
                    -webkit-transform-origin: right center;
                    transform-origin: right center;
                }}

                 #{body.ID} .pie.big:BEFORE {{
                    left: 0px;
                }}

                #{body.ID} .pie.big:AFTER {{
                    content: """";
                    position: absolute;
                    width: 100px;
                    height: 200px;
                    left: 100px;
                    border-radius: 0 100px 100px 0;
                }}
            ");
        // If every size is zero, the angle below divides 0 by 0.0, which gives NaN, and
        // Convert.ToInt32 then throws an OverflowException.
        var total = pieSlices.Sum(s => s.Size);
        var max = pieSlices.Max(s => s.Size);
        var currentRotation = 0;
        var haveBig = false;
        // An extra full-size div, added before the slices, carries the drop shadow and round
        // shape; no colour rule targets its ID.
        var bigPie = new Div
        {
            Class = "pie big",
            ID = "pie-" + Guid.NewGuid().ToString("N")
        };

        styleSheet.AppendLine($@"
                #{bigPie.ID} {{
                    box-shadow: 3px 3px 5px #CCC;
                    border-radius: 50%;
                }}
            ");

        body.Controls.Add(bigPie);
        for (var i = 0; i < ordered.Length; i++)
        {
            var slice = ordered[i];

            // Legend lines follow the sorted order, so the largest slice is listed first.
            legend.Controls.Add(
                new Div(
                    new Div { Class = "legend-block", Style = $"background-color: {slice.Color};" },
                    slice.Legend ?? ""
                )
                {
                    Class = "legend-line"
                });

            // Each angle is rounded on its own: sizes 50, 30 and 20 give 180, 108 and 72 degrees.
            // Seven equal slices give 51 degrees each, 357 in all, so the wedges need not close
            // the circle exactly.
            var angle = Convert.ToInt32((slice.Size / (double)total) * 360);
            var pieDiv = new Div { Class = "pie", ID = "pie-" + Guid.NewGuid().ToString("N") };

            // Only the first largest slice, ordered[0], gets the big class, so just one wedge can
            // cover more than half the circle.
            if (slice.Size == max && !haveBig)
            {
                pieDiv.Class += " big";
                haveBig = true;
            }

            // The :BEFORE half-disc is turned by angle + 1 degrees, for example 109 for a
            // 108-degree slice.
            styleSheet.AppendLine($@"
                        #{body.ID} #{pieDiv.ID}.pie:BEFORE {{
                            background-color: {slice.Color};
                        }}

                        #{body.ID} #{pieDiv.ID}.pie:AFTER {{
                            background-color: {slice.Color};
                        }}

                        #{body.ID} #{pieDiv.ID}.pie:BEFORE {{
                            -moz-transform: rotate(" + ((angle + 1)) + @"deg); /* Firefox */
                            -ms-transform: rotate(" + ((angle + 1)) + @"deg); /* IE */
                            -webkit-transform: rotate(" + ((angle + 1)) + @"deg); /* Safari and Chrome */
                            -o-transform: rotate(" + ((angle + 1)) + @"deg); /* Opera */
                            transform: rotate(" + ((angle + 1)) + $@"deg);
                        }}
                    ");

            // Every slice after the first rotates its whole div by the sum of the earlier angles.
            // With 180, 108 and 72, the second slice starts at 180 and the third at 288, while the
            // first stays at 0.
            if (i != 0)
            {
                var previous = ordered[i - 1];
                var previousAngle = Convert.ToInt32((previous.Size / (double)total) * 360);

                currentRotation += previousAngle;
                styleSheet.AppendLine($@"
                        #{body.ID} #{pieDiv.ID}.pie {{
                            -moz-transform: rotate({currentRotation}deg); /* Firefox */
                            -ms-transform: rotate({currentRotation}deg); /* IE */
                            -webkit-transform: rotate({currentRotation}deg); /* Safari and Chrome */
                            -o-transform: rotate({currentRotation}deg); /* Opera */
                            transform: rotate({currentRotation}deg);
                        }}
                    ");
            }

            body.Controls.Add(pieDiv);
        }

        // Adding the style block, body and legend in this order places the chart before the legend
        // in the flex row.
        this.Controls.Add(new StyleBlock(styleSheet.ToString()));
        this.Controls.Add(body);
        this.Controls.Add(legend);
    }

    /// <summary>
    /// Color is written into the CSS exactly as given, and a null Legend shows as empty text.
    /// </summary>
    internal sealed class Slice
    {
        public string? Color { get; set; }
        public int Size { get; set; }
        public string? Legend { get; set; }
    }
}

/*
 * Draws a pie chart in plain HTML and CSS. Each slice is a clipped div whose :BEFORE half-disk is
 * rotated by the slice's angle, and each slice div after the first is rotated to where the earlier
 * slices end. All rules go into one style block scoped by generated IDs, so several charts on one
 * page do not share rules. Slices are sorted largest first, the first of them gets the big class,
 * and a legend lists every slice with its color.
 */
using System;
using System.Linq;
using System.Text;
using Privobex.Web.Controls;
using Privobex.Web.Controls.SimpleHtml;

namespace Privobex.ProGet.WebApplication.Controls;

internal sealed class HtmlPieChart : Div
{
    public HtmlPieChart(params Slice[] pieSlices)
    {
        // The 'N' format gives 32 hex digits with no hyphens, so 'pie-' plus the GUID is usable as
        // a CSS ID selector.
        this.ID = "pie-" + Guid.NewGuid().ToString("N");
        this.Class = "wrapper";

        // With no slices, the chart is an empty wrapper div with no style block, pie or legend.
        if (pieSlices == null || pieSlices.Length == 0)
            return;

        // Sort pie slices values to change z-index
        var sortedSplices = pieSlices.OrderByDescending(p => p.Size).ToArray();

        var legendContainer = new Div { ID = "pie-" + Guid.NewGuid().ToString("N"), Class = "legend" };
        var pieContainer = new Div { ID = "pie-" + Guid.NewGuid().ToString("N") };

        // Every rule is keyed by a generated ID, so it reaches only this chart's wrapper, legend
        // and pie elements.
        var style = new StringBuilder($@"
                #{this.ID} {{
                    padding: 10px;
                    display: flex;
                    justify-content: space-between;
                }}
                
                #{legendContainer.ID}.legend {{
                    padding-left: 20px;
                    font-size: 12px;
                }}
                
                #{legendContainer.ID}.legend .legend-block {{
                    width: 9px;
                    height: 9px;
                    display: inline-block;
                    border: solid 1px #ccc;
                    margin-right: 5px;
                }}
                
                #{legendContainer.ID}.legend .legend-line {{
                    border-bottom: solid 1px #ccc;
                }}
                
                #{legendContainer.ID}.legend .legend-line:last-child {{
                    border-bottom: none;
                }}

                #{pieContainer.ID} {{
                    position: relative;
                    left: -50px;
                    width: 200px;
                    height: 200px;
                    min-width: 200px;
                    min-height: 200px;
                }}

                #{pieContainer.ID} .pie {{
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

                 #{pieContainer.ID} .pie.big {{
                    width: 200px;
                    height: 200px;
                    left: 50px;
                    -moz-transform-origin: center center;
                    -ms-transform-origin: center center;
                    -o-transform-origin: center center;
                    -webkit-transform-origin: center center;
                    transform-origin: center center;
                }}

                 #{pieContainer.ID} .pie:BEFORE {{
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

                 #{pieContainer.ID} .pie.big:BEFORE {{
                    left: 0px;
                }}

                #{pieContainer.ID} .pie.big:AFTER {{
                    content: """";
                    position: absolute;
                    width: 100px;
                    height: 200px;
                    left: 100px;
                    border-radius: 0 100px 100px 0;
                }}
            ");

        // The sum of all sizes; if every size is 0, every slice angle below is taken as 0.
        var fullSize = sortedSplices.Sum(s => s.Size);
        // maxSize chooses the slice that gets the big class. Since the slices are sorted
        // descending, that is the one at index 0.
        var maxSize = sortedSplices.Max(s => s.Size);
        var degrees = 0;
        var hasBig = false;

        // An extra big div added before all slices. It gets the shadow and round border rules but
        // no background color rule.
        var bigPieContainer = new Div { Class = "pie big", ID = "pie-" + Guid.NewGuid().ToString("N") };

        style.AppendLine($@"
                #{bigPieContainer.ID} {{
                    box-shadow: 3px 3px 5px #CCC;
                    border-radius: 50%;
                }}
            ");

        pieContainer.Controls.Add(bigPieContainer);

        for (var i = 0; i < sortedSplices.Length; i++)
        {
            var slice = sortedSplices[i];

            // Legend entries follow the sorted order, largest first, and a null legend shows as
            // empty text.
            legendContainer.Controls.Add(new Div(
                    new Div(string.Empty) { Class = "legend-block", Style = $"background-color: {slice.Color};" },
                    slice.Legend ?? ""
                )
                { Class = "legend-line" }
            );

            // Each angle is the slice's share of 360, rounded to the nearest integer. Sizes 3 and
            // 1 give 270 and 90, while seven equal sizes give 51 each, 357 in all, because each
            // angle is rounded on its own.
            var sliceDegrees = fullSize == 0 ? 0 : System.Convert.ToInt32(((slice.Size * 1.0) / fullSize) * 360.0);

            var pieSliceContainer = new Div { Class = "pie", ID = "pie-" + Guid.NewGuid().ToString("N") };

            // OrderByDescending keeps input order among equal sizes, and hasBig lets only the
            // first of the tied largest slices become big.
            if (slice.Size == maxSize && !hasBig)
            {
                pieSliceContainer.Class += " big";
                hasBig = true;
            }

            // Both pseudo-elements take the slice color, and :BEFORE is turned by the slice angle
            // plus one degree.
            style.AppendLine($@"
                        #{pieContainer.ID} #{pieSliceContainer.ID}.pie:BEFORE {{
                            background-color: {slice.Color};
                        }}

                        #{pieContainer.ID} #{pieSliceContainer.ID}.pie:AFTER {{
                            background-color: {slice.Color};
                        }}

                        #{pieContainer.ID} #{pieSliceContainer.ID}.pie:BEFORE {{
                            -moz-transform: rotate({sliceDegrees + 1}deg); /* Firefox */
                            -ms-transform: rotate({sliceDegrees + 1}deg); /* IE */
                            -webkit-transform: rotate({sliceDegrees + 1}deg); /* Safari and Chrome */
                            -o-transform: rotate({sliceDegrees + 1}deg); /* Opera */
                            transform: rotate({sliceDegrees + 1}deg);
                        }}
                    ");

            // The running total is the sum of the earlier slices' angles, recomputed with the same
            // rounding. For sizes 3 and 1, the second slice div is rotated 270 degrees while the
            // first stays unrotated.
            if (i != 0)
            {
                var prevSlice = sortedSplices[i - 1];

                var prevSliceDegrees = fullSize == 0 ? 0 : System.Convert.ToInt32(((prevSlice.Size * 1.0) / fullSize) * 360.0);

                degrees += prevSliceDegrees;

                style.AppendLine($@"
                        #{pieContainer.ID} #{pieSliceContainer.ID}.pie {{
                            -moz-transform: rotate({degrees}deg); /* Firefox */
                            -ms-transform: rotate({degrees}deg); /* IE */
                            -webkit-transform: rotate({degrees}deg); /* Safari and Chrome */
                            -o-transform: rotate({degrees}deg); /* Opera */
                            transform: rotate({degrees}deg);
                        }}
                    ");
            }

            pieContainer.Controls.Add(pieSliceContainer);
        }

        // All the CSS goes into one style block written ahead of the pie and legend containers.
        this.Controls.Add(new StyleBlock(style.ToString()));
        this.Controls.AddRange(pieContainer, legendContainer);
    }

    /// <summary>
    /// Color is inserted verbatim into CSS background-color values, and Size counts only relative
    /// to the sum of all sizes. Enumerable.Sum throws OverflowException if the sizes exceed int.
    /// </summary>
    internal sealed class Slice
    {
        public string Color { get; set; }
        public int Size { get; set; }
        public string Legend { get; set; }
    }
}

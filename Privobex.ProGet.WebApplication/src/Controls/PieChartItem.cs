/*
 * Holds one pie slice's label, value, colours and optional label type, and formats the value shown
 * after the label in the legend.
 */
using Privobex.Web;

namespace Privobex.ProGet.WebApplication.Controls
{
    internal sealed class PieChartItem
    {
        public PieChartItem(string label, double value, string color = null, string highlightColor = null, ChartLabelType? labelType = null)
        {
            this.Label = label;
            this.Value = value;
            this.Color = color;
            this.HighlightColor = highlightColor;
            this.LabelType = labelType;
        }

        public double Value { get; }
        /// <summary>
        /// Value is truncated to a whole number, so 3.7 with no label type gives " (3)". Bytes
        /// formats the value as a size, and String appends the label after the number.
        /// </summary>
        public string DisplayValue => this.LabelType switch
        {
            ChartLabelType.Bytes => " (" + WUtil.FormatSize((long)this.Value) + ")",
            ChartLabelType.String => $" ({(long)this.Value} {this.Label})",
            _ => $" ({(long)this.Value})"
        };
        public string Color { get; }
        public string HighlightColor { get; }
        public string Label { get; }
        public ChartLabelType? LabelType { get; set; }
    }
}

/*
 * Renders a group of radio buttons and reads the chosen one back from a post. On each render,
 * SimpleRadioList numbers its SimpleRadioListItem children from 0, giving each one the list's post
 * key as its name and its index as its value. SetValues parses the first posted value back into
 * SelectedIndex, so the matching item renders checked next time.
 */
using System.Linq;

namespace Privobex.Web.Controls
{
    public sealed class SimpleRadioListItem : Element
    {
        public SimpleRadioListItem(params object[] labelContent) : base("input", labelContent)
        {
            this.Attributes["type"] = "radio";
        }

        public bool Enabled
        {
            get => this.Attributes["disabled"] != "disabled";
            set => this.Attributes["disabled"] = value ? null : "disabled";
        }

        /// <summary>
        /// Writes the input inside a div. When the item has content, the input is wrapped in a
        /// label followed by that content, so clicking the text selects the radio.
        /// </summary>
        protected override void WriteHtml(SlimHtmlTextWriter writer)
        {
            writer.WriteStartTag("div");

            if (this.Controls.Count > 0)
                writer.WriteStartTag("label");

            writer.WriteStartTag("input");
            writer.WriteAttributes(this.Attributes);
            writer.WriteEndTag();

            if (this.Controls.Count > 0)
            {
                WriteInnerHtml(writer);
                writer.WriteEndTag();
            }

            writer.WriteEndTag();
        }
    }

    public sealed class SimpleRadioList : SimplePageControl, ISimplePostControl
    {
        public SimpleRadioList(params SimpleRadioListItem[] items)
        {
            this.Controls.Add(items);
        }

        string ISimplePostControl.Key { get; set; }
        void ISimplePostControl.SetValues(string[] values)
        {
            this.SelectedIndex = AH.ParseInt(values?.FirstOrDefault());
        }

        public int? SelectedIndex { get; set; }

        /// <summary>
        /// Only SimpleRadioListItem children are written and counted, so other controls neither
        /// render nor shift the indexes. Example: items A, B and C with SelectedIndex 1 render B
        /// checked with value "1".
        /// </summary>
        protected override void WriteHtml(SlimHtmlTextWriter writer)
        {
            int index = 0;
            foreach (var c in this.Controls.OfType<SimpleRadioListItem>())
            {
                c.Attributes["name"] = ((ISimplePostControl)this).Key;
                if (this.SelectedIndex == index)
                    c.Attributes["checked"] = "checked";
                c.Attributes["value"] = index++.ToString();

                c.WriteHtml(writer);
            }
        }
    }
}

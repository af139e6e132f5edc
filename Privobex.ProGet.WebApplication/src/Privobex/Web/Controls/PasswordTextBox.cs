/*
 * Password input built on SimpleInput that exposes Value as Text. It writes its validation rules,
 * the password type and the placeholder as attributes. Before rendering, it assigns a post key
 * derived from its client ID.
 */
using System;
using System.Web.UI;
using System.Web.UI.WebControls;

namespace Privobex.Web.Controls
{
    public class PasswordTextBox : SimpleInput, ISimpleValidatorEx
    {
        public string Text
        {
            get { return base.Value; }
            set { base.Value = value; }
        }

        protected override void AddAttributesToRender(HtmlTextWriter writer)
        {
            this.AddValidatorAttribute();

            this.Attributes.Add("type", "password");
            this.Attributes.Add("placeholder", this.DefaultText);

            // The id attribute is written when ID is set, or when a client ID exists and one is
            // required.
            if (!string.IsNullOrEmpty(this.ID) || (!string.IsNullOrEmpty(this.ClientID) && this.IsClientIdRequired()))
                writer.AddAttribute("id", this.ClientID);

            foreach (var attrName in this.Attributes.AllKeys)
            {
                var attrValue = this.Attributes[attrName];
                // Attributes with a null value are skipped.
                if (attrValue != null)
                    writer.AddAttribute(attrName, attrValue);
            }
        }
        /// <summary>
        /// Before base rendering, an unset post key defaults to ClientID with '-' turned into '~',
        /// so "ctl-pwd" becomes "ctl~pwd".
        /// </summary>
        protected override void Write(HtmlTextWriter writer, Action<HtmlTextWriter> innerStrategy)
        {
            ((ISimplePostControl)this).Key = ((ISimplePostControl)this).Key ?? this.ClientID.Replace('-', '~');
            base.Write(writer, innerStrategy);
        }
    }
}

/*
 * Renders a hidden input whose value lives in its "value" attribute and whose post key is its
 * "name" attribute. On post-back, LoadPostData copies the posted value into that attribute, and
 * SetValue writes the same attribute. Reading Value afterwards therefore gives what the client
 * sent. The element cannot hold child controls.
 */
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Web.UI;

namespace Privobex.Web.Controls
{
    public class SimpleHiddenField : Element, ISimplePostControl, IPostBackDataHandler
    {
        public SimpleHiddenField() : base("input")
        {
        }
        public SimpleHiddenField(params ElementAttribute[] attrs)
            : base("input", attrs)
        {
        }
        public SimpleHiddenField(IEnumerable<ElementAttribute> attrs)
            : base("input", attrs)
        {
        }

        public string Value
        {
            get { return this.Attributes["value"]; }
            set
            {
                // Assigning null removes the attribute, so no value attribute is rendered rather
                // than an empty one.
                if (value == null)
                    this.Attributes.Remove("value");
                else
                    this.Attributes["value"] = value;
            }
        }
        /// <summary>
        /// An EmptyControlCollection refuses added children.
        /// </summary>
        protected sealed override ControlCollection CreateControlCollection()
        {
            return new EmptyControlCollection(this);
        }
        protected override void AddAttributesToRender(HtmlTextWriter writer)
        {
            this.Attributes.Add("type", "hidden");
            base.AddAttributesToRender(writer);
        }

        void ISimplePostControl.SetValue(string value)
        {
            this.Value = value;
        }

        /// <summary>
        /// Beyond storing the value, a hidden field needs no post processing.
        /// </summary>
        void ISimplePostControl.ProcessValidPost()
        {
        }

        string ISimplePostControl.Key
        {
            get { return this.Attributes["name"]; }
            set { this.Attributes["name"] = value; }
        }

        bool IPostBackDataHandler.LoadPostData(string postDataKey, NameValueCollection postCollection)
        {
            // A missing key leaves Value unchanged and returns false. A present key returns true
            // even when the value is the same, although RaisePostDataChangedEvent does nothing.
            if (!postCollection.AllKeys.Contains(postDataKey))
                return false;

            this.Value = postCollection[postDataKey];
            return true;
        }
        
        void IPostBackDataHandler.RaisePostDataChangedEvent()
        {
        }
    }
}

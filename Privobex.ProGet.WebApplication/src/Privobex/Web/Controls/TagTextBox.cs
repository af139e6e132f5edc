/*
 * Tag picker that stores the selected tags as one comma-separated string in Value and renders a
 * select2 widget over it. Rendering sets a post key from the client ID, writes the input, and then
 * writes a jQuery select2 call. That call's options either restrict choices to Tags or, when
 * AllowTagCreation is set, offer Tags as suggestions while allowing new ones.
 * SelectedTagCollection presents the same Value as a case-insensitive string collection. Every
 * read re-splits Value and every change rewrites it, so the collection keeps no state of its own.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.UI;
using System.Web.UI.WebControls;
using Privobex.Serialization;
using Privobex.Web;
using Privobex.Web.Handlers;

namespace Privobex.Web.Controls
{
    public class TagTextBox : SimpleInput
    {
        /// <summary>
        /// Live view over this control's Value, created once in the constructor.
        /// </summary>
        SelectedTagCollection selectedTags;

        public TagTextBox()
        {
            // Forces an ID on the rendered input, which the select2 call written after it targets.
            this.IsIdRequired = true;
            this.selectedTags = new SelectedTagCollection(this);
        }
        public TagTextBox(IEnumerable<string> tags)
            : this()
        {
            this.Tags = tags;
        }
        public TagTextBox(IEnumerable<string> tags, IEnumerable<string> selectedTags)
            : this(tags)
        {
            // Duplicates are dropped ignoring case, so {"a","A","b"} gives "a,b", and a null list
            // gives an empty Value.
            this.Value = string.Join(",", (selectedTags ?? Enumerable.Empty<string>()).Distinct(StringComparer.OrdinalIgnoreCase));
        }

        public bool AllowTagCreation { get; set; }
        public IEnumerable<string> Tags { get; set; }
        public Unit Width { get; set; }
        public SelectedTagCollection SelectedTags { get { return this.selectedTags; } }

        protected override void AddRequiredClientResources(Web.ClientResources.IClientResourceHost host)
        {
            // The select2 script is included ahead of the base control's resources.
            host.IncludeClientResource(Web.ClientResources.PrivobexLibCR.select2);
            base.AddRequiredClientResources(host);
        }
        /// <summary>
        /// An unset post key defaults to ClientID with '-' replaced by '~'. The select2 call is
        /// written after the input so it can attach to it.
        /// </summary>
        protected override void Write(HtmlTextWriter writer, Action<HtmlTextWriter> innerStrategy)
        {
            ((ISimplePostControl)this).Key = ((ISimplePostControl)this).Key ?? this.ClientID.Replace('-', '~');
            base.Write(writer, innerStrategy);

            var methodWithArgs = new JQueryMethodWithArgs
            {
                Target = this,
                JQueryMethod = "select2"
            };
            // Without tag creation, each tag becomes a data item whose id and text are both the
            // tag. Typing a comma or space splits the input into tokens.
            if (!this.AllowTagCreation)
            {
                methodWithArgs.MethodArgs = new
                {
                    multiple = true,
                    data = (this.Tags ?? Enumerable.Empty<string>()).Select(t => new { id = t, text = t }),
                    tokenSeparators = new[] { ",", " " },
                    placeholder = this.DefaultText
                };
            }
            else
            {
                // With creation allowed, Tags are passed only as suggestions, so entries outside
                // that list are accepted.
                methodWithArgs.MethodArgs = new
                {
                    multiple = true,
                    tags = this.Tags ?? Enumerable.Empty<string>(),
                    tokenSeparators = new[] { ",", " " },
                    placeholder = this.DefaultText
                };
            }
            methodWithArgs.RenderControl(writer);
        }

        /// <summary>
        /// Provides convenience methods of adding tags to the SelectedTags property..
        /// </summary>
        public sealed class SelectedTagCollection : global::System.Collections.Generic.ICollection<string>, global::System.Collections.Generic.IEnumerable<string>, global::System.Collections.IEnumerable
        {
            TagTextBox owner;

            internal SelectedTagCollection(TagTextBox owner)
            {
                this.owner = owner;
            }

            /// <summary>
            /// Gets the number of tags currently in the TagTextBox.
            /// </summary>
            public int Count
            {
                // Re-enumerates on every call, so duplicates, and tags outside Tags when creation
                // is off, are not counted.
                get { return this.Tags.Count(); }
            }

            bool ICollection<string>.IsReadOnly
            {
                get
                {
                    return false;
                }
            }

            private IEnumerable<string> Tags
            {
                get
                {
                    // Empty entries are dropped, so "a,,b" yields "a" and "b", and a null Value
                    // yields nothing.
                    IEnumerable<string> x = ((this.owner.Value ?? "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries));
                    // Without creation, only entries also in Tags are kept, in Value's own
                    // spelling and without repeats: Value "x,A" with Tags {"a","b"} yields "A".
                    if (!this.owner.AllowTagCreation)
                        x = x.Intersect(this.owner.Tags ?? Enumerable.Empty<string>(), StringComparer.OrdinalIgnoreCase);
                    else
                        x = x.Distinct(StringComparer.OrdinalIgnoreCase);

                    return x;
                }
            }

            /// <summary>
            /// Adds a tag to the TagTextBox.
            /// </summary>
            /// <param name="tag">Tag to add.</param>
            /// <returns>True if the tag was not found and added, false if the tag was found.</returns>
            public bool Add(string tag)
            {
                // Both null and empty tags throw ArgumentNullException.
                if (string.IsNullOrEmpty(tag))
                    throw new ArgumentNullException("tag");
                // The check ignores case, so adding "A" when "a" is present returns false.
                if (this.Contains(tag))
                    return false;

                // Rewrites Value from the filtered view plus the new tag. With Tags {"a","b"} and
                // Value "a,z", Add("b") sets Value to "a,b", so entries the view had filtered out
                // are dropped.
                this.owner.Value = string.Join(",", this.Concat(new[] { tag }));
                return true;
            }
            /// <summary>
            /// Adds multiple tags to the TagTextBox.
            /// </summary>
            /// <param name="tags">Tags to add.</param>
            public void AddRange(IEnumerable<string> tags)
            {
                if (tags == null)
                    throw new ArgumentNullException("tags");

                // Each tag goes through Add, so repeats are skipped. A null or empty item throws
                // partway through, leaving the earlier tags already added.
                foreach (var tag in tags)
                    this.Add(tag);
            }
            void ICollection<string>.Add(string item)
            {
                this.Add(item);
            }

            /// <summary>
            /// Removes all tags in the TagTextBox.
            /// </summary>
            public void Clear()
            {
                this.owner.Value = string.Empty;
            }

            /// <summary>
            /// Gets whether a specified tag exists in the TagTextBox.
            /// </summary>
            /// <param name="tag">Tag to search for in the TagTextBox.</param>
            /// <returns>True if the tag was found, false if it was not found.</returns>
            public bool Contains(string tag)
            {
                return this.Tags.Any(s => string.Equals(s, tag, StringComparison.OrdinalIgnoreCase));
            }
            void ICollection<string>.CopyTo(string[] array, int arrayIndex)
            {
                // Copies a snapshot of the current view.
                this.Tags.ToList().CopyTo(array, arrayIndex);
            }

            /// <summary>
            /// Removes a tag from the TagTextBox.
            /// </summary>
            /// <param name="tag">Tag to remove.</param>
            /// <returns>True if the tag was removed, false if it was not found.</returns>
            public bool Remove(string tag)
            {
                if (!this.Contains(tag))
                    return false;

                // Except removes the tag ignoring case and also removes repeats: Value "a,B,c"
                // with Remove("b") becomes "a,c".
                this.owner.Value = string.Join(",", this.Except(new[] { tag }, StringComparer.OrdinalIgnoreCase));
                return true;
            }


            IEnumerator<string> IEnumerable<string>.GetEnumerator()
            {
                // Each enumeration re-reads Value, so changes made between enumerations are seen.
                return this.Tags.GetEnumerator();
            }

            System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
            {
                return this.Tags.GetEnumerator();
            }
        }
    }
}

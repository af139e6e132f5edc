#pragma warning disable CS8018, CS8019, CS1573

namespace Privobex.ProGet.WebApplication.Resources
{
    using System.Runtime.CompilerServices;
    using Privobex.Web.ClientResources;

    internal static class ClientResources
    {
        /// <summary>
        /// Created once during static initialization, so every page referencing this field shares
        /// one instance.
        /// </summary>
        public static readonly StylesheetResource proget_css = new StylesheetResource("/resources/styles/proget.css");
        public static readonly StylesheetResource proget_css_modal = new StylesheetResource("/resources/styles/proget-modal.css");
        public static readonly StylesheetResource proget_darkmode_css = new StylesheetResource("/resources/styles/darkmode.proget.css");
        public static readonly StylesheetResource proget_darkmode_css_modal = new StylesheetResource("/resources/styles/darkmode.proget-modal.css");
        public static readonly StylesheetResource LocalizationCss = new StylesheetResource("/resources/styles/Localization.css");
        /// <summary>
        /// The top-level fields list no dependencies, so each one stands alone.
        /// </summary>
        public static readonly JavascriptResource Localization_js = new JavascriptResource("/Resources/Scripts/Localization.js");
        public static readonly JavascriptResource RestartMan_js = new JavascriptResource("/resources/scripts/restartman.js");

        public static class dp_piechart
        {
            /// <summary>
            /// The dependency list mixes a resource from the PrivobexLibWebCR class with this
            /// file's chart_js. Because chart_js is a property, each access here builds a fresh
            /// chart resource object.
            /// </summary>
            public static ClientResource dp_piechart_js{ get {return new JavascriptResource("/Resources/Scripts/dp_pie-chart.js", [PrivobexLibWebCR.knockout, ClientResources.ChartJS.chart_js]);}}
            /// <summary>
            /// Only dp_piechart_js is named here; knockout and Chart.js appear in that resource's
            /// own list.
            /// </summary>
            public static ClientResource piechart_js{ get {return new JavascriptResource("/Resources/Scripts/piechart.js", [dp_piechart_js]);}}
        }
        

        public static class Marked
        {
            /// <summary>
            /// The marked stylesheet exists only as a dependency created inline here, not as a
            /// separate member.
            /// </summary>
            public static ClientResource marked_js{ get {return new JavascriptResource("/Resources/Scripts/marked.js", [new StylesheetResource("/Resources/Scripts/marked.css")]);}}
        }

        public static class ChartJS
        {
            /// <summary>
            /// No dependency list is given, so this resource names nothing else.
            /// </summary>
            public static ClientResource chart_js{ get {return new JavascriptResource("/Resources/Scripts/chart.min.js");}}
        }
        

        public static class fine_uploader
        {
            public static ClientResource fine_uploader_gallery_css{ get {return new StylesheetResource("/Resources/Scripts/fine-uploader/fine-uploader-gallery.css");}}
            public static ClientResource fine_uploader_new_css{ get {return new StylesheetResource("/Resources/Scripts/fine-uploader/fine-uploader-new.css");}}
            public static ClientResource fine_uploader_css{ get {return new StylesheetResource("/Resources/Scripts/fine-uploader/fine-uploader.css");}}
            public static ClientResource require_js{ get {return new JavascriptResource("/Resources/Scripts/fine-uploader/require.js");}}
            public static ClientResource dnd_js{ get {return new JavascriptResource("/Resources/Scripts/fine-uploader/dnd.js");}}
            public static ClientResource fine_uploader_core_js{ get {return new JavascriptResource("/Resources/Scripts/fine-uploader/fine-uploader.core.js");}}
            public static ClientResource jquery_fine_uploader_js{ get {return new JavascriptResource("/Resources/Scripts/fine-uploader/jquery.fine-uploader.js");}}
            /// <summary>
            /// Only this uploader script carries a dependency, on the "new" stylesheet. The gallery
            /// and plain uploader stylesheets are separate members that nothing here names.
            /// </summary>
            public static ClientResource fine_uploader_js{ get {return new JavascriptResource("/Resources/Scripts/fine-uploader/fine-uploader.js", [fine_uploader_new_css]);}}
        }
        

        public static class js_tree
        {
            /// <summary>
            /// The theme stylesheet is created inline as this script's dependency, so it is not
            /// available as a member of its own.
            /// </summary>
            public static ClientResource js_tree_js{ get {return new JavascriptResource("/Resources/Scripts/js-tree-3.3.4/jstree.min.js", [new StylesheetResource("/Resources/Scripts/js-tree-3.3.4/themes/default/style.min.css")]);}}
        }
        
    }
}

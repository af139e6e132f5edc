/*
 * A central list of stylesheet and script resources, each identified by a path. ProGet's own
 * stylesheets and the localization files are built lazily on first read and then reused. The
 * restart script is created once when the class is initialized. The nested classes group
 * third-party libraries and return a new resource object on every read. Some of them pass
 * dependencies to the constructor, such as the pie-chart script, which needs knockout and
 * Chart.js.
 */
using System;
using Privobex.Web.ClientResources;

namespace Privobex.ProGet.WebApplication.Resources;

internal static class ClientResources
{
    /// <summary>
    /// Lazy&lt;T&gt; with a factory and its default thread-safety mode runs the factory once, even
    /// if several threads read it first at the same time.
    /// </summary>
    public static ClientResource proget_css => ProGetCssLazy.Value;
    public static ClientResource proget_darkmode_css => ProGetDarkModeCssLazy.Value;
    public static ClientResource LocalizationCss => LocalizationCssLazy.Value;
    public static ClientResource Localization_js => Localization_jsLazy.Value;
    /// <summary>
    /// A getter-only property with an initializer: it is built during type initialization, and
    /// every read returns that same instance.
    /// </summary>
    public static ClientResource RestartMan_js { get; } = new JavascriptResource("/resources/scripts/restartman.js");


    /// <summary>
    /// The properties above can refer to these fields declared below them, because
    /// expression-bodied properties are evaluated on access, after all static fields are
    /// initialized.
    /// </summary>
    private static readonly Lazy<StylesheetResource> ProGetCssLazy = new(() => new("/resources/styles/proget.css"));
    private static readonly Lazy<StylesheetResource> ProGetDarkModeCssLazy = new(() => new("/resources/styles/darkmode.proget.css"));

    private static readonly Lazy<StylesheetResource> LocalizationCssLazy = new(() => new("/resources/styles/Localization.css"));
    private static readonly Lazy<JavascriptResource> Localization_jsLazy = new(() => new("/Resources/Scripts/Localization.js"));
    
    public static class dp_piechart
    {
        /// <summary>
        /// Each read creates a new resource that declares knockout and Chart.js as dependencies.
        /// </summary>
        public static ClientResource dp_piechart_js => new JavascriptResource("/Resources/Scripts/dp_pie-chart.js", Privobex.Web.ClientResources.PrivobexLibWebCR.knockout, ChartJS.chart_js);
    }

    public static class Marked
    {
        /// <summary>
        /// The marked stylesheet is attached as a dependency of the script.
        /// </summary>
        public static ClientResource marked_js => new JavascriptResource("/Resources/Scripts/marked.js", new StylesheetResource("/Resources/Scripts/marked.css"));
    }

    public static class ChartJS
    {
        public static ClientResource chart_js => new JavascriptResource("/Resources/Scripts/chart.min.js");
    }

    public static class fine_uploader
    {
        public static ClientResource fine_uploader_gallery_css => new StylesheetResource("/Resources/Scripts/fine-uploader/fine-uploader-gallery.css");
        public static ClientResource fine_uploader_new_css => new StylesheetResource("/Resources/Scripts/fine-uploader/fine-uploader-new.css");
        public static ClientResource fine_uploader_css => new StylesheetResource("/Resources/Scripts/fine-uploader/fine-uploader.css");
        public static ClientResource require_js => new JavascriptResource("/Resources/Scripts/fine-uploader/require.js");
        public static ClientResource dnd_js => new JavascriptResource("/Resources/Scripts/fine-uploader/dnd.js");
        public static ClientResource fine_uploader_core_js => new JavascriptResource("/Resources/Scripts/fine-uploader/fine-uploader.core.js");
        public static ClientResource jquery_fine_uploader_js => new JavascriptResource("/Resources/Scripts/fine-uploader/jquery.fine-uploader.js");
        /// <summary>
        /// Only the "new" stylesheet is declared as a dependency here; the gallery and base
        /// stylesheets have to be requested on their own.
        /// </summary>
        public static ClientResource fine_uploader_js => new JavascriptResource("/Resources/Scripts/fine-uploader/fine-uploader.js", fine_uploader_new_css);
    }

    public static class js_tree
    {
        /// <summary>
        /// The jstree script carries its default theme stylesheet as a dependency.
        /// </summary>
        public static ClientResource js_tree_js => new JavascriptResource("/Resources/Scripts/js-tree-3.3.4/jstree.min.js", new StylesheetResource("/Resources/Scripts/js-tree-3.3.4/themes/default/style.min.css"));
    }
}

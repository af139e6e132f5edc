// Stand-in for the maker's web framework: the shared client libraries pages and controls load.
namespace Privobex.Web.ClientResources;

public static class PrivobexLibCR
{
    public static ClientResource jquery => new JavascriptResource("/Resources/PrivobexLib/jquery.js");
    public static ClientResource jqui => new JavascriptResource("/Resources/PrivobexLib/jquery-ui.js", [jquery]);
    public static ClientResource inedojq => new JavascriptResource("/Resources/PrivobexLib/inedojq.js", [jquery]);
    public static ClientResource select2 => new JavascriptResource("/Resources/PrivobexLib/select2.js", [jquery]);
    public static ClientResource AH => new JavascriptResource("/Resources/PrivobexLib/ah.js", [jquery]);
}

public static class PrivobexLibWebCR
{
    public static ClientResource jquery => PrivobexLibCR.jquery;
    public static ClientResource knockout => new JavascriptResource("/Resources/PrivobexLib/knockout.js");
    public static ClientResource knockout_mapping => new JavascriptResource("/Resources/PrivobexLib/knockout.mapping.js", [knockout]);
    public static ClientResource knockout_modal => new JavascriptResource("/Resources/PrivobexLib/knockout.modal.js", [knockout]);
    public static ClientResource AH => new JavascriptResource("/Resources/PrivobexLib/ahweb.js", [PrivobexLibCR.AH]);
    public static ClientResource inedojq_actionhyperlink => new JavascriptResource("/Resources/PrivobexLib/inedojq_actionhyperlink.js", [PrivobexLibCR.inedojq]);
    public static ClientResource inedojq_frameddialog => new JavascriptResource("/Resources/PrivobexLib/inedojq_frameddialog.js", [PrivobexLibCR.inedojq]);
}

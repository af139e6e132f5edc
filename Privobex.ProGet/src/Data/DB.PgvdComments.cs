/*
 * Provides static DB entry points for creating or updating, deleting and reading vulnerability
 * comments, each passing its arguments in order to Context.Default in a synchronous and an
 * asynchronous form.
 */
using Privobex.Data;
using Privobex.ProGet.Data.Tables;
using TableTypes = Privobex.ProGet.Data.TableTypes;
#nullable enable

namespace Privobex.ProGet.Data;

partial class DB
{
    /// <summary>
    /// Comment_Sequence is optional and goes through as null when omitted; this call is keyed by
    /// PgvdId_Text, while the delete calls below take Vulnerability_Id with Comment_Sequence
    /// instead.
    /// </summary>
    public static int? PgvdComments_CreateOrUpdateComment(string? PgvdId_Text, string? Comment_Text, string? CommentedBy_User_Name, DateTime? CommentedOn_Date, int? Comment_Sequence = null)
        => Context.Default.PgvdComments_CreateOrUpdateComment(PgvdId_Text, Comment_Text, CommentedBy_User_Name, CommentedOn_Date, Comment_Sequence);

    public static Task<int?> PgvdComments_CreateOrUpdateCommentAsync(string? PgvdId_Text, string? Comment_Text, string? CommentedBy_User_Name, DateTime? CommentedOn_Date, int? Comment_Sequence = null)
        => Context.Default.PgvdComments_CreateOrUpdateCommentAsync(PgvdId_Text, Comment_Text, CommentedBy_User_Name, CommentedOn_Date, Comment_Sequence);

    public static void PgvdComments_DeleteComment(int? Vulnerability_Id, int? Comment_Sequence)
        => Context.Default.PgvdComments_DeleteComment(Vulnerability_Id, Comment_Sequence);

    public static Task PgvdComments_DeleteCommentAsync(int? Vulnerability_Id, int? Comment_Sequence)
        => Context.Default.PgvdComments_DeleteCommentAsync(Vulnerability_Id, Comment_Sequence);

    /// <summary>
    /// Vulnerability_Id defaults to null, and the result is copied into a list with ToList before
    /// returning.
    /// </summary>
    public static IList<Tables.PgvdComments26> PgvdComments_GetComments(int? Vulnerability_Id = null)
        => Context.Default.PgvdComments_GetComments(Vulnerability_Id).ToList();

    public static Task<IList<Tables.PgvdComments26>> PgvdComments_GetCommentsAsync(int? Vulnerability_Id = null)
        => Context.Default.PgvdComments_GetCommentsAsync(Vulnerability_Id);
}

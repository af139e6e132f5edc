/*
 * Text entry styles that a string property can request for its form field.
 */
namespace Privobex.ProGet.Web.Controls.Extensions
{
    public enum FieldEditMode
    {
        Singleline,
        Multiline,
        Password
    }
}

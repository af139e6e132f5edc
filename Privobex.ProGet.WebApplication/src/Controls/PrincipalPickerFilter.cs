/*
 * Bit flags for principal kinds, where Any combines User and Group.
 */
namespace Privobex.ProGet.WebApplication.Controls
{
    public enum PrincipalPickerFilter
    {
        User = 0x01,
        Group = 0x02,
        Any = 0x03
    }
}

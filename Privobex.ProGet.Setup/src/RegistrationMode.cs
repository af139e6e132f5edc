/*
 * Declares four named registration modes, and Free is the default value.
 */
namespace Privobex.ProGet.Setup
{
    internal enum RegistrationMode
    {
        Free,
        Trial,
        Beta,
        EnterKey
    }
}

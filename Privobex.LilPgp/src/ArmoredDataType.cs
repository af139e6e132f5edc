/*
 * Names the kinds of armored data; Key is an alias with PublicKey's value.
 */
namespace Privobex.LilPgp
{
    public enum ArmoredDataType
    {
        Message,
        PublicKey,
        Key = PublicKey,
        PrivateKey,
        Signature
    }
}

namespace Privobex.LilPgp
{
    public enum ArmoredDataType
    {
        Message,
        PublicKey,
        PrivateKey,
        Signature
    }
}

namespace Privobex.ProGet.WebApplication
{
    /// <summary>
    /// State of the ProGet service as seen from the web application.
    /// </summary>
    public enum ExtendedServiceStatus
    {
        Stopped,
        Running
    }
}

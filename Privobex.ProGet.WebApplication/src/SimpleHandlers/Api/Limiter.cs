/*
 * Counts requests per UTC clock hour and reports when the configured maximum would be passed.
 * Check counts a request and throws a 429, IsExceeded can test without counting, and Reset clears
 * the window. All three share one lock.
 */
namespace Privobex.ProGet.WebApplication.SimpleHandlers.Api;

internal sealed class Limiter
{
    private int requestCount;
    /// <summary>
    /// -1 matches no real hour (0–23), so the first check after construction or Reset always starts
    /// a fresh window.
    /// </summary>
    private int hour = -1;
    private readonly object lockObject = new();

    public Limiter(int maxRequests)
    {
        this.MaxRequests = maxRequests;
    }

    public int MaxRequests { get; }

    public void Reset()
    {
        lock (this.lockObject)
        {
            this.hour = -1;
            this.requestCount = 0;
        }
    }

    public void Check()
    {
        if (this.IsExceeded(true))
        {
            throw new Privobex.Web.HttpException(429, $"API rate limit exceeded. Visit {Privobex.SDK.BaseUrl}429 to learn more.");
        }
    }
    public bool IsExceeded(bool increment = false)
    {
        lock (this.lockObject)
        {
            var time = DateTime.UtcNow;
            if (this.hour != time.Hour)
            {
                this.hour = time.Hour;
                this.requestCount = 0;
            }

            // With MaxRequests 3 and 3 already counted, count is 4 and the method returns true
            // before incrementing, so rejected requests never add to the count.
            var count = this.requestCount + 1;

            if (count > this.MaxRequests)
            {
                return true;
            }

            if (increment)
            {
                this.requestCount = count;
            }

            return false;
        }
    }
}

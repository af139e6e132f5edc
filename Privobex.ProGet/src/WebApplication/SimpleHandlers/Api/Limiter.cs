/*
 * Counts requests in fixed windows that run from one UTC clock hour to the next, and rejects any
 * request that would go past MaxRequests. Check counts the request and throws HTTP 429 when the
 * limit is reached. IsExceeded can only look, without counting. Reset clears the window.
 */
#nullable enable
using System.Threading;
using Privobex.Web;

namespace Privobex.ProGet.WebApplication.SimpleHandlers.Api;

internal sealed class Limiter
{
    private readonly Lock lockObject;
    private int requestCount;
    /// <summary>
    /// A value of -1 matches no real hour, so the first call after construction or Reset always
    /// starts a new window.
    /// </summary>
    private int hour;

    public Limiter(int maxRequests)
    {
        this.hour = -1;
        this.lockObject = new Lock();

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
            throw new HttpException(429, "API rate limit exceeded. Visit " + SDK.BaseUrl + "429 to learn more.");
    }
    public bool IsExceeded(bool increment = false)
    {
        lock (this.lockObject)
        {
            // The window rolls over whenever the UTC hour differs from the stored one. It is not a
            // sliding 60-minute span.
            var hour = DateTime.UtcNow.Hour;
            if (this.hour != hour)
            {
                this.hour = hour;
                this.requestCount = 0;
            }

            // With MaxRequests 100 and a count of 100, newCount is 101, which is over the limit. A
            // rejected request is not counted, and a limit of 0 rejects every request.
            var newCount = this.requestCount + 1;
            if (newCount > this.MaxRequests)
                return true;

            if (increment)
            {
                this.requestCount = newCount;
            }

            return false;
        }
    }
}

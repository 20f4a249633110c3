/*
 * Throttles byte traffic with a token bucket that refills from the time elapsed since the last
 * call. Callers await WaitForTokensAsync before sending, and AdjustRateAsync can change the rate
 * while they wait. Tokens start at zero when the limiter is created.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace AM.TransferCore
{
    /// <summary>
    /// Token bucket: the constructor takes bytes per second, the rate members take Mbps
    /// (1 Mbps = 1024*1024/8 bytes per second). The bucket holds at most one second of tokens.
    /// </summary>
    public class RateLimiter : IDisposable
    {
        private readonly object _lock = new object();
        private long _bytesPerSecond;
        private double _tokens;
        private DateTime _last = DateTime.UtcNow;

        public RateLimiter(long bytesPerSecond)
        {
            _bytesPerSecond = Math.Max(1, bytesPerSecond);
        }

        public async Task WaitForTokensAsync(int bytes, CancellationToken cancellationToken)
        {
            while (true)
            {
                double waitMs;
                lock (_lock)
                {
                    DateTime now = DateTime.UtcNow;
                    // The cap is the larger of one second's rate and the request, so an oversized
                    // request can still be met. At 1000 B/s, a 4096-byte request lets the bucket
                    // fill to 4096, which takes about 4.1 s.
                    _tokens = Math.Min(Math.Max(_bytesPerSecond, bytes), _tokens + (now - _last).TotalSeconds * _bytesPerSecond);
                    _last = now;
                    if (_tokens >= bytes)
                    {
                        _tokens -= bytes;
                        return;
                    }
                    // The shortfall is turned into time. With 200 tokens, 1000 bytes wanted and
                    // 1000 B/s, the wait is 800 ms.
                    waitMs = (bytes - _tokens) * 1000.0 / _bytesPerSecond;
                }
                // The wait is at least 1 ms. The loop then refills again, because other callers
                // may have taken tokens meanwhile. Cancellation ends the wait with an exception.
                await Task.Delay(TimeSpan.FromMilliseconds(Math.Max(1, waitMs)), cancellationToken);
            }
        }

        public double GetCurrentRateMbps()
        {
            return _bytesPerSecond * 8.0 / 1024 / 1024;
        }

        public Task AdjustRateAsync(long mbps)
        {
            lock (_lock)
            {
                // For example, 8 Mbps gives 8*1024*1024/8 = 1048576 B/s.
                _bytesPerSecond = Math.Max(1, mbps * 1024 * 1024 / 8);
            }
            return Task.FromResult(0);
        }

        public void Dispose()
        {
        }
    }
}

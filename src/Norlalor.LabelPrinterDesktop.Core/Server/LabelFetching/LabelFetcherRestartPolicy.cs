/*
 * Computes the wait before each label-fetching restart: no wait when the previous restart lies a
 * minute or more back, and exponentially growing, jittered waits for restarts that come sooner.
 */
using System;

namespace Norlalor.LabelPrinterDesktop.Core.Server.LabelFetching;

public class LabelFetcherRestartPolicy
{
    private static readonly TimeSpan MaxDifferenceToCountRetryAsRepeated = TimeSpan.FromMinutes(1);
    private static readonly TimeSpan MedianFirstDelay = TimeSpan.FromSeconds(2);
    private static readonly int DelayExponentialIncreaseCount = 5;
    private static readonly double DelayJitterFraction = 0.25;

    private DateTime _previousRetryDateTime;
    private int _retryCount;

    public TimeSpan? GetDelayDuration(DateTime currentDateTime)
    {
        // On the first call the previous time is default(DateTime), so the gap exceeds a minute
        // and the count resets to 0.
        if (currentDateTime - _previousRetryDateTime < MaxDifferenceToCountRetryAsRepeated)
        {
            _retryCount++;
        }
        else
        {
            _retryCount = 0;
        }

        _previousRetryDateTime = currentDateTime;

        if (_retryCount == 0)
        {
            // no delay for the first retry
            return null;
        }

        var medianFirstDelaySeconds = MedianFirstDelay.TotalSeconds;
        var currentRetryCount = Math.Min(_retryCount, DelayExponentialIncreaseCount);
        var random = Random.Shared.NextDouble() * 2 - 1;
        var randomFactor = 1 + DelayJitterFraction * random;
     
        // Counts 1 to 5 give medians of 2, 4, 8, 16 and 32 seconds, and higher counts stay at 32.
        // The jitter factor lies in [0.75, 1.25), so count 3 waits between 6 and 10 seconds.
        var delaySeconds = Math.Pow(medianFirstDelaySeconds, currentRetryCount) * randomFactor;
        return TimeSpan.FromSeconds(delaySeconds);
    }
}

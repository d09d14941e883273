/*
 * Defines the retry policy for the logging sink's HTTP calls. Non-success responses are retried up
 * to ten times with exponentially growing, jittered delays; thrown exceptions are not retried.
 */
using Norlalor.LabelPrinterDesktop.Core.Common;
using Polly;
using System;
using System.Net.Http;

namespace Norlalor.LabelPrinterDesktop.Core.Server;

public static class ResiliencePolicies
{
    public static IAsyncPolicy<HttpResponseMessage> GetLoggingSinkRetryPolicy()
    {
        return Policy
            .HandleResult<HttpResponseMessage>(message => !message.IsSuccessStatusCode)
            .WaitAndRetryAsync(
                retryCount: 10,
                sleepDurationProvider: ExponentialBackoffWithJitter());
    }

    private static Func<int, TimeSpan> ExponentialBackoffWithJitter()
    {
        return retryNumber =>
        {
            // Polly numbers retries from 1, so the base delays run 2, 4, …, 1024 ms. Each delay is
            // scaled by a factor between 0.9 and 1.1, giving about 2046 ms in total.
            var retryInterval = Math.Pow(2, retryNumber);
            return TimeSpan.FromMilliseconds(retryInterval * Random.Shared.NextDoubleBetween(0.9, 1.1));
        };
    }
}

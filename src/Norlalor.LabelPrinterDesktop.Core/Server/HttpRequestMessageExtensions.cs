/*
 * Provides a helper that returns a request's target URI, or fails with ArgumentException when none
 * is set. Callers then get a non-null Uri without checking it themselves.
 */
using System;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;

namespace Norlalor.LabelPrinterDesktop.Core.Server;

public static class HttpRequestMessageExtensions
{
    public static Uri GetRequestUriOrThrow(this HttpRequestMessage httpRequestMessage)
    {
        if (httpRequestMessage.RequestUri is null)
        {
            throw new ArgumentException("Expected HttpRequestMessage to have RequestUri, but found null");
        }

        return httpRequestMessage.RequestUri;
    }
}

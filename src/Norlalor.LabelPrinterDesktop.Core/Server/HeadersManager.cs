/*
 * Builds the default headers the client sends with its requests: an app version header, a user
 * agent, and the current culture as accept-language. The user agent is composed once, in the
 * constructor. The version header and the culture are read again on every call. The same three
 * pairs can be written into a plain dictionary or into an HttpClient's request headers.
 */
using System;
using System.Collections.Generic;
using System.Net.Http.Headers;
using System.Text;

namespace Norlalor.LabelPrinterDesktop.Core.Server;

public class HeadersManager
{
    private readonly IClientInfoProvider _clientInfoProvider;
    /// <summary>
    /// Has the shape "{FriendlyName}/{AppVersion} dotnet/{Environment.Version}", with "unknown" in
    /// place of a null AppVersion; later version changes are not picked up.
    /// </summary>
    private readonly string _userAgentHeader;

    public HeadersManager(IClientInfoProvider clientInfoProvider)
    {
        _clientInfoProvider = clientInfoProvider;
        _userAgentHeader = BuildUserAgentHeader();
    }

    private string BuildUserAgentHeader()
    {
        StringBuilder sb = new StringBuilder();
        sb.Append(AppDomain.CurrentDomain.FriendlyName);
        sb.Append('/');
        sb.Append(_clientInfoProvider.AppVersion ?? "unknown");
        sb.Append(' ');
        sb.Append("dotnet");
        sb.Append('/');
        sb.Append(Environment.Version);

        return sb.ToString();
    }

    /// <summary>
    /// Takes the target collection's Add method, so both public overloads write the same three
    /// pairs in the same order.
    /// </summary>
    private void AddDefaultHeaders(Action<string, string> add)
    {
        add(Constants.HeaderNames.AppVersion, _clientInfoProvider.AppVersionWithPrefix);
        add(Constants.HeaderNames.UserAgent, _userAgentHeader);
        add(Constants.HeaderNames.AcceptLanguage, System.Globalization.CultureInfo.CurrentCulture.ToString());
    }

    /// <summary>
    /// Dictionary Add throws when a key is already present, so the dictionary must not already hold
    /// any of these header names.
    /// </summary>
    public void AddDefaultHeaders(IDictionary<string, string> headers) => AddDefaultHeaders(headers.Add);
    public void AddDefaultHeaders(HttpRequestHeaders headers) => AddDefaultHeaders(headers.Add);
}

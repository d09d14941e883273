/*
 * Validates the printer host address and builds the resilience settings once, starting from
 * defaults and applying an optional caller callback before storing them.
 */
using Norlalor.HttpClientResiliencePolicies;

namespace Norlalor.LabelPrinter.Client;

public class LabelPrinterClientOptions
{
    public Uri LabelPrinterHost { get; }
    public ResiliencePoliciesSettings ResiliencePoliciesSettings { get; }

    public LabelPrinterClientOptions(Uri labelPrinterHost,
        Action<ResiliencePoliciesSettings>? resiliencePoliciesSettingsConfigurator = null)
    {
        ArgumentNullException.ThrowIfNull(labelPrinterHost);

        // After the null check, relative URIs are rejected with ArgumentException, so a stored
        // host is always absolute.
        if (!labelPrinterHost.IsAbsoluteUri)
            throw new ArgumentException("URI should be absolute", nameof(labelPrinterHost));

        LabelPrinterHost = labelPrinterHost;

        var policiesSettings = new ResiliencePoliciesSettings();
        resiliencePoliciesSettingsConfigurator?.Invoke(policiesSettings);
        ResiliencePoliciesSettings = policiesSettings;
    }
}

// Stand-in for the maker's Norlalor.HttpClientResiliencePolicies (package not served): the retry
// and timeout settings of a JSON HTTP client.
namespace Norlalor.HttpClientResiliencePolicies;

public class ResiliencePoliciesSettings
{
    public int RetryCount { get; set; } = 3;

    public TimeSpan RetryDelay { get; set; } = TimeSpan.FromMilliseconds(200);

    public TimeSpan Timeout { get; set; } = TimeSpan.FromSeconds(30);
}

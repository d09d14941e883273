/*
 * Holds the current auth token, with initialization, waiting for it, a change event, setting and
 * resetting.
 */
namespace Norlalor.LabelPrinterDesktop.Core.Server.Auth;

public interface IAuthTokenStore
{
    event EventHandler AuthTokenChanged;

    void Initialize();

    Task WaitForInitialization();

    string? GetAuthToken();

    void SetAuthToken(string token);

    void ResetAuthToken();
}

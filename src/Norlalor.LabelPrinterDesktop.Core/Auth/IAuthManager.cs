/*
 * Declares registration, token refresh and logout operations, plus an event raised when the token
 * is removed.
 */
namespace Norlalor.LabelPrinterDesktop.Core.Auth;

public interface IAuthManager
{
    bool IsAuthorized();
    Task<int> GetCode(CancellationToken ct);
    Task<bool> CheckRegistration(CancellationToken ct);
    Task RefreshToken(CancellationToken ct);
    void Logout();
    event EventHandler AuthTokenRemoved;
}

/*
 * Reads country and unit ids from the stored auth token, re-parsing the current token on every
 * property read so the values follow token changes.
 */
using Norlalor.LabelPrinterDesktop.Core.Server.Auth;
using Norlalor.Primitives;

namespace Norlalor.LabelPrinterDesktop.Core.Auth;

internal sealed class AuthStateContext : IAuthStateContext
{
    private readonly IAuthTokenStore _authTokenStore;

    public AuthStateContext(IAuthTokenStore authTokenStore)
    {
        _authTokenStore = authTokenStore;
    }

    public int? CountryId => Parse(_authTokenStore.GetAuthToken()).CountryId;

    public Uuid? UnitId => Parse(_authTokenStore.GetAuthToken()).UnitId;

    private static (int? CountryId, Uuid? UnitId) Parse(string? token)
    {
        // A missing token, or one the extensions reject with ArgumentException, yields null for
        // both ids.
        if (string.IsNullOrEmpty(token))
        {
            return (default, default);
        }

        try
        {
            return (token.GetCountryIdFromAuthToken(), token.GetUnitIdFromAuthToken());
        }
        catch (ArgumentException)
        {
            return (default, default);
        }
    }
}

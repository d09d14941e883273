/*
 * Declares the registration calls: fetch a pending registration, check it by id and expiry,
 * possibly getting null, and exchange a token for a refreshed one.
 */
using Norlalor.LabelPrinter.Contracts.Authentication;
using Norlalor.Primitives;

namespace Norlalor.LabelPrinterDesktop.Core.Server.Auth;

public interface IAuthClient
{
    Task<RegisterDeviceResponse> GetPendingRegistration(CancellationToken ct);

    Task<CheckRegistrationResponse?> CheckRegistration(Uuid registrationId, DateTimeOffset expiresAtUtc, CancellationToken ct);

    Task<string> RefreshToken(string authToken, CancellationToken ct);
}

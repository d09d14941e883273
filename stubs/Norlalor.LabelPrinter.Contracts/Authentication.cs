// Stand-in for the maker's Norlalor.LabelPrinter.Contracts (package not served): the device
// registration messages of the label printer server.
using Norlalor.Primitives;

namespace Norlalor.LabelPrinter.Contracts.Authentication;

public record RegisterDeviceResponse(Uuid PendingRegistrationId, int ConfirmationCode, DateTimeOffset ExpiresUtc);

public record CheckRegistrationRequest(Uuid PendingRegistrationId, DateTimeOffset ExpiresUtc);

public record CheckRegistrationResponse(RegistrationStatus Status, RegistrationResult? Result, string? Token, string? ErrorCode);

public record RefreshTokenResponse(string Token);

public enum RegistrationStatus
{
    Pending,
    Completed,
}

public enum RegistrationResult
{
    Success,
    Error,
}

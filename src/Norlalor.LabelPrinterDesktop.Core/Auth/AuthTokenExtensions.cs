/*
 * Decodes a JWT and reads single claims from it, parsing country id, unit id and a
 * skip-negotiation flag into nullable values.
 */
using System.IdentityModel.Tokens.Jwt;
using System.Security.Claims;
using Norlalor.Primitives;

namespace Norlalor.LabelPrinterDesktop.Core.Auth;

public static class AuthTokenExtensions
{
    public static Claim GetClaimFromAuthTokenByName(this string token, string claimName)
    {
        if (string.IsNullOrEmpty(token))
        {
            throw new ArgumentException("Token is null or empty", nameof(token));
        }

        if (string.IsNullOrEmpty(claimName))
        {
            throw new ArgumentException("ClaimName is null or empty", nameof(claimName));
        }

        // ReadJwtToken only decodes the token; its signature and lifetime are not checked here.
        var handler = new JwtSecurityTokenHandler();
        if (!handler.CanReadToken(token))
        {
            throw new ArgumentException($"Invalid token {token}", nameof(token));
        }

        // Returns the first claim whose type matches exactly and case-sensitively, or null when
        // none does despite the non-nullable return type.
        return handler.ReadJwtToken(token)
            .Claims
            .FirstOrDefault(c => c.Type.Equals(claimName))!;
    }

    public static bool? GetSkipNegotiationFromAuthToken(this string token)
    {
        var claim = token.GetClaimFromAuthTokenByName(Constants.Claims.SkipNegotiation);
        // A missing claim passes null to TryParse, which fails, so the result is null;
        // bool.TryParse accepts true or false in any letter case.
        return bool.TryParse(claim?.Value, out var result) ? result : null;
    }

    public static int? GetCountryIdFromAuthToken(this string token)
    {
        var claim = token.GetClaimFromAuthTokenByName(Constants.Claims.CountryId);
        return claim is not null && int.TryParse(claim.Value, out var result) ? result : null;
    }

    public static Uuid? GetUnitIdFromAuthToken(this string token)
    {
        var claim = token.GetClaimFromAuthTokenByName(Constants.Claims.UnitId);
        return claim is not null && Uuid.TryParse(claim.Value, out var result) ? result : null;
    }
}

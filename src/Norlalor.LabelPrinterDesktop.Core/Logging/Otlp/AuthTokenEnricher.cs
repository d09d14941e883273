/*
 * Adds the country and unit ids from the current auth state to each Serilog event, skipping any id
 * that is null.
 */
using Norlalor.LabelPrinterDesktop.Core.Auth;
using Serilog.Core;
using Serilog.Events;

namespace Norlalor.LabelPrinterDesktop.Core.Logging.Otlp;

internal sealed class AuthTokenEnricher: ILogEventEnricher
{
    private IAuthStateContext authStateContext;

    public AuthTokenEnricher(IAuthStateContext authStateContext)
    {
        this.authStateContext = authStateContext;
    }

    public void Enrich(LogEvent logEvent, ILogEventPropertyFactory propertyFactory)
    {
        if (authStateContext.CountryId is { } countryId)
        {
            // If the event already has the property, AddPropertyIfAbsent leaves it unchanged.
            logEvent.AddPropertyIfAbsent(propertyFactory.CreateProperty("country.id", countryId, false));
        }
        if (authStateContext.UnitId is { } unitId)
        {
            // The unit id is logged as its string form, not as a structured value.
            logEvent.AddPropertyIfAbsent(propertyFactory.CreateProperty("unit.id", unitId.ToString(), false));
        }
    }
}

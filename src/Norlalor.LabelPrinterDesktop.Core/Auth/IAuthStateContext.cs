/*
 * Exposes country and unit ids of the current auth state, each nullable.
 */
using Norlalor.Primitives;

namespace Norlalor.LabelPrinterDesktop.Core.Auth;

public interface IAuthStateContext
{
    int? CountryId { get; }
    Uuid? UnitId { get; }
}

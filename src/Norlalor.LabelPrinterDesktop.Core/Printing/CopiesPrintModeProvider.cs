using Norlalor.LabelPrinterDesktop.Core.Auth;
using Norlalor.Primitives;

namespace Norlalor.LabelPrinterDesktop.Core.Printing;

internal sealed class CopiesPrintModeProvider : ICopiesPrintModeProvider
{
    // The unit ID should not be hardcoded, but this is the only way we can currently differentiate printer effectors
    private static readonly Uuid Kubinka1UnitId = Uuid.Parse("000d3a25d54580e611e75b196d1b57f4");

    /// <summary>
    /// Membership in this set is the only criterion for printing copies as pages.
    /// </summary>
    private static readonly HashSet<Uuid> UnitsWithCopiesPrintedAsPages = new() { Kubinka1UnitId };

    private IAuthStateContext authStateContext;

    public CopiesPrintModeProvider(IAuthStateContext authStateContext)
    {
        this.authStateContext = authStateContext;
    }

    public bool ShouldPrintCopiesAsPages()
    {
        // With no unit ID in the auth state, copies are never printed as pages.
        return authStateContext.UnitId is { } unitId
            ? UnitsWithCopiesPrintedAsPages.Contains(unitId)
            : false;
    }
}

namespace Norlalor.LabelPrinterDesktop.Core.Server.Auth;

/// <summary>
/// Special case when AuthToken is invalidated due to server logic
/// It can happen when device is unregistered, or token expired (point of no return)
/// </summary>
public class AuthTokenRejectedException : Exception
{
    /// <summary>
    /// Standard exception constructors. The type alone signals the rejection, and no extra data is
    /// carried.
    /// </summary>
    public AuthTokenRejectedException()
        : base()
    {
    }

    public AuthTokenRejectedException(string message)
        : base(message)
    {
    }

    public AuthTokenRejectedException(string message, Exception innerException)
        : base(message, innerException)
    {
    }
}

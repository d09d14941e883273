/*
 * Turns an error code into its localized message from the Common resources; only the two codes
 * handled below have text, and any other code throws an ArgumentException.
 */
using Norlalor.LabelPrinterDesktop.Core.Common;
using System;

namespace Norlalor.LabelPrinterDesktop.Windows.Common;

public class ErrorLocalizer : IErrorLocalizer
{
    public string GetTextFor(ErrorCode errorCode)
    {
        return errorCode switch
        {
            ErrorCode.DeviceRegistrationFailed => Resources.Common.DeviceRegistrationFailedError,
            ErrorCode.RegistrationAttemptsLimitExceeded => Resources.Common.RegistrationAttemptsLimitExceededError,
            _ => throw new ArgumentException(),
        };
    }
}

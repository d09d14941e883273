/*
 * Maps error codes to display text; codes start at 1001, so the second is 1002.
 */
namespace Norlalor.LabelPrinterDesktop.Core.Common;

public interface IErrorLocalizer
{
    string GetTextFor(ErrorCode errorCode);
}

public enum ErrorCode
{
    DeviceRegistrationFailed = 1001,
    RegistrationAttemptsLimitExceeded
}

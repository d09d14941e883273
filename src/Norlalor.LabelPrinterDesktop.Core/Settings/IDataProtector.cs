/*
 * Declares string-to-string Encrypt and Decrypt operations for settings values.
 */
namespace Norlalor.LabelPrinterDesktop.Core.Settings;

public interface IDataProtector
{
    string Encrypt(string value);
    string Decrypt(string value);
}

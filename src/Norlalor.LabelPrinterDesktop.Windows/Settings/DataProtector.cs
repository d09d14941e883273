using System.Security.Cryptography;
using System.Text;
using Norlalor.LabelPrinterDesktop.Core.Settings;

namespace Norlalor.LabelPrinterDesktop.Windows.Settings;

/// <summary>
/// DPAPI for the current user: only the same user account can decrypt. The UTF-8 bytes of the
/// text are encrypted and stored as base64.
/// </summary>
public class DataProtector : IDataProtector
{
    public string Encrypt(string value)
    {
        var encrypted = ProtectedData.Protect(Encoding.UTF8.GetBytes(value), null, DataProtectionScope.CurrentUser);
        return Convert.ToBase64String(encrypted);
    }

    public string Decrypt(string value)
    {
        var decrypted = ProtectedData.Unprotect(Convert.FromBase64String(value), null, DataProtectionScope.CurrentUser);
        return Encoding.UTF8.GetString(decrypted);
    }
}

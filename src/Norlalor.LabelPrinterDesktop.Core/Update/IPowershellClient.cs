/*
 * Declares launching a PowerShell script file with a list of arguments.
 */
namespace Norlalor.LabelPrinterDesktop.Core.Update
{
    public interface IPowershellClient
    {
        void Launch(string scriptFile, string[] arguments);
    }
}

/*
 * Starts powershell.exe on a script in a hidden window with the execution policy bypassed and
 * returns without waiting for it. The working directory is the script's folder.
 */
using Norlalor.LabelPrinterDesktop.Core.Update;
using System.Diagnostics;
using System.Text;

namespace Norlalor.LabelPrinterDesktop.Core.Update;

public class PowershellClient : IPowershellClient
{
    public void Launch(string scriptFile, string[] arguments)
    {
        StringBuilder argumentsString = new();
        argumentsString.Append("-WindowStyle hidden");
        argumentsString.Append(" -ExecutionPolicy Bypass");
        argumentsString.Append($" -File \"{scriptFile}\"");
        foreach (var argument in arguments)
        {
            // Arguments are appended verbatim, so callers must quote any values themselves.
            argumentsString.Append($" {argument}");
        }

        var psi = new ProcessStartInfo("powershell.exe", argumentsString.ToString())
        {
            WorkingDirectory = Path.GetDirectoryName(scriptFile)
        };

        // Disposing releases only the Process object; the started PowerShell keeps running.
        using var p = new Process();
        p.StartInfo = psi;
        p.Start();
    }
}

/*
 * Declares an initialization step for the CefSharp HTML renderer.
 */
namespace Norlalor.LabelPrinterDesktop.Core.Rendering;

public interface ICefSharpHtmlRenderer
{
    void Initialize();
}

/*
 * Renders a uniformly gray 30 by 20 PNG through DocumentRenderer at 30 by 20 millimetres. It then
 * checks that the output holds only pure black and pure white pixels, so the mid-tone has been
 * dithered rather than kept.
 */
extern alias App;
using System.Drawing;
using System.Drawing.Imaging;
using App::Norlalor.LabelPrinterDesktop.Windows.Rendering;
using Norlalor.LabelPrinterDesktop.Core.Common;

namespace Norlalor.LabelPrinterDesktop.Tests;

public class RenderingTests
{
    [Fact]
    public void Rendered_label_images_are_dithered_to_black_and_white()
    {
        using var gray = new Bitmap(30, 20);
        using (var g = Graphics.FromImage(gray)) g.Clear(Color.FromArgb(128, 100, 160));
        using var input = new MemoryStream();
        gray.Save(input, ImageFormat.Png);

        var output = new DocumentRenderer().RenderContent(input.ToArray(), new Millimeters(30), new Millimeters(20));

        using var result = new Bitmap(new MemoryStream(output));
        // Maps each flat index to a column and row, which needs an output of at least 30 by 20 for
        // GetPixel. It keeps the distinct ARGB values sorted, and black's lower value puts it
        // first.
        var colours = Enumerable.Range(0, 30 * 20).Select(i => result.GetPixel(i % 30, i / 30).ToArgb()).Distinct().OrderBy(c => c);
        Assert.Equal(new[] { Color.Black.ToArgb(), Color.White.ToArgb() }, colours);
    }
}

using System.Text.RegularExpressions;

namespace Norlalor.LabelPrinterDesktop.Core.Rendering;

public class TemplatePatcher
{
    private record PatternReplacementPair(string Pattern, string Replacement);

    /// <summary>
    /// Order matters. The "; " variants run first so the trailing space goes too. The "}" variants
    /// run last and catch a final declaration with no semicolon while keeping the brace. The
    /// "transform:" variants skip text-transform, which is another property.
    /// </summary>
    private static readonly IEnumerable<PatternReplacementPair> PatternReplacementPairs = new[]
    {
        new PatternReplacementPair("(?<!text-)transform:.*?; ", string.Empty),
        new PatternReplacementPair("(?<!text-)transform:.*?;", string.Empty),
        new PatternReplacementPair("transform-origin:.*?; ", string.Empty),
        new PatternReplacementPair("transform-origin:.*?;", string.Empty),
        new PatternReplacementPair("(?<!text-)transform:.*?}", "}"),
        new PatternReplacementPair("transform-origin:.*?}", "}")
    };

    /// <summary>
    /// Lazy .*? stops at the first match, so "a{transform:rotate(90deg); color:red}" becomes
    /// "a{color:red}".
    /// </summary>
    public static string Patch(string template)
    {
        foreach (var patternReplacementPair in PatternReplacementPairs)
        {
            template = Regex.Replace(template, patternReplacementPair.Pattern, patternReplacementPair.Replacement);
        }
        return template;
    }
}

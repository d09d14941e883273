// Stand-in for the Mustache package's Template (not served): parses and renders through Stubble.Core.
using Stubble.Core;
using Stubble.Core.Builders;

namespace Mustache;

public class Template
{
    private static readonly StubbleVisitorRenderer Renderer = new StubbleBuilder().Build();

    private readonly string _source;

    private Template(string source) => _source = source;

    public static Template Compile(string source)
    {
        // Parsing here makes a malformed template fail at compile time, as the caller expects.
        Renderer.Render(source, new object());
        return new Template(source);
    }

    public string Render(object view) => Renderer.Render(_source, view);
}

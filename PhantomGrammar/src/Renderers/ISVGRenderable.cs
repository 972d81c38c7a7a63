using Microsoft.Xna.Framework;

namespace PhantomGrammar.Renderers
{
    /// <summary>
    /// A renderer that can write its symbol as an SVG snippet.
    /// </summary>
    public interface ISVGRenderable
    {
        string GetSVG(Vector2 offset);
    }
}

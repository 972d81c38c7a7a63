/*
 * Groups static conversions from a Voronoi, graph or tile Expression to a shape Expression. Each
 * of the three methods returns null for any input, so callers get no shape back from them.
 */
using PhantomGrammar.GrammarCore;
using PhantomGrammar.Utils;
using Microsoft.Xna.Framework;
using PhantomGrammar.Voronoi;
using Phantom.Utils;

namespace PhantomGrammar.Converters
{
    public static class ConverterToShape
    {
        public static Expression VoronoiToShape(Expression voronoi)
        {
            return null;
        }

        public static Expression GraphToShape(Expression graph)
        {
            return null;
        }

        public static Expression TilesToShape(Expression tiles)
        {
            return null;
        }
    }
}

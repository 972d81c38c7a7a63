using Microsoft.Xna.Framework;

namespace PhantomGrammar.Voronoi
{
    // A point of a Voronoi diagram: a site or a corner of a cell.
    public class Vertex
    {
        public double X;
        public double Y;

        public Vertex(double x, double y)
        {
            X = x;
            Y = y;
        }

        public Vertex(Vector2 v)
            : this(v.X, v.Y)
        {
        }

        public Vector2 ToVector2()
        {
            return new Vector2((float)X, (float)Y);
        }
    }
}

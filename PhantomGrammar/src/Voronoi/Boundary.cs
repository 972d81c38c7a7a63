namespace PhantomGrammar.Voronoi
{
    // The rectangle a Voronoi diagram is clipped to.
    public class Boundary
    {
        internal double X;
        internal double Y;
        internal double Width;
        internal double Height;

        public Boundary(double x, double y, double width, double height)
        {
            X = x;
            Y = y;
            Width = width;
            Height = height;
        }
    }
}

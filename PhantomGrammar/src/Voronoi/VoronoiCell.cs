using System.Collections.Generic;

namespace PhantomGrammar.Voronoi
{
    // The region of the bounds that is closer to Vertex (the site) than to any other site.
    public class VoronoiCell
    {
        public Vertex Vertex;
        public List<Vertex> CellPoints;     // Corners of the cell, in order.
        public int NodeIndex = -1;          // Index of the symbol this cell belongs to, -1 if none.

        public double X { get { return Vertex.X; } }
        public double Y { get { return Vertex.Y; } }

        internal VoronoiCell(Vertex vertex, List<Vertex> cellPoints)
        {
            Vertex = vertex;
            CellPoints = cellPoints;
        }
    }
}

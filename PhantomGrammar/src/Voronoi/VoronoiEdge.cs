namespace PhantomGrammar.Voronoi
{
    // A side of one or two cells: from VertexA to VertexB, with LeftCell on its left and RightCell (null at the bounds) on its right.
    public class VoronoiEdge
    {
        public Vertex VertexA;
        public Vertex VertexB;
        public VoronoiCell LeftCell;
        public VoronoiCell RightCell;
        public int NodeIndex = -1;          // Index of the symbol this edge belongs to, -1 if none.

        // True when the edge separates two cells, so that their sites are joined in the Delaunay triangulation.
        public bool HasDelaunyEdge { get { return LeftCell != null && RightCell != null; } }

        internal VoronoiEdge(Vertex vertexA, Vertex vertexB, VoronoiCell leftCell, VoronoiCell rightCell)
        {
            VertexA = vertexA;
            VertexB = vertexB;
            LeftCell = leftCell;
            RightCell = rightCell;
        }
    }
}

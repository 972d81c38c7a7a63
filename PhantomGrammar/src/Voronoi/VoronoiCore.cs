using System;
using System.Collections.Generic;

namespace PhantomGrammar.Voronoi
{
    // Computes the Voronoi diagram of a set of sites inside a rectangle.
    // Each cell is the rectangle clipped by the half-planes closer to its site than to every other site,
    // which is plenty for the few hundred sites the grammars use.
    public class VoronoiCore
    {
        public List<VoronoiCell> Cells;     // One cell per site, in the order of the sites.
        public List<VoronoiEdge> Edges;

        private Boundary boundary;

        public void Compute(List<Vertex> sites, Boundary b)
        {
            this.boundary = b;
            Cells = new List<VoronoiCell>();
            Edges = new List<VoronoiEdge>();

            double epsilon = 1e-9 * (b.Width + b.Height);
            List<int>[] neighbours = new List<int>[sites.Count];

            for (int i = 0; i < sites.Count; i++)
            {
                // Start with the bounds; the side from point k to point k+1 lies against neighbours[k] (-1: the bounds).
                List<double[]> polygon = new List<double[]>();
                polygon.Add(new double[] { b.X, b.Y });
                polygon.Add(new double[] { b.X + b.Width, b.Y });
                polygon.Add(new double[] { b.X + b.Width, b.Y + b.Height });
                polygon.Add(new double[] { b.X, b.Y + b.Height });
                List<int> sides = new List<int>() { -1, -1, -1, -1 };

                for (int j = 0; j < sites.Count && polygon.Count > 0; j++)
                {
                    double nx = sites[j].X - sites[i].X;
                    double ny = sites[j].Y - sites[i].Y;
                    if (!(nx * nx + ny * ny > 0))
                        continue;
                    double mx = (sites[i].X + sites[j].X) * 0.5;
                    double my = (sites[i].Y + sites[j].Y) * 0.5;
                    Clip(ref polygon, ref sides, nx, ny, mx, my, j);
                }

                // Drop corners that fall on top of the previous one.
                for (int k = 0; k < polygon.Count && polygon.Count > 1; )
                {
                    int next = (k + 1) % polygon.Count;
                    if (Math.Abs(polygon[next][0] - polygon[k][0]) <= epsilon && Math.Abs(polygon[next][1] - polygon[k][1]) <= epsilon)
                    {
                        sides[k] = sides[next];
                        polygon.RemoveAt(next);
                        sides.RemoveAt(next);
                        if (next < k)
                            k--;
                    }
                    else
                        k++;
                }

                List<Vertex> points = new List<Vertex>();
                for (int k = 0; k < polygon.Count; k++)
                    points.Add(new Vertex(polygon[k][0], polygon[k][1]));

                neighbours[i] = sides;
                Cells.Add(new VoronoiCell(sites[i], points));
            }

            // One edge for every side against the bounds and for every pair of neighbouring cells.
            HashSet<long> pairs = new HashSet<long>();
            for (int i = 0; i < Cells.Count; i++)
            {
                List<Vertex> points = Cells[i].CellPoints;
                if (points.Count < 2)
                    continue;
                for (int k = 0; k < points.Count; k++)
                {
                    int j = neighbours[i][k];
                    Vertex a = points[k];
                    Vertex c = points[(k + 1) % points.Count];
                    if (j < 0)
                        Edges.Add(new VoronoiEdge(a, c, Cells[i], null));
                    else if (pairs.Add((long)Math.Min(i, j) * sites.Count + Math.Max(i, j)))
                        Edges.Add(new VoronoiEdge(a, c, Cells[i], Cells[j]));
                }
            }
        }

        // One step of Lloyd's relaxation: every site moves to the centroid of its cell.
        public void Relax()
        {
            List<Vertex> relaxed = new List<Vertex>();
            for (int i = 0; i < Cells.Count; i++)
            {
                List<Vertex> points = Cells[i].CellPoints;
                double area = 0, cx = 0, cy = 0;
                for (int k = 0; k < points.Count; k++)
                {
                    Vertex a = points[k];
                    Vertex c = points[(k + 1) % points.Count];
                    double cross = a.X * c.Y - c.X * a.Y;
                    area += cross;
                    cx += (a.X + c.X) * cross;
                    cy += (a.Y + c.Y) * cross;
                }
                if (area != 0)
                    relaxed.Add(new Vertex(cx / (3 * area), cy / (3 * area)));
                else
                    relaxed.Add(Cells[i].Vertex);
            }
            Compute(relaxed, boundary);
        }

        public VoronoiCell FindCell(int nodeIndex)
        {
            for (int i = 0; i < Cells.Count; i++)
            {
                if (Cells[i].NodeIndex == nodeIndex)
                    return Cells[i];
            }
            return null;
        }

        public VoronoiEdge FindEdge(int nodeIndex)
        {
            for (int i = 0; i < Edges.Count; i++)
            {
                if (Edges[i].NodeIndex == nodeIndex)
                    return Edges[i];
            }
            return null;
        }

        // Keeps the part of the polygon on the side of the line through (mx, my) away from the normal (nx, ny).
        // The new side along the line lies against cell 'neighbour'.
        private static void Clip(ref List<double[]> polygon, ref List<int> sides, double nx, double ny, double mx, double my, int neighbour)
        {
            List<double[]> clipped = new List<double[]>();
            List<int> clippedSides = new List<int>();
            for (int k = 0; k < polygon.Count; k++)
            {
                double[] current = polygon[k];
                double[] next = polygon[(k + 1) % polygon.Count];
                double dc = (current[0] - mx) * nx + (current[1] - my) * ny;
                double dn = (next[0] - mx) * nx + (next[1] - my) * ny;

                if (dc <= 0)
                {
                    // A corner on the line whose side leaves the kept part gets the new side along the line.
                    clipped.Add(current);
                    clippedSides.Add(dc == 0 && dn > 0 ? neighbour : sides[k]);
                    if (dc < 0 && dn > 0)
                    {
                        clipped.Add(Intersect(current, next, dc, dn));
                        clippedSides.Add(neighbour);
                    }
                }
                else if (dn < 0)
                {
                    clipped.Add(Intersect(current, next, dc, dn));
                    clippedSides.Add(sides[k]);
                }
            }
            polygon = clipped;
            sides = clippedSides;
        }

        private static double[] Intersect(double[] a, double[] b, double da, double db)
        {
            double t = da / (da - db);
            return new double[] { a[0] + (b[0] - a[0]) * t, a[1] + (b[1] - a[1]) * t };
        }
    }
}

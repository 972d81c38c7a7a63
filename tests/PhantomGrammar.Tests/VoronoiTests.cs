using System;
using System.Collections.Generic;
using System.Linq;
using PhantomGrammar.GrammarCore;
using PhantomGrammar.Voronoi;
using Xunit;

namespace PhantomGrammar.Tests
{
    public class VoronoiTests
    {
        // The job as the library runs it: the CreateVoronoiGraph instruction (with relaxation) builds a VORONOI expression.
        [Fact]
        public void CreateVoronoiGraphMakesANodePerCellJoinedToItsNeighbours()
        {
            var module = new GenerationModule(new GenerationSystem());
            Assert.True(module.ApplyInstruction(new Instruction("CreateVoronoiGraph(\"cell\", \"wall\", 30, 200, 100, 2)", module)));

            Expression output = module.Output;
            var nodes = output.Symbols.Where(s => !s.IsEdge()).ToList();
            var edges = output.Symbols.Where(s => s.IsEdge()).ToList();
            Assert.Equal(ExpressionType.Voronoi, output.Type);
            Assert.Equal(30, nodes.Count);
            Assert.All(nodes, n => Assert.InRange(n.Vertices[0].X, 0f, 200f));
            Assert.All(nodes, n => Assert.InRange(n.Vertices[0].Y, 0f, 100f));
            // Neighbouring cells form a connected planar graph: between n-1 and 3n-6 edges, none a loop, every node reached.
            Assert.InRange(edges.Count, 29, 84);
            Assert.All(edges, e => Assert.NotSame(e.Start, e.End));
            Assert.All(nodes, n => Assert.Contains(edges, e => e.Start == n || e.End == n));
            Assert.Contains(nodes, n => n.GetMemberValue<bool>("border", false));
        }

        [Fact]
        public void ComputeGivesOneCellPerSiteAndAnEdgePerNeighbourPair()
        {
            var core = new VoronoiCore();
            var sites = new List<Vertex> { new Vertex(25, 25), new Vertex(75, 25), new Vertex(25, 75), new Vertex(75, 75) };
            core.Compute(sites, new Boundary(0, 0, 100, 100));

            Assert.Equal(sites, core.Cells.Select(c => c.Vertex));
            Assert.All(core.Cells, c => Assert.Equal(2500, Area(c.CellPoints), 6));
            var pairs = core.Edges.Where(e => e.HasDelaunyEdge)
                .Select(e => Tuple.Create(Math.Min(core.Cells.IndexOf(e.LeftCell), core.Cells.IndexOf(e.RightCell)), Math.Max(core.Cells.IndexOf(e.LeftCell), core.Cells.IndexOf(e.RightCell))))
                .OrderBy(p => p).ToList();
            Assert.Equal(new[] { Tuple.Create(0, 1), Tuple.Create(0, 2), Tuple.Create(1, 3), Tuple.Create(2, 3) }, pairs);
            Assert.Equal(8, core.Edges.Count(e => e.LeftCell != null && e.RightCell == null));
        }

        [Fact]
        public void CellsOfScatteredSitesFillTheBoundsAndEdgesLieBetweenTheirSites()
        {
            var random = new Random(7);
            var sites = Enumerable.Range(0, 40).Select(i => new Vertex(random.NextDouble() * 300, random.NextDouble() * 200)).ToList();
            var core = new VoronoiCore();
            core.Compute(sites, new Boundary(0, 0, 300, 200));

            Assert.Equal(60000, core.Cells.Sum(c => Area(c.CellPoints)), 6);
            foreach (var e in core.Edges.Where(e => e.HasDelaunyEdge))
            {
                foreach (var p in new[] { e.VertexA, e.VertexB })
                    Assert.Equal(Distance(p, e.LeftCell.Vertex), Distance(p, e.RightCell.Vertex), 6);
            }
        }

        [Fact]
        public void RelaxMovesEverySiteToTheCentroidOfItsCell()
        {
            var random = new Random(3);
            var sites = Enumerable.Range(0, 20).Select(i => new Vertex(random.NextDouble() * 100, random.NextDouble() * 100)).ToList();
            var core = new VoronoiCore();
            core.Compute(sites, new Boundary(0, 0, 100, 100));
            var centroids = core.Cells.Select(c => Centroid(c.CellPoints)).ToList();

            core.Relax();

            Assert.Equal(20, core.Cells.Count);
            for (int i = 0; i < centroids.Count; i++)
            {
                Assert.Equal(centroids[i].X, core.Cells[i].X, 6);
                Assert.Equal(centroids[i].Y, core.Cells[i].Y, 6);
            }
            Assert.Equal(10000, core.Cells.Sum(c => Area(c.CellPoints)), 6);
        }

        static double Area(List<Vertex> points)
        {
            double area = 0;
            for (int k = 0; k < points.Count; k++)
            {
                var a = points[k];
                var b = points[(k + 1) % points.Count];
                area += a.X * b.Y - b.X * a.Y;
            }
            return Math.Abs(area) / 2;
        }

        static Vertex Centroid(List<Vertex> points)
        {
            double area = 0, x = 0, y = 0;
            for (int k = 0; k < points.Count; k++)
            {
                var a = points[k];
                var b = points[(k + 1) % points.Count];
                double cross = a.X * b.Y - b.X * a.Y;
                area += cross;
                x += (a.X + b.X) * cross;
                y += (a.Y + b.Y) * cross;
            }
            return new Vertex(x / (3 * area), y / (3 * area));
        }

        static double Distance(Vertex a, Vertex b)
        {
            return Math.Sqrt((a.X - b.X) * (a.X - b.X) + (a.Y - b.Y) * (a.Y - b.Y));
        }
    }
}

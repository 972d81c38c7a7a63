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
        // The CreateVoronoiGraph instruction (with relaxation) builds a VORONOI expression.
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

        // Each cell is the bounds clipped to its site's side of every neighbour; cells meeting at a corner only are no neighbours.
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

        // Relaxing moves every site to the centroid of its cell: the cells of (10,50) and (30,50) split at x=20.
        [Fact]
        public void RelaxMovesEverySiteToTheCentroidOfItsCell()
        {
            var core = new VoronoiCore();
            core.Compute(new List<Vertex> { new Vertex(10, 50), new Vertex(30, 50) }, new Boundary(0, 0, 100, 100));

            core.Relax();

            Assert.Equal(new[] { 10.0, 50.0, 60.0, 50.0 }, core.Cells.SelectMany(c => new[] { c.X, c.Y }).Select(v => Math.Round(v, 6)));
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
    }
}

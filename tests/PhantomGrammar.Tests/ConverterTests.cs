/*
 * Checks the converters through a GenerationModule. Each case sets the module's output from text,
 * applies one or more Convert instructions and compares the printed output. ClearReplaceIDs is
 * called after parsing and again after the steps, before the text is compared. A separate test
 * calls ConverterToGraph.ConvertVoronoi directly to check how cell children are added.
 */
using System.Collections.Generic;
using PhantomGrammar.Converters;
using PhantomGrammar.GrammarCore;
using Xunit;

namespace PhantomGrammar.Tests
{
    public class ConverterTests
    {
        // The module's Convert... instructions (one or more, separated by "; ") turn its output into another expression type.
        [Theory]
        [InlineData("TILEMAP 2 2 a b c d", "ConvertTileMapToGraph(\"link\")", "GRAPH a(x=-30f, y=-30f) c(x=-30f, y=30f) b(x=30f, y=-30f) d(x=30f, y=30f) link(0<>2) link(1<>3) link(0<>1) link(2<>3)")]
        [InlineData("STRING a b c", "ConvertStringToGraph(\"next\")", "GRAPH a b c next(0>1) next(1>2)")]
        [InlineData("STRING a b c d e f", "ConvertStringToGraph(\"next\"); ConvertDirectedGraphToString(false)", "STRING a b c d e f")]
        [InlineData("STRING a b c d e f", "ConvertToTileMap(3, 2, \"x\", false)", "TILEMAP 3 2 a b c d e f")]
        [InlineData("GRAPH a(x=-20f, y=-10f, size=1f) b(x=20f, y=10f, size=1f) road(0<>1)", "ConvertToTileMap(6, 3, \"none\", true)", "TILEMAP 6 3 none none none none none none none road road none none none none none none none none none")]
        [InlineData("GRAPH a(x=-40f, y=0f, size=20f) b(x=40f, y=0f, size=20f)", "ConvertToTileMap(10, 4, \"none\", false)", "TILEMAP 10 4 none none none none none none none none none none none none none none none none none none none none none none a(size=20f) none none none none none b(size=20f) none none none none none none none none none none none")]
        [InlineData("GRAPH b(x=20f, y=10f, size=20f) a(x=-20f, y=-10f, size=20f)", "ConvertToTileMap(6, 6, \"none\", false)", "TILEMAP 6 6 none none none none none none none none none none none none none none a(size=20f) none none none none none none none b(size=20f) none none none none none none none none none none none none none")]
        [InlineData("GRAPH a b e(0>1)", "ConvertToString()", "STRING a b")]
        [InlineData("VORONOI 100 50 l(x=25f, y=25f) r(x=75f, y=25f) e(0<>1)", "ConvertToTileMap(4, 2, \"none\", false)", "TILEMAP 4 2 l l r r l l r r")]
        [InlineData("VORONOI 100 50 l(x=25f, y=25f) r(x=75f, y=25f) e(0<>1)", "ConvertVoronoiToGraph()", "GRAPH l(x=-25f, y=0f) r(x=25f, y=0f) e(0<>1)")]
        public void ConvertInstructionChangesTheOutputType(string start, string instruction, string expected)
        {
            var module = new GenerationModule(new GenerationSystem());
            module.Output = new Expression(module, start);
            module.Output.ClearReplaceIDs();

            // This is the string overload of Split, so the whole "; " separates steps. The third
            // case turns a string into a graph and back, and must end with the same text.
            foreach (string step in instruction.Split("; "))
            {
                // Every step must report success.
                Assert.True(module.ApplyInstruction(new Instruction(step, module)));
            }
            module.Output.ClearReplaceIDs();

            Assert.Equal(expected, module.Output.ToString());
            // Errors must stay empty, so a step that logs an error but still returns true fails
            // the test.
            Assert.Empty(module.Errors);
        }

        // The children of a Voronoi cell become nodes of the graph, each held by a containment edge.
        [Fact]
        public void ConvertVoronoiAddsTheChildrenOfItsCells()
        {
            var module = new GenerationModule(new GenerationSystem());
            var voronoi = new Expression(module, "VORONOI 100 50 l(x=25f, y=25f) r(x=75f, y=25f) e(0<>1)");
            voronoi.ClearReplaceIDs();
            // Cell l, symbol 0, gets a children member holding the single label "c".
            voronoi.Symbols[0].SetMember("children", new List<object> { "c" });

            Expression graph = ConverterToGraph.ConvertVoronoi(voronoi, new Expression(module, "GRAPH a b in(0>>1)"));

            // c is appended as symbol 3, after l, r and e. The in(0>>3) edge, labelled like the
            // second expression's edge, links l to c.
            Assert.Equal("GRAPH l(x=-25f, y=0f) r(x=25f, y=0f) e(0<>1) c in(0>>3)", graph.ToString());
        }
    }
}

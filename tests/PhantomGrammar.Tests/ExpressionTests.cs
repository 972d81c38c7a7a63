/*
 * Parses one text of each expression type, checks that it prints back unchanged and that it
 * survives SaveFile followed by OpenFile through the same data file. It then checks the links that
 * parsing builds: edge ends, containers and symbol counts. Finally it checks that Combine relabels
 * a graph's first node.
 */
using System.Linq;
using PhantomGrammar.GrammarCore;
using Xunit;

namespace PhantomGrammar.Tests
{
    public class ExpressionTests
    {
        // Every expression type parses into its structure, prints back to the same text, and survives SaveFile/OpenFile.
        [Fact]
        public void ExpressionsOfEveryTypeParsePrintBackAndReopen()
        {
            string[] texts =
            {
                "STRING OpenGrammar(\"x.grm\") IterateRule(\"r\", zone=2) b(c=\"x y\")",
                "GRAPH start(x=0f, y=0f, size=40f) room(x=60f, y=0f) door(0>1, locked=true) key door(1<>3) inside(1>>3)",
                "TILEMAP 3 2 water grass(zone=1) grass grass grass grass",
                "SHAPE square(x=0f, y=0f, x1=1f, y1=0f, x2=1f, y2=1f, x3=0f, y3=1f) dot(x=0.5f, y=0.5f)",
                "VORONOI 100 50 land(x=25f, y=25f) sea(x=75f, y=25f) coast(0<>1)"
            };
            var module = new GenerationModule(new GenerationSystem());
            // One file is reused and overwritten for every text.
            string file = GenerationSystemTests.DataPath("expression.txt");

            foreach (string text in texts)
            {
                var expression = new Expression(module, text);
                expression.ClearReplaceIDs();
                Assert.Equal(text, expression.ToString());

                expression.SaveFile(file);
                var reopened = new Expression(module);
                reopened.OpenFile(file);
                Assert.Equal(text, reopened.ToString());
            }
            Assert.Empty(module.Errors);

            var graph = new Expression(module, texts[1]);
            // In the graph text, door(0>1) is symbol 2, and its Start and End are the parsed
            // symbols 0 and 1 themselves, not copies.
            Assert.Same(graph.Symbols[0], graph.Symbols[2].Start);
            Assert.Same(graph.Symbols[1], graph.Symbols[2].End);
            Assert.Equal(SymbolType.BidirectionalEdge, graph.Symbols[4].Type);
            // inside(1>>3) makes room, symbol 1, the container of key, symbol 3.
            Assert.Same(graph.Symbols[1], graph.Symbols[3].Container);
            // A 3 × 2 tile map parses into six tile symbols.
            Assert.Equal(6, new Expression(module, texts[2]).Symbols.Count);
            Assert.Equal(new[] { SymbolType.Quad, SymbolType.Point }, new Expression(module, texts[3]).Symbols.Select(s => s.Type));
            var voronoi = new Expression(module, texts[4]);
            Assert.Same(voronoi.Symbols[1], voronoi.Symbols[2].End);
            // The double space yields no empty symbol: still two.
            Assert.Equal(2, new Expression(module, "STRING  a b").Symbols.Count);

            // After Combine with "GRAPH room", the first symbol reads room.
            graph.Combine(new Expression(module, "GRAPH room"));
            Assert.Equal("room", graph.Symbols[0].Label);
        }
    }
}

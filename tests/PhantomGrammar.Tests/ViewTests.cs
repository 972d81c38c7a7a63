/*
 * These tests drive grammar views and editors on a single MonoGame instance and check both the
 * model changes and the drawn pixels. ViewFixture owns a worker thread that runs queued steps one
 * at a time, and Do blocks the test until its step has run there. Most tests put all their work
 * inside one step, so the game, its device and every render stay on that thread. Each test builds
 * a GameState with Layer, or with Host for editors, and selects tools with Pick. It then draws to
 * a 1280x720 target with Render and samples colours with Shows. The SVG test runs directly on the
 * test thread and reads the exported XML instead of pixels.
 */
using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Xml.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Phantom.Core;
using Phantom.Graphics;
using Phantom.Physics;
using PhantomGrammar.Editors;
using PhantomGrammar.GrammarCore;
using PhantomGrammar.Renderers;
using PhantomGrammar.Utils;
using Xunit;

namespace PhantomGrammar.Tests
{
    /// <summary>
    /// The one game of the process (MonoGame allows one), on a thread of its own that also runs every step
    /// needing its device. Its content (tile sheet, font) comes from Data/Views.
    /// </summary>
    public sealed class ViewFixture : IDisposable
    {
        /// <summary>
        /// Unbounded FIFO queue of steps, read only by the worker thread; CompleteAdding in Dispose
        /// is what lets the worker loop end.
        /// </summary>
        private readonly BlockingCollection<Action> steps = new BlockingCollection<Action>();
        private readonly Thread thread;

        public SpriteFont Font { get; private set; }

        public ViewFixture()
        {
            // GetConsumingEnumerable blocks while the queue is empty. It finishes only after
            // CompleteAdding has been called and every queued step has run, so steps never overlap
            // and run in the order they were added.
            thread = new Thread(() =>
            {
                foreach (Action step in steps.GetConsumingEnumerable())
                    step();
            });
            thread.Start();
            // The game is created inside a step so that it and its graphics device belong to the
            // worker thread, which all later renders use. A frame has already run before the font
            // is loaded.
            Do(() =>
            {
                PhantomGame game = new PhantomGame(1280, 720, "ViewTests");
                // With this root, the asset name "font" resolves under Data/Views.
                game.Content.RootDirectory = "Data/Views";
                game.RunOneFrame();
                Font = game.Content.Load<SpriteFont>("font");
            });
        }

        /// <summary>
        /// Queues the step and blocks the caller until it has run. Any exception it throws is
        /// rethrown here on the caller's thread, so a failed Assert inside a step fails the test.
        /// Do must not be called from within a step: the worker would wait on a step queued behind
        /// the one it is running.
        /// </summary>
        public void Do(Action step)
        {
            // Written on the worker and read on the caller only after Wait returns. The event's
            // Set and Wait order that write before the read.
            ExceptionDispatchInfo error = null;
            using (ManualResetEventSlim done = new ManualResetEventSlim())
            {
                steps.Add(() =>
                {
                    try
                    {
                        step();
                    }
                    catch (Exception e)
                    {
                        error = ExceptionDispatchInfo.Capture(e);
                    }
                    // Set runs after the catch, so the caller is released whether the step
                    // succeeds or throws; without it Wait would never return after a failure.
                    done.Set();
                });
                done.Wait();
            }
            // Null when the step finished normally. Throw keeps the original stack trace.
            error?.Throw();
        }

        /// <summary>
        /// The game is disposed on its own thread first. Only then is the queue closed, so the
        /// worker leaves its loop and Join can return.
        /// </summary>
        public void Dispose()
        {
            Do(() => PhantomGame.Game.Dispose());
            steps.CompleteAdding();
            thread.Join();
        }
    }

    /// <summary>
    /// xUnit creates one ViewFixture for every class in the "Views" collection and does not run
    /// that collection's tests in parallel.
    /// </summary>
    [CollectionDefinition("Views")]
    public class ViewCollection : ICollectionFixture<ViewFixture>
    {
    }

    [Collection("Views")]
    public class ViewTests
    {
        /// <summary>
        /// a draws red and b green, and both have empty abbreviations; e draws blue. The pixel
        /// checks below look for exactly these three colours.
        /// </summary>
        private const string Colours = "a(fill=#FF0000, abbreviation=\"\") b(fill=#00FF00, abbreviation=\"\") e(color=#0000FF)";
        private readonly ViewFixture fixture;

        public ViewTests(ViewFixture fixture)
        {
            this.fixture = fixture;
        }

        // A view shows each expression type through its renderers (nodes, edges, strings, tiles, shapes, cells).
        [Theory]
        [InlineData("GRAPH a(x=-100f, y=0f) a(x=100f, y=0f) e(0>1)")]
        [InlineData("STRING a a a")]
        [InlineData("TILEMAP 3 3 a")]
        [InlineData("SHAPE a(x=-50f, y=-50f, x1=50f, y1=-50f, x2=50f, y2=50f, x3=-50f, y3=50f)")]
        [InlineData("VORONOI 200 100 a(x=50f, y=50f) a(x=150f, y=50f)")]
        public void EachExpressionTypeShowsInAView(string text)
        {
            fixture.Do(() =>
            {
                GenerationModule module = new GenerationModule(new GenerationSystem());
                Grammar grammar = new Grammar(ExpressionType.None, module);
                grammar.Alphabet = new Expression(module, Colours);
                GameState state = new GameState();
                EntityLayer layer = Layer(state);
                ExpressionView view = new ExpressionView(fixture.Font, PhantomGame.Game.Resolution, "");
                layer.AddComponent(view);
                view.Grammar = grammar;
                view.Expression = new Expression(module, text);

                // The whole scene is drawn once; every check below reads this single frame.
                Color[] pixels = Render(state);

                // A tile map makes no entities, so its tiles are found by sampling ten pixels
                // right of the view centre.
                if (view.Expression.Type == ExpressionType.TileMap)
                {
                    Assert.True(Shows(pixels, view.Center + new Vector2(10, 0), Color.Red));
                }
                // For every other type there is one entity per symbol, edges included.
                Assert.Equal(view.Expression.Type == ExpressionType.TileMap ? 0 : view.Expression.Symbols.Count, view.entities.Count);
                foreach (var entity in view.entities)
                {
                    if (entity.Symbol.Label == "e")
                        Assert.True(Shows(pixels, entity.Position, Color.Blue), "edge at " + entity.Position);
                    else if (!entity.Symbol.IsEdge())
                        Assert.True(Shows(pixels, entity.Position + new Vector2(10, 0), Color.Red), entity.Symbol.Label + " at " + entity.Position);
                }
            });
        }

        // A node renderer draws a symbol outside any expression, as a Voronoi cell makes for its children.
        [Fact]
        public void ANodeOutsideAnExpressionShows()
        {
            fixture.Do(() =>
            {
                GameState state = new GameState();
                EntityLayer layer = Layer(state);
                ExpressionView view = new ExpressionView(fixture.Font, PhantomGame.Game.Resolution, "");
                layer.AddComponent(view);
                // A bare symbol with a null expression, rendered by a NodeRenderer that has a null
                // first argument. The check needs only some white near the centre.
                SymbolEntity node = new SymbolEntity(new Symbol(null, "a", false), view.Center);
                node.AddComponent(new NodeRenderer(null, view.Center, view, false));
                layer.AddComponent(node);

                Assert.True(Shows(Render(state), view.Center, Color.White));
            });
        }

        // In an editor, with tools picked from the alphabet, nodes are added, connected, renamed, moved and deleted.
        [Fact]
        public void EditorAddsConnectsRenamesMovesAndDeletesNodes()
        {
            fixture.Do(() =>
            {
                GenerationModule module = new GenerationModule(new GenerationSystem());
                Grammar grammar = new Grammar(ExpressionType.Graph, module);
                // The alphabet's edge symbol is rewritten with the two leading arguments 0,0
                // before its colour.
                grammar.Alphabet = new Expression(module, "GRAPH " + Colours.Replace(" e(color=#0000FF)", " e(0,0,color=#0000FF)"));
                AlphabetControl alphabet;
                ExpressionEditor editor = Host(new ExpressionEditor(fixture.Font, PhantomGame.Game.Resolution, "graph", false), grammar, new Expression(module, ExpressionType.Graph), out alphabet);
                Expression graph = editor.Expression;
                // The editor is placed below the alphabet control and never overlaps it.
                Assert.True(editor.Bounds.Top >= alphabet.Bounds.Bottom);
                Vector2 left = editor.Center - new Vector2(100, 0);
                Vector2 right = editor.Center + new Vector2(100, 0);

                // With a node tool, each click on empty space adds one node: two clicks give two a
                // nodes.
                Pick(alphabet, "a");
                editor.MouseDown(left, false, false);
                editor.MouseDown(right, false, false);
                Assert.Equal(new[] { "a", "a" }, graph.Symbols.Select(s => s.Label));

                // With the edge tool, clicking the first node and then the second appends an edge
                // as the third symbol, running from symbol 0 to symbol 1.
                Pick(alphabet, "e");
                editor.MouseDown(left, false, false);
                editor.MouseDown(right, false, false);
                Assert.Equal(3, graph.Symbols.Count);
                Assert.Same(graph.Symbols[0], graph.Symbols[2].Start);
                Assert.Same(graph.Symbols[1], graph.Symbols[2].End);

                // A node tool clicked on an existing node relabels it instead of adding a node.
                Pick(alphabet, "b");
                editor.MouseDown(left, false, false);
                Assert.Equal("b", graph.Symbols[0].Label);

                alphabet.MouseDown(alphabet.SelectTool.Position, false, false);
                Assert.Same(alphabet.SelectTool, alphabet.Tool);
                Vector2 before = graph.Symbols[1].Vertices[0];
                // A drag with the select tool moves the node by exactly the mouse offset, (60,40).
                editor.MouseDown(right, false, false);
                editor.MouseMove(right + new Vector2(60, 40), false, false, true);
                editor.MouseUp();
                Assert.Equal(before + new Vector2(60, 40), graph.Symbols[1].Vertices[0]);

                // Selecting b and deleting it also removes the edge that used it, leaving one
                // symbol and one entity.
                editor.MouseDown(left, false, false);
                editor.DeleteSelectedSymbols();
                Assert.Equal("a", Assert.Single(graph.Symbols).Label);
                Assert.Single(editor.entities);

                // In bounds away from the corner the alphabet's tools wrap inside them, two rows high
                typeof(AlphabetControl).GetMethod("SetBounds", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(alphabet, new object[] { new Rectangle(100, 40, 120, 0) });
                Assert.Equal(100, alphabet.Bounds.Height);
                Assert.All(alphabet.entities, e => Assert.InRange(e.Position.X, 100, 220));
            });
        }

        // On a tile map the editor paints the alphabet's tile where the mouse goes down and drags.
        [Fact]
        public void EditorPaintsTiles()
        {
            fixture.Do(() =>
            {
                GenerationModule module = new GenerationModule(new GenerationSystem());
                Grammar grammar = new Grammar(ExpressionType.TileMap, module);
                // A two-by-one alphabet of tiles a and b, the edge removed, with b starting at
                // connections=0.
                grammar.Alphabet = new Expression(module, "TILEMAP 2 1 " + Colours.Replace(" e(color=#0000FF)", "").Replace("b(", "b(connections=0, "));
                AlphabetControl alphabet;
                ExpressionEditor editor = Host(new ExpressionEditor(fixture.Font, PhantomGame.Game.Resolution, "map", false), grammar, new Expression(module, "TILEMAP 3 3 a"), out alphabet);

                Pick(alphabet, "b");
                // On the 3x3 map, pressing at the centre paints tile index 4, and dragging 40
                // pixels right paints index 5. That gives "a a a a b b a a a", with tile 4 linked
                // once.
                editor.MouseDown(editor.Center, false, false);
                editor.MouseMove(editor.Center + new Vector2(40, 0), false, false, true);
                editor.MouseUp();

                Assert.Equal("a a a a b b a a a", string.Join(" ", editor.Expression.Symbols.Select(s => s.Label)));
                Assert.Equal(1, editor.Expression.Symbols[4].GetMemberValue<int>("connections", 0));

                // Painted over, a tile is linked to its neighbour no longer
                Pick(alphabet, "a");
                // Repainting tile 5 with a drops tile 4's link count back to 0.
                editor.MouseDown(editor.Center + new Vector2(40, 0), false, false);
                editor.MouseUp();
                Assert.Equal(0, editor.Expression.Symbols[4].GetMemberValue<int>("connections", 0));
            });
        }

        // In a shape editor the selected shape turns its corners one place on and stays in the editor.
        [Fact]
        public void EditorRotatesSelectedShapes()
        {
            fixture.Do(() =>
            {
                GenerationModule module = new GenerationModule(new GenerationSystem());
                Grammar grammar = new Grammar(ExpressionType.Shape, module);
                grammar.Alphabet = new Expression(module, "SHAPE a(fill=#FF0000)");
                AlphabetControl alphabet;
                ExpressionEditor editor = Host(new ExpressionEditor(fixture.Font, PhantomGame.Game.Resolution, "shapes", false), grammar, new Expression(module, "SHAPE a(x=-50f, y=-50f, x1=50f, y1=-50f, x2=50f, y2=50f, x3=-50f, y3=50f)"), out alphabet);

                // The click selects the square. After rotation, vertex 0 holds what was vertex 1,
                // (50,-50), and the single entity is kept rather than destroyed.
                editor.MouseDown(editor.Center, false, false);
                editor.RotateSelectedShapes();
                Assert.Equal(new Vector2(50, -50), editor.Expression.Symbols[0].Vertices[0]);
                Assert.False(Assert.Single(editor.entities).Destroyed);
            });
        }

        // The system editor keeps the modules in step with the design graph: a node added is a module, a node deleted is none.
        [Fact]
        public void SystemEditorAddsAndRemovesModulesWithItsNodes()
        {
            fixture.Do(() =>
            {
                GenerationSystem system = new GenerationSystem();
                // Two modules, A at (0,0) and B at (100,0) taking A as input; blank strings end
                // each module block. The design graph holds node A, node B and an edge A to B,
                // hence the three entities.
                system.ParseStrings(new[] { "version: 0.5f", "module:", "name: \"A\"", "position: [0f,0f]", "", "module:", "name: \"B\"", "position: [100f,0f]", "inputs: \"A\"", "" });
                // Gives the register view a register to write in the pixel check at the end.
                system.SetRegister("seed", 3);
                AlphabetControl alphabet;
                SystemEditor editor = Host(new SystemEditor(fixture.Font, PhantomGame.Game.Resolution, "system", false, system), system.Grammar, system.Design, out alphabet);
                editor.Parent.AddComponent(new RegisterView(system, fixture.Font));
                Assert.Equal(3, editor.entities.Count);

                // Clicking free space with the Mod tool creates a module named Module1 together
                // with its design node.
                Pick(alphabet, "Mod");
                Vector2 free = editor.Center + new Vector2(0, 150);
                editor.MouseDown(free, false, false);
                Assert.NotNull(system.GetModule("Module1"));
                Assert.Equal(3, system.Design.Symbols.Count(s => !s.IsEdge()));

                // Selecting that node and deleting it also removes the module.
                alphabet.MouseDown(alphabet.SelectTool.Position, false, false);
                editor.MouseDown(free, false, false);
                editor.DeleteSelectedSymbols();
                Assert.Null(system.GetModule("Module1"));
                Assert.Equal(2, system.Design.Symbols.Count(s => !s.IsEdge()));

                // A node, the edge into it and the node it comes from, deleted together
                EdgeRenderer edge = editor.entities.Select(e => e.GetComponentByType<EdgeRenderer>()).First(r => r != null);
                // The first click selects B. The later clicks, with true as the second argument,
                // add the edge's midpoint and A to the selection, so a single delete empties the
                // design.
                editor.MouseDown(editor.entities.First(e => e.Symbol.GetMemberValue<string>("module", "") == "B").Position, false, false);
                editor.MouseDown((edge.StartPos + edge.EndPos) * 0.5f, true, false);
                editor.MouseDown(editor.entities.First(e => e.Symbol.GetMemberValue<string>("module", "") == "A").Position, true, false);
                editor.DeleteSelectedSymbols();
                Assert.Null(system.GetModule("A"));
                Assert.Null(system.GetModule("B"));
                Assert.Empty(system.Design.Symbols);

                // The register view writes the registers at the top, right of the alphabet
                Color[] pixels = Render(editor.GetAncestor<GameState>());
                // Looks for a near-white pixel in rows 0 to 13, columns 500 to 599. The pixel
                // index is row times 1280 plus column.
                Assert.Contains(Enumerable.Range(500, 100).SelectMany(x => Enumerable.Range(0, 14).Select(y => pixels[y * 1280 + x])), p => p.R > 200 && p.G > 200 && p.B > 200);
            });
        }

        // SVGUtils exports a view's symbols and a grammar's rules as SVG documents.
        [Fact]
        public void SvgUtilsExportsAViewAndAGrammar()
        {
            // Runs on the test thread without the fixture; the view has a null font and fixed
            // 400x300 bounds.
            GenerationModule module = new GenerationModule(new GenerationSystem());
            Grammar grammar = new Grammar(ExpressionType.Graph, module);
            grammar.Alphabet = new Expression(module, Colours + " c(shape=\"box\", width=60f, height=20f)");
            ExpressionView view = new ExpressionView(null, new Rectangle(0, 0, 400, 300), "");
            view.Grammar = grammar;
            view.Expression = new Expression(module, "GRAPH a(x=-50f, y=0f) b(x=50f, y=0f) c(x=0f, y=100f) e(0>1)");

            // Exported the same on a machine whose numbers take a decimal comma
            CultureInfo culture = CultureInfo.CurrentCulture;
            // de-DE writes numbers with a decimal comma. The finally block restores the previous
            // culture even if the export throws.
            CultureInfo.CurrentCulture = new CultureInfo("de-DE");
            string exported;
            try
            {
                exported = SVGUtils.ExpressionToSVG(view);
            }
            finally
            {
                CultureInfo.CurrentCulture = culture;
            }

            XDocument svg = XDocument.Parse(exported);
            XNamespace ns = "http://www.w3.org/2000/svg";
            var circles = svg.Descendants(ns + "circle").ToList();
            // One circle per round node, a then b in symbol order; c is a box and appears as a
            // rect instead.
            Assert.Equal(new[] { "#FF0000", "#00FF00" }, circles.Select(c => (string)c.Attribute("fill")));
            // The nodes sit at x=-50 and x=50, so their cx values differ by 100, compared to one
            // decimal place.
            Assert.Equal(100f, float.Parse((string)circles[1].Attribute("cx")) - float.Parse((string)circles[0].Attribute("cx")), 1);
            Assert.Equal("#0000FF", (string)Assert.Single(svg.Descendants(ns + "path")).Attribute("stroke"));
            XElement box = Assert.Single(svg.Descendants(ns + "rect"));
            // Sizes are written with two decimals and a point even under de-DE.
            Assert.Equal(new[] { "60.00", "20.00" }, new[] { (string)box.Attribute("width"), (string)box.Attribute("height") });

            // The left side, 0:a, and the right side, 0:a and 1:b, give three circles.
            // XDocument.Parse fails on a bare '&', so the name must be escaped in the output;
            // Value returns it unescaped.
            grammar.Rules.Add(new Rule(grammar, "grow & branch = 0:a > 0:a 1:b 2:e(0>1)"));
            svg = XDocument.Parse(SVGUtils.GrammarToSVG(grammar, view));
            Assert.Equal(3, svg.Descendants(ns + "circle").Count());
            Assert.Contains(svg.Descendants(ns + "text"), t => t.Value == "grow & branch");
        }

        private static EntityLayer Layer(GameState state)
        {
            // The layer is added to the state so that state.Render reaches it and its components.
            EntityLayer layer = new EntityLayer(new Renderer(2, Renderer.ViewportPolicy.MainViewport, Renderer.RenderOptions.Canvas), new TiledIntegrator(1, 80f));
            state.AddComponent(layer);
            return layer;
        }

        // The host's part, as the example does it: the alphabet, the view manager and the editor in one layer.
        private static T Host<T>(T editor, Grammar grammar, Expression expression, out AlphabetControl alphabet) where T : ExpressionEditor
        {
            // Each host gets a fresh GameState, which the editor can reach through Parent and
            // GetAncestor. The grammar is set on the editor before its expression, and the
            // alphabet shows the grammar's alphabet expression.
            EntityLayer layer = Layer(new GameState());
            layer.AddComponent(alphabet = new AlphabetControl(editor.Font, PhantomGame.Game.Resolution, ""));
            layer.AddComponent(new ViewManager());
            layer.AddComponent(editor);
            editor.Grammar = grammar;
            editor.Expression = expression;
            alphabet.Expression = grammar.Alphabet;
            return editor;
        }

        private static void Pick(AlphabetControl alphabet, string label)
        {
            // Clicking a symbol's entity makes that symbol the current tool. First throws if the
            // alphabet has no symbol with that label.
            alphabet.MouseDown(alphabet.entities.First(e => e.Symbol.Label == label).Position, false, false);
            Assert.Equal(label, alphabet.Tool.Symbol.Label);
        }

        /// <summary>
        /// Must run on the fixture's thread, which owns the device. The target is cleared to black,
        /// so any colour found was drawn by this call. The render target is unset before GetData,
        /// and pixels come back row by row, 1280 per row.
        /// </summary>
        private static Color[] Render(Component state)
        {
            GraphicsDevice device = PhantomGame.XnaGame.GraphicsDevice;
            using (RenderTarget2D target = new RenderTarget2D(device, 1280, 720))
            {
                device.SetRenderTarget(target);
                device.Clear(Color.Black);
                RenderInfo info = new RenderInfo();
                info.Width = 1280;
                info.Height = 720;
                state.Render(info);
                device.SetRenderTarget(null);
                Color[] pixels = new Color[1280 * 720];
                target.GetData(pixels);
                return pixels;
            }
        }

        // Whether the colour is seen within two pixels of the point.
        private static bool Shows(Color[] pixels, Vector2 at, Color color)
        {
            // Scans the 5x5 square around the truncated point, so the point must lie at least two
            // pixels inside the 1280x720 frame. A pixel matches when its summed channel
            // differences are under 30. For example, (250,5,0) against red gives 5+5+0=10, a
            // match.
            for (int y = (int)at.Y - 2; y <= (int)at.Y + 2; y++)
            {
                for (int x = (int)at.X - 2; x <= (int)at.X + 2; x++)
                {
                    Color p = pixels[y * 1280 + x];
                    if (Math.Abs(p.R - color.R) + Math.Abs(p.G - color.G) + Math.Abs(p.B - color.B) < 30)
                        return true;
                }
            }
            return false;
        }
    }
}

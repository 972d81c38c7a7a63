/*
 * Draws a grammar symbol as a square tile from the shared BasicTiles sheet and exports the same
 * tile as an SVG group. SetAppearance reads the integer members shape and connections, from the
 * alphabet node when there is one and otherwise from the entity's own symbol. On pass 0, Render
 * uses those two values to pick frames. The entity never initiates collisions, and CanCollideWith
 * refuses every partner.
 */
using Microsoft.Xna.Framework;
using Phantom.Core;
using Phantom.Graphics;
using PhantomGrammar.Editors;
using PhantomGrammar.GrammarCore;
using PhantomGrammar.Utils;
using Phantom.Utils;

namespace PhantomGrammar.Renderers
{
    public class TileRenderer : BaseSymbolRenderer, ISVGRenderable
    {
        float size;
        int shape = 0;
        /// <summary>
        /// Bit mask in which bits 0 to 3 each add one overlay frame; 0 means shape alone picks the
        /// frame.
        /// </summary>
        int connections = 0;
        public TileRenderer(Expression alphabet, ExpressionView view, float size)
            : base(alphabet, view, false)
        {
            this.size = size;
        }

        public override void OnAncestryChanged()
        {
            base.OnAncestryChanged();
            if (Entity != null)
            {
                Entity.InitiateCollision = false;
            }
        }
        protected override void SetAppearance()
        {
            base.SetAppearance();
            if (alphabetNode != null)
            {
                // Both members default to 0, so a node with neither member draws frame 1 with no
                // overlays.
                shape = alphabetNode.GetMemberValue<int>("shape", 0);
                connections = alphabetNode.GetMemberValue<int>("connections", 0);
            }
            else
            {
                shape = Entity.Symbol.GetMemberValue<int>("shape", 0);
                connections = Entity.Symbol.GetMemberValue<int>("connections", 0);
            }
        }

        public override bool CanCollideWith(Entity other)
        {
            return false;
        }        

        public override void Render(RenderInfo info)
        {
            base.Render(info);
            if (info.Pass == 0)
            {
                if (connections == 0)
                {
                    // The frame is shape+1, so shape 0 gives frame 1, while frame 0 is used below
                    // for the highlight.
                    TileMapRenderer.BasicTiles.RenderFrame(info, shape+1, Entity.Position, 0, size * TileMapRenderer.BasicTiles.InverseWidth, fill);
                }
                else
                {
                    // Frame 3 is the base, and each set bit i adds frame 24+i; connections 5 (bits
                    // 0 and 2) overlays frames 24 and 26, and bits above 3 are ignored.
                    TileMapRenderer.BasicTiles.RenderFrame(info, 3, Entity.Position, 0, size * TileMapRenderer.BasicTiles.InverseWidth, fill);
                    for (int i = 0; i < 4; i++)
                    {
                        if ((connections & (1<<i)) > 0)
                        {
                            TileMapRenderer.BasicTiles.RenderFrame(info, 24 + i, Entity.Position, 0, size * TileMapRenderer.BasicTiles.InverseWidth, fill);
                        }
                    }
                }
                if (selected || mouseOver)
                {
                    // The highlight is frame 0 in yellow at 1.1 times the tile scale.
                    TileMapRenderer.BasicTiles.RenderFrame(info, 0, Entity.Position, 0, size * TileMapRenderer.BasicTiles.InverseWidth*1.1f, Color.Yellow);
                }                
                string s = Abbreviation != null ? Abbreviation : nodeSymbol;                
                if (s != "")
                {
                    // With ShowMembers on and the symbol outside the alphabet, "()" marks a symbol
                    // with explicit or implied members; the members themselves are not drawn.
                    if (Entity.Symbol.ParentExpression.Context.ShowMembers && !Entity.Symbol.ParentExpression.IsAlphabet)
                    {                        
                        string t = Entity.Symbol.MembersToString() + Entity.Symbol.ImpliedMembersToString();
                        if (t != "")
                        {
                            s += "()";
                        }
                    }
                    Vector2 stringSize = view.Font.MeasureString(s);
                    info.Batch.DrawString(view.Font, s, Entity.Position - stringSize * 0.5f, color);
                }
            }            
        }

        public string GetSVG(Vector2 offset)
        {
            string s = "";
            // Maps the entity into view space (offset, minus view.Center, plus half the view
            // bounds), then moves half a tile up and left for the rect's corner; the rect is 90%
            // of size.
            Vector2 pos = offset + Entity.Position - view.Center + new Vector2(view.Bounds.Width / 2, view.Bounds.Height / 2)
                - new Vector2(size * 0.5f, size * 0.5f);
            s += "<rect " + SVGUtils.PositionToSVG(pos) + " " + SVGUtils.SizeToSVG(new Vector2(size * 0.9f, size * 0.9f))
                + " " + SVGUtils.ColorToSVG(fill, "fill") + " stroke=\"none\" stroke-width=\"0\" />";

            string label = Abbreviation != null ? Abbreviation : nodeSymbol;
            if (label != "")
            {
                // Adding back half a tile puts the label at the entity's mapped position.
                pos += new Vector2(size * 0.5f, size * 0.5f);
                s += SVGUtils.TextToSVG(label, pos, 14.0f, "center", color);
            }            
            s = "  <g>" + s + "</g>\n";            
            return s;
        }
    }
}

/*
 * Draws one Voronoi edge as a line segment owned by a collidable entity that never collides with
 * anything. SetShape runs on add and again on each VoronoiCellUpdated message. It turns the edge's
 * two vertices into view coordinates, puts the entity at their midpoint and keeps start and end as
 * offsets from it. Render and GetSVG rebuild absolute points from those offsets. SetAppearance
 * reads the stroke weight, a decoration code and a decoration colour from the alphabet node.
 */
using System;
using Phantom.Core;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Phantom.Graphics;
using PhantomGrammar.GrammarCore;
using PhantomGrammar.Utils;
using PhantomGrammar.Editors;
using PhantomGrammar.Voronoi;

namespace PhantomGrammar.Renderers
{
    public class VoronoiEdgeRenderer : BaseSymbolRenderer, ISVGRenderable
    {
        /// <summary>
        /// Direction of the edge and its perpendicular, both unit length unless the edge has zero
        /// length. The decoration drawing uses them to place marks along and across the segment.
        /// </summary>
        protected Vector2 unit = Vector2.UnitX;
        protected Vector2 unitNormal = Vector2.UnitY;
        /// <summary>
        /// Offsets relative to Entity.Position once SetShape has run, not absolute positions.
        /// </summary>
        protected Vector2 endPos, startPos;

        protected float length;
        protected VoronoiEdge voronoiEdge;
        protected float weight = 0f;
        protected Vector2 offset = Vector2.Zero;
        protected int decoration;
        protected Color decorationColor;

        public VoronoiEdgeRenderer(VoronoiEdge voronoiEdge, Expression alphabet, Vector2 offset, ExpressionView view)
            : base(alphabet, view, false)
        {
            this.voronoiEdge = voronoiEdge;
            this.offset = offset;
        }

        protected override void SetAppearance()
        {
            base.SetAppearance();

            // The cast truncates, so a weight of 2.7 becomes 2.
            weight = (int)GetMemberValue("weight", alphabetNode, 2f);
            decoration = GetMemberValue("decoration", alphabetNode, 0);
            decorationColor = GetMemberValue("decorationColor", alphabetNode, color);
        }

        public override void OnAncestryChanged()
        {
            base.OnAncestryChanged();
            if (Entity != null)
            {
                // The entity can be hit by others but never starts a collision itself;
                // CanCollideWith also returns false.
                Entity.Collidable = true;
                Entity.InitiateCollision = false;
            }
        }

        public override void OnAdd(Component parent)
        {
            base.OnAdd(parent);
            SetShape();
        }

        void SetShape()
        {
            // Marks any previous shape destroyed before working out the new position.
            if (Entity.Shape != null)
                Entity.Shape.Destroyed = true;

            if (voronoiEdge == null)
                return;
            
            // Edge vertices come from the Voronoi space: subtract the expression offset, then add
            // the view centre.
            startPos = voronoiEdge.VertexA.ToVector2() - offset + view.Center;
            endPos = voronoiEdge.VertexB.ToVector2() - offset + view.Center;
            unit = endPos - startPos;
            length = unit.Length();
            // A zero-length edge skips normalising, so unit and unitNormal both stay zero.
            if (length > 0)
                unit.Normalize();
            unitNormal = new Vector2(unit.Y, -unit.X);

            // Example: with A=(0,0), B=(10,0), a zero offset and view centre (100,100), the
            // position is (105,100), start becomes (-5,0), end (5,0), unit (1,0) and unitNormal
            // (0,-1).
            Entity.Position = (startPos + endPos) * 0.5f;
            startPos -= Entity.Position;
            endPos -= Entity.Position;
        }

        public override void HandleMessage(Message message)
        {
            switch (message.Type)
            {
                case MsgType.VoronoiCellUpdated: 
                    SetShape();
                    // The message is marked handled but still goes on to the base handler.
                    message.Handle();
                    break;
            }

            base.HandleMessage(message);
        }

        public override void Render(RenderInfo info)
        {
            base.Render(info);

            if (info.Pass == 0)
            {
                // A white stroke 4 wider is drawn first, so it shows as a halo under the main
                // line.
                if (selected)
                {
                    info.Canvas.Begin();
                    info.Canvas.StrokeColor = Color.White;
                    info.Canvas.LineWidth = weight + 4f;
                    info.Canvas.MoveTo(startPos + Entity.Position);
                    info.Canvas.LineTo(endPos + Entity.Position);
                    info.Canvas.Stroke();
                }

                info.Canvas.Begin();
                info.Canvas.StrokeColor = color;
                info.Canvas.LineWidth = weight;

                info.Canvas.MoveTo(startPos + Entity.Position);
                info.Canvas.LineTo(endPos + Entity.Position);
                info.Canvas.Stroke();

                // Decoration 1–4 draws that many ticks across the midpoint, 5 a circle, 6 a square
                // turned to the edge angle, and 7 lines to both cell sites. Any other value adds
                // nothing.
                if (decoration > 0)
                {
                    if (decoration < 5)
                    {
                        info.Canvas.Begin();
                        info.Canvas.StrokeColor = decorationColor;
                        for(var i = 0; i < decoration && i < 4; i++)
                        {
                            // The ticks are 4 apart and centred on the midpoint. For decoration 3
                            // the term i*4 - 4 gives -4, 0 and 4 along the edge. Each tick reaches
                            // 5 to each side of the line along the normal.
                            info.Canvas.MoveTo(endPos - unit * (length * 0.5f + i * 4f - ((decoration - 1) * 2)) + unitNormal * 5f + Entity.Position);
                            info.Canvas.LineTo(endPos - unit * (length * 0.5f + i * 4f - ((decoration - 1) * 2)) - unitNormal * 5f + Entity.Position);
                        }
                        info.Canvas.Stroke();
                    }
                    else if(decoration == 5)
                    {
                        info.Canvas.FillColor = decorationColor;
                        info.Canvas.FillCircle(endPos - unit * (length * 0.5f) + Entity.Position, 5f);
                        info.Canvas.StrokeColor = color;
                        info.Canvas.StrokeCircle(endPos - unit * (length * 0.5f) + Entity.Position, 5f);
                    }
                    else if(decoration == 6)
                    {
                        var angle = (float)Math.Atan2(unit.Y, unit.X);

                        info.Canvas.FillColor = decorationColor;
                        info.Canvas.FillRect(endPos - unit * (length * 0.5f) + Entity.Position, new Vector2(5f, 5f), angle);
                        info.Canvas.StrokeColor = color;
                        info.Canvas.StrokeRect(endPos - unit * (length * 0.5f) + Entity.Position, new Vector2(5f, 5f), angle);
                    }
                    else if(decoration == 7)
                    {
                        info.Canvas.Begin();
                        info.Canvas.StrokeColor = decorationColor;
                        // Cell sites use the same view transform as SetShape but are absolute, so
                        // Entity.Position is not added here.
                        info.Canvas.MoveTo(new Vector2((float)voronoiEdge.LeftCell.X, (float)voronoiEdge.LeftCell.Y) - offset + view.Center);
                        info.Canvas.LineTo(endPos - unit * (length * 0.5f) + Entity.Position);
                        info.Canvas.LineTo(new Vector2((float)voronoiEdge.RightCell.X, (float)voronoiEdge.RightCell.Y) - offset + view.Center);
                        info.Canvas.Stroke();
                    }
                }

                String typeStr = "";
                if(inRule) typeStr += Entity.Symbol.ReplaceID;
                if(typeStr.Length > 0)
                {
                    var size = view.Font.MeasureString(typeStr);

                    // Four white copies shifted one pixel diagonally make an outline, and the
                    // coloured text is drawn on top, centred on the entity.
                    info.Batch.DrawString(view.Font, typeStr, Entity.Position - size * .5f + Vector2.One, Color.White);
                    info.Batch.DrawString(view.Font, typeStr, Entity.Position - size * .5f - Vector2.One, Color.White);
                    info.Batch.DrawString(view.Font, typeStr, Entity.Position - size * .5f + Vector2.UnitX - Vector2.UnitY, Color.White);
                    info.Batch.DrawString(view.Font, typeStr, Entity.Position - size * .5f - Vector2.UnitX + Vector2.UnitY, Color.White);
                    info.Batch.DrawString(view.Font, typeStr, Entity.Position - size * .5f, color);
                }
            }
        }

        public string GetSVG(Vector2 offset)
        {
            var svg = "";
            // Maps view space into SVG space: the view centre lands at the middle of the view
            // bounds, then the caller's offset is added.
            var eOffset = Entity.Position + new Vector2(view.Bounds.Width / 2, view.Bounds.Height / 2) - view.Center + offset;

            var path = "M " + SVGUtils.PositionToSVGPath(startPos + eOffset) + " L " + SVGUtils.PositionToSVGPath(endPos + eOffset);
            svg += "<path d=\"" + path + "\" fill=\"none\" " + SVGUtils.ColorToSVG(color, "stroke") + " stroke-width=\"" + weight + "\" />";

            String typeStr = "";
            if(inRule) typeStr += Entity.Symbol.ReplaceID;
            if(typeStr.Length > 0)
            {
                // The label sits at the segment midpoint with a 14-unit text size, in the edge
                // colour.
                svg += SVGUtils.TextToSVG(typeStr, (endPos + startPos) * 0.5f + eOffset, 14f, "center", color);
            }

            svg = "  <g>" + svg + "</g>\n";

            return svg;
        }

        public override bool CanCollideWith(Entity other)
        {
            return false;
        }
    }
}

/*
 * Draws an edge symbol as a line from a start entity to an end entity and makes it act as a spring
 * between them. CalculatePosition runs on each Update and on several messages. It derives
 * startPos, endPos, the unit direction, its normal, the length and the entity's midpoint position,
 * which Render, the spring step, YankNodes and GetSVG all read. Reconnecting uses
 * selectedConnection: a SHORTLIVED message picks 0 for the start or 1 for the end, SYMBOL_DRAG
 * shifts that endpoint, and DROPPED_ACTOR attaches it to the dropped symbol and clears the choice.
 * Appearance adds spring length, strength and a decoration code to the base lookup.
 */
using PhantomGrammar.GrammarCore;
using PhantomGrammar.Utils;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Phantom.Core;
using Phantom.Graphics;
using System;
using System.Linq;
using System.Diagnostics;

namespace PhantomGrammar.Renderers
{
    public class EdgeRenderer : BaseSymbolRenderer, ISVGRenderable
    {
        /// <summary>
        /// Direction from startPos to endPos, normalised when the length is non-zero; unitNormal is
        /// this turned a quarter turn and places arrowhead and tick points sideways.
        /// </summary>
        private Vector2 unit = Vector2.UnitX;
        private Vector2 unitNormal = Vector2.UnitY;
        public Vector2 EndPos
        {
            get
            {
                return endPos;
            }
        }
        public Vector2 StartPos
        {
            get
            {
                return startPos;
            }
        }

        /// <summary>
        /// Entities the edge connects; either may be null, in which case CalculatePosition anchors
        /// that end 20 units from the edge's own position.
        /// </summary>
        Entity start;
        Entity end;
        bool entangled;

        Vector2 endPos;
        Vector2 startPos;
        float length;

        float springLength;
        float springConstant;
        /// <summary>
        /// -1 when no endpoint is being moved, 0 for the start and 1 for the end, matching
        /// GetClosestConnection's results.
        /// </summary>
        int selectedConnection = -1;

        /// <summary>
        /// 0 means no decoration, 1 to 4 draw that many cross ticks, 5 a circle and 6 a square; any
        /// other positive value draws a single tick.
        /// </summary>
        int decoration;
        Color decorationColor;

        public EdgeRenderer(PhantomGrammar.GrammarCore.Expression alphabet, Entity start, Entity end, PhantomGrammar.Editors.ExpressionView view, bool inRule) : base(alphabet, view, inRule)
        {
            this.start = start;
            this.end = end;
        }

        protected override void SetAppearance()
        {
            base.SetAppearance();
            // Defaults are a rest length of 40, strength 0.9, no decoration, and a decoration
            // colour equal to the stroke colour; all of these are read again whenever the base
            // class reapplies appearance.
            springLength = GetMemberValue<float>("length", alphabetNode, 40.0f);
            springConstant = GetMemberValue<float>("strength", alphabetNode, 0.9f);
            decoration = GetMemberValue<int>("decoration", alphabetNode, 0);
            decorationColor = GetMemberValue<Color>("decorationColor", alphabetNode, color);
        }

        public override void OnAncestryChanged()
        {
            base.OnAncestryChanged();
        }

        public override void OnAdd(Phantom.Core.Component parent)
        {
            // base.OnAdd runs SetAppearance first, so springConstant already holds the resolved
            // strength when it is copied into the entity's properties.
            base.OnAdd(parent);
            this.Entity.Properties.Floats["strength"] = springConstant;
            this.Entity.Collidable = false;
        }

        public override void Render(RenderInfo info)
        {
            base.Render(info);

            if (info.Pass == 0)
            {
                // Both being zero means CalculatePosition has not run yet, so the first frame
                // would otherwise draw from the origin.
                if (endPos == Vector2.Zero && startPos == Vector2.Zero)
                {
                    CalculatePosition();
                }

                // Containment edges are hidden in ordinary expressions; they show only inside
                // rules or in an alphabet.
                if (Entity.Symbol.Type == SymbolType.ContainmentEdge && !inRule && !Entity.Symbol.ParentExpression.IsAlphabet)
                {
                    return;
                }

                // Highlight pass: a 6-wide underlay, white when selected and red when entangled,
                // is drawn first so the 2-wide stroke sits on top of it.
                if (selected || entangled)
                {
                    info.Canvas.Begin();
                    info.Canvas.StrokeColor = Color.White;
                    if (entangled)
                    {
                        info.Canvas.StrokeColor = Color.Red;
                    }
                    info.Canvas.LineWidth = 6;
                    info.Canvas.MoveTo(startPos);
                    info.Canvas.LineTo(endPos);
                    if (Entity.Symbol.Type != SymbolType.BidirectionalEdge)
                    {
                        // Arrowhead: two strokes run from endPos back 5 units along the edge and 5
                        // units to either side; bidirectional edges get none.
                        info.Canvas.MoveTo(endPos - unit * 5 + unitNormal * 5);
                        info.Canvas.LineTo(endPos);
                        info.Canvas.LineTo(endPos - unit * 5 - unitNormal * 5);
                    }

                    for (int i = 0; i < decoration && i < 4; i++)
                    {
                        // Ticks are centred on the edge midpoint and spaced 4 apart. For
                        // decoration 3 and length 100, the offsets back from endPos are 50 + i*4 -
                        // 4, that is 46, 50 and 54.
                        info.Canvas.MoveTo(endPos - unit * (length * 0.5f + i * 4 - (decoration - 1) * 2) + unitNormal * 5);
                        info.Canvas.LineTo(endPos - unit * (length * 0.5f + i * 4 - (decoration - 1) * 2) - unitNormal * 5);
                    }

                    info.Canvas.Stroke();
                }

                info.Canvas.Begin();
                info.Canvas.StrokeColor = color;
                info.Canvas.LineWidth = 2;
                info.Canvas.MoveTo(startPos);
                info.Canvas.LineTo(endPos);

                if (Entity.Symbol.Type != SymbolType.BidirectionalEdge)
                {
                    info.Canvas.MoveTo(endPos - unit * 5 + unitNormal * 5);
                    info.Canvas.LineTo(endPos);
                    info.Canvas.LineTo(endPos - unit * 5 - unitNormal * 5);
                }
                info.Canvas.Stroke();


                if (decoration > 0)
                {
                    // Codes above 4 fall back to one tick, while 5 and 6 are drawn as a shape at
                    // the midpoint instead.
                    int repCount = decoration > 4 ? 1 : decoration;
                    if (decoration == 5)
                    {
                        info.Canvas.FillColor = decorationColor;
                        info.Canvas.FillCircle(endPos - unit * (length * 0.5f), 5);
                        info.Canvas.StrokeColor = color;
                        info.Canvas.LineWidth = 2;
                        info.Canvas.StrokeCircle(endPos - unit * (length * 0.5f), 5);
                    }
                    else if (decoration == 6)
                    {
                        // Rotates the square by the edge's angle so it lines up with the line.
                        float theta = (float)Math.Atan2(unit.Y, unit.X);
                        info.Canvas.FillColor = decorationColor;
                        info.Canvas.FillRect(endPos - unit * (length * 0.5f), new Vector2(5, 5), theta);
                        info.Canvas.StrokeColor = color;
                        info.Canvas.LineWidth = 2;
                        info.Canvas.StrokeRect(endPos - unit * (length * 0.5f), new Vector2(5, 5), theta);
                    }
                    else
                    {
                        info.Canvas.Begin();
                        info.Canvas.StrokeColor = decorationColor;
                        info.Canvas.LineWidth = 2;
                        for (int i = 0; i < repCount; i++)
                        {
                            info.Canvas.MoveTo(endPos - unit * (length * 0.5f + i * 4 - (repCount - 1) * 2) + unitNormal * 5);
                            info.Canvas.LineTo(endPos - unit * (length * 0.5f + i * 4 - (repCount - 1) * 2) - unitNormal * 5);
                        }
                        info.Canvas.Stroke();
                    }
                }

                // render replace ids.
                string txtToRender = "";


                // Rules show the replace ID, and containment edges append "con." to whatever text
                // there is.
                if (inRule)
                {
                    txtToRender = Entity.Symbol.ReplaceID.ToString();
                }

                if (Entity.Symbol.Type == SymbolType.ContainmentEdge)
                {
                    txtToRender += "con.";
                }

                if (txtToRender.Length > 0)
                {
                    var dim = view.Font.MeasureString(txtToRender);
                    // Four white copies offset diagonally by one pixel form a halo, and the
                    // coloured text drawn last sits on top so it stays legible over the line.
                    info.Batch.DrawString(view.Font, txtToRender, Entity.Position - dim * 0.5f + Vector2.One, Color.White);
                    info.Batch.DrawString(view.Font, txtToRender, Entity.Position - dim * 0.5f - Vector2.One, Color.White);
                    info.Batch.DrawString(view.Font, txtToRender, Entity.Position - dim * 0.5f + Vector2.UnitX - Vector2.UnitY, Color.White);
                    info.Batch.DrawString(view.Font, txtToRender, Entity.Position - dim * 0.5f - Vector2.UnitX + Vector2.UnitY, Color.White);
                    info.Batch.DrawString(view.Font, txtToRender, Entity.Position - dim * 0.5f, color); 
                }
            }
        }

        public override void HandleMessage(Message message)
        {
            switch (message.Type)
            {
                case MessageType.CALCULATE_EDGE_POSITIONS:
                    {
                        CalculatePosition();
                        message.Handle();
                        break;
                    }

                case MessageType.ENTANGLE:
                    {
                        entangled = false;
                        message.Handle();
                        break;
                    }

                case MessageType.DISENTANGLE:
                    {
                        entangled = true;
                        message.Handle();
                        break;
                    }

                case MessageType.TIE_NODES:
                    {
                        // YankNodes only acts while entangled is set.
                        if (entangled)
                        {
                            YankNodes();
                        }
                        message.Handle();
                        break;
                    }

                case MessageType.SHORTLIVED:
                    {
                        // The endpoint choice is only accepted with an int payload and an alphabet
                        // present; anything else clears it. This case does not mark the message
                        // handled.
                        if (message.Data is int && alphabet != null)
                        {
                            selectedConnection = (int)message.Data;
                        }
                        else
                        {
                            selectedConnection = -1;
                        }
                        break;
                    }

                case MessageType.SYMBOL_DRAG:
                    {
                        // Endpoint dragging only works in an ExpressionEditor, and the message's
                        // vector is added to the chosen endpoint as an offset. base.HandleMessage
                        // still runs afterwards, so the base drag handling also sees this message.
                        if (view is PhantomGrammar.Editors.ExpressionEditor)
                        {
                            if (selectedConnection == 0 && message.Data is Vector2)
                            {
                                Trace.WriteLine("start " + (Vector2)message.Data);
                                SetPosition(startPos + (Vector2)message.Data, endPos);
                            }

                            if (selectedConnection == 1 && message.Data is Vector2)
                            {
                                Trace.WriteLine("end " + (Vector2)message.Data);
                                SetPosition(startPos, endPos + (Vector2)message.Data);
                            }
                        }

                        message.Consume();
                        break;
                    }

                case MessageType.DISCONNECT_EDGE:
                    {
                        start = null;
                        end = null;
                        message.Handle();
                        break;
                    }

                case MessageType.SET_EDGE_START:
                    {
                        start = (Entity)message.Data;
                        // Positions are recomputed only once both ends are known.
                        if (start != null && end != null)
                        {
                            CalculatePosition();
                        }
                        message.Handle();
                        break;
                    }

                case MessageType.SET_EDGE_END:
                    {
                        end = (Entity)message.Data;
                        if (start != null && end != null)
                        {
                            CalculatePosition();
                        }
                        message.Handle();
                        break;
                    }

                case MessageType.DROPPED_ACTOR:
                    {
                        if (message.Data is SymbolEntity)
                        {
                            SymbolEntity dropped = (SymbolEntity) message.Data;
                            PhantomGrammar.GrammarCore.Symbol symbol = Entity.Symbol;

                            // The selected end is reattached only when the dropped symbol is
                            // neither the edge itself nor the symbol at its other end, so an edge
                            // cannot connect both ends to one node this way. The parent expression
                            // then rebuilds its inputs and outputs.
                            if (selectedConnection == 0 && symbol != dropped.Symbol && dropped.Symbol != symbol.End)
                            {
                                start = dropped;
                                symbol.Start = dropped.Symbol;
                            }
                            if (selectedConnection == 1 && symbol != dropped.Symbol && dropped.Symbol != symbol.Start)
                            {
                                end = dropped;
                                symbol.End = dropped.Symbol;
                            }

                            selectedConnection = -1;

                            Entity.Symbol.ParentExpression.CreateInputsAndOutputs();
                        }
                        // Runs even when nothing was dropped on a symbol, which snaps a dragged
                        // endpoint back to its entity.
                        CalculatePosition();
                        message.Consume();

                        break;
                    }
            }
            base.HandleMessage(message);
        }

        private void YankNodes()
        {
            // Skips the move when the direction holds NaN. Moving end back 1.5 lengths along unit
            // puts it half a length beyond start on the far side; with length 40 it moves 60 back
            // and 4 sideways.
            if (end != null && !float.IsNaN(unit.X) && !float.IsNaN(unit.Y) && !float.IsNaN(unitNormal.X) && !float.IsNaN(unitNormal.Y))
            {
                end.Position -= unit * length * 1.5f;
                end.Position -= unitNormal * length * 0.1f;
            }
        }

        public override void Update(float elapsed)
        {
            base.Update(elapsed);

            // While an endpoint is being moved, recalculation is skipped so that positions set by
            // SetPosition are not overwritten from the attached entities.
            if (selectedConnection >= 0)
            {
                return;
            }

            CalculatePosition();

            // A negative rest length turns the spring off, and containment edges never pull.
            if (springLength >= 0 && Entity.Symbol.Type != SymbolType.ContainmentEdge)
            {
                // The correction is positive along unit when the edge is shorter than its rest
                // length. Example: rest 40, length 50, strength 0.9 and elapsed 0.1 give -0.9
                // along unit, which moves end and start toward each other.
                Vector2 velocityCorrection = (springLength - length) * unit * elapsed * springConstant;

                if (float.IsNaN(velocityCorrection.X) || float.IsNaN(velocityCorrection.Y))
                {
                    return;
                }

                if (springConstant > 0)
                {
                    if (end != null && end.Mover != null)
                    {
                        end.Mover.Velocity += velocityCorrection;
                    }
                    if (start != null && start.Mover != null)
                    {
                        start.Mover.Velocity -= velocityCorrection;
                    }
                }
                else
                {
                    // With zero or negative strength, the correction is applied with flipped sign
                    // and only when the edge is shorter than its rest length. Negative strength
                    // therefore still pushes the ends apart as a minimum length, and zero strength
                    // changes nothing.
                    if (springLength - length > 0)
                    {
                        if (end != null && end.Mover != null)
                        {
                            end.Mover.Velocity -= velocityCorrection;
                        }
                        if (start != null && start.Mover != null)
                        {
                            start.Mover.Velocity += velocityCorrection;
                        }
                    }
                }

                // Stretch records length over rest length; for example, 60 over 40 gives 1.5.
                Entity.Symbol.Stretch = length / springLength;
            }
        }

        /// <summary>
        /// Same derivation as the tail of CalculatePosition, but from explicit points rather than
        /// the attached entities.
        /// </summary>
        private void SetPosition(Vector2 start, Vector2 end)
        {
            startPos = start;
            endPos = end;

            unit = endPos - startPos;
            length = unit.Length();
            // Avoids normalising a zero vector; a zero-length edge leaves unit and its normal at
            // zero.
            if (length > 0.0)
            {
                unit.Normalize();
            }

            unitNormal = new Vector2(unit.Y, -unit.X);
            Entity.Position = (endPos + startPos) * 0.5f;

        }

        private void CalculatePosition()
        {
            // Each end uses the attached shape's EdgeIntersection toward the other entity when
            // both exist. It uses the entity's centre when that entity has no shape or no partner,
            // and a point 20 units to the side of the edge's own position when unattached.
            if (end == null)
            {
                endPos = Entity.Position + 20.0f * Vector2.UnitX;
            }
            else if (end.Shape != null && start != null)
            {
                endPos = end.Shape.EdgeIntersection(start.Position);
            }
            else
            {
                endPos = end.Position;
            }

            if (start == null)
            {
                startPos = Entity.Position - 20.0f * Vector2.UnitX;
            }
            else if (start.Shape != null && end != null)
            {
                startPos = start.Shape.EdgeIntersection(end.Position);
            }
            else
            {
                startPos = start.Position;
            }

            unit = endPos - startPos;
            length = unit.Length();
            if (length > 0.0)
            {
                unit.Normalize();
            }

            unitNormal = new Vector2(unit.Y, -unit.X);
            // Recentres the entity on the line so that its position, and the label drawn there,
            // follow the endpoints.
            Entity.Position = (endPos + startPos) * 0.5f;
        }

        public override bool CanCollideWith(Entity other)
        {
            // Edges never collide, and OnAdd also clears Collidable.
            return false;
        }

        /// <summary>
        /// Builds one SVG group holding the line, arrowhead and up to four ticks as a single
        /// unfilled path, plus the replace ID as text in rules. Ticks here sit at 50, 60, 70 and 80
        /// percent of the length back from endPos, and circle, square and containment labels are
        /// not written.
        /// </summary>
        public string GetSVG(Vector2 offset)
        {
            string res = "";

            // translate from view coordinates, centered on the view.
            Vector2 translate = new Vector2(view.Bounds.Width / 2, view.Bounds.Height / 2) - view.Center + offset;

            string path = "M " + SVGUtils.PositionToSVGPath(startPos + translate) + " L " + SVGUtils.PositionToSVGPath(endPos + translate);
            if (Entity.Symbol.Type != SymbolType.BidirectionalEdge)
            {
                path += " M " + SVGUtils.PositionToSVGPath(endPos + translate - unit * 5 + unitNormal * 5);
                path += " L " + SVGUtils.PositionToSVGPath(endPos + translate);
                path += " L " + SVGUtils.PositionToSVGPath(endPos + translate - unit * 5 - unitNormal * 5);
            }

            for (int i = 0; i < decoration && i < 4; i++)
            {
                path += " M " + SVGUtils.PositionToSVGPath(endPos + translate - unit * length * (0.5f + i * 0.1f) + unitNormal * 5);
                path += " L " + SVGUtils.PositionToSVGPath(endPos + translate- unit * length * (0.5f + i * 0.1f) - unitNormal * 5);
            }

            res = res + "<path d=\"" + path + "\" fill=\"none\" " + SVGUtils.ColorToSVG(color, "stroke") + " stroke-width=\"2\" />";

            // render replace ids.
            string txtToRender = "";
            if (inRule)
            {
                txtToRender = Entity.Symbol.ReplaceID.ToString();
            }

            if (txtToRender.Length > 0)
            {
                res = res + SVGUtils.TextToSVG(txtToRender, (endPos + startPos) * 0.5f + translate, 14.0f, "center", color, Color.White, 3.0f);
            }

            res = "  <g>" + res + "</g>\n";

            return res;
        }

        /// <summary>
        /// Returns 0 when position is strictly closer to startPos and 1 otherwise, so a tie picks
        /// the end; comparing squared lengths avoids square roots.
        /// </summary>
        internal int GetClosestConnection(Vector2 position)
        {
            Vector2 start = position - startPos;
            Vector2 end = position - endPos;

            if (start.LengthSquared() < end.LengthSquared())
            {
                return 0;
            }

            return 1;
        }
    }
}

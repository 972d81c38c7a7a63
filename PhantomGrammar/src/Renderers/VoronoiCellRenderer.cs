/*
 * Draws one Voronoi cell as a filled polygon with optional small child symbol nodes, and exports
 * it as an SVG path. SetShape copies the cell's points into a polygon relative to their average,
 * moves the entity to that average and attaches a Polygon shape. It runs when the renderer is
 * added, when appearance is set while an entity exists, and on each VoronoiCellUpdated message.
 * SetAppearance also builds one child entity and NodeRenderer per "children" string that matches
 * an alphabet label or a "*" wildcard. On pass 0, Render draws the polygon, the label and the
 * children, placing the children again each time.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Phantom.Core;
using Phantom.Graphics;
using Phantom.Shapes;
using PhantomGrammar.Editors;
using PhantomGrammar.GrammarCore;
using PhantomGrammar.Utils;
using PhantomGrammar.Voronoi;
using Phantom.Utils;

namespace PhantomGrammar.Renderers
{
    class VoronoiCellRenderer : BaseSymbolRenderer, ISVGRenderable
    {
        /// <summary>
        /// Subtracted from the vertex average, with view.Center added, to give the entity's
        /// position.
        /// </summary>
        Vector2 offset;
        VoronoiCell cell;
        /// <summary>
        /// Cell vertices relative to Entity.Position; null until SetShape runs.
        /// </summary>
        Vector2[] polygon;
        /// <summary>
        /// One slot per "children" entry; a slot stays null for a non-string entry or a label with
        /// no match.
        /// </summary>
        NodeRenderer[] children;        
        public VoronoiCellRenderer(VoronoiCell cell, Expression alphabet, Vector2 offset, ExpressionView view)
            : base(alphabet, view, false)
        {
            this.offset = offset;
            this.cell = cell;
        }

        public override void OnAncestryChanged()
        {
            base.OnAncestryChanged();
            if (Entity != null)
            {
                Entity.Collidable = false;
            }
        }

        protected override void SetAppearance()
        {
            base.SetAppearance();
            if (Entity != null)
            {
                SetShape();
            }
            // A missing member yields null, which leaves any earlier children array in place.
            List<Object> childrenList = this.GetMemberValue<List<Object>>("children", alphabetNode, null);
            if (childrenList != null)
            {
                children = new NodeRenderer[childrenList.Count];
                for (int i = 0; i < children.Length; i++)
                {
                    string s = childrenList[i] as string;
                    if (s != null)
                    {
                        Symbol symbol = null;
                        if (alphabet != null)
                        {
                            for (int j = 0; j < alphabet.Symbols.Count; j++)
                            {                                
                                // An exact label match wins, and only if there is none is the "*"
                                // wildcard used.
                                if (alphabet.Symbols[j].Label == s)
                                {
                                    symbol = alphabet.Symbols[j];
                                    break;
                                }
                            }
                            // look for a wildcard if it didn't exist:
                            if (symbol == null)
                            {
                                for (int j = 0; j < alphabet.Symbols.Count; j++)
                                {
                                    if (alphabet.Symbols[j].Label == "*")
                                    {
                                        symbol = alphabet.Symbols[j];
                                        break;
                                    }
                                }
                            }
                        }
                        if (symbol != null)
                        {
                            // The matched symbol only decides whether a child is created, and the
                            // child gets a new Symbol labeled with the string. Children sit 10
                            // units apart and are centred, so 3 children get x offsets -10, 0 and
                            // 10.
                            SymbolEntity c = new SymbolEntity(new Symbol(null, s,false),Entity.Position+new Vector2(i*10-(children.Length-1)*5,0));
                            children[i] = new NodeRenderer(alphabet, new Vector2(0, 0), view, inRule);
                            c.AddComponent(children[i]);                            
                        }
                        
                    }
                }

            }
        }

        public override void OnAdd(Component parent)
        {
            base.OnAdd(parent);
            SetShape();
            Entity.Collidable = true;
            Entity.InitiateCollision = false;
        }

        private void SetShape()
        {
            // Each rebuild adds a new Polygon, so the previous shape is flagged destroyed first.
            if (Entity.Shape != null)
            {
                Entity.Shape.Destroyed = true;
            }
            polygon = new Vector2[cell.CellPoints.Count];
            Vector2 center = new Vector2();
            for (int i = 0; i < cell.CellPoints.Count; i++)
            {
                polygon[i] = cell.CellPoints[i].ToVector2();
                center += polygon[i];                        
            }
            // The center is the plain vertex average: the square (0,0),(2,0),(2,2),(0,2) gives
            // (1,1) and local vertices (-1,-1),(1,-1),(1,1),(-1,1).
            center /= cell.CellPoints.Count;
            for (int i = 0; i < cell.CellPoints.Count; i++)
            {
                polygon[i] -= center;
            }
            Entity.Position = center-offset+view.Center;
            Entity.AddComponent(new Polygon(polygon));
        }


        public override void HandleMessage(Message message)
        {
            switch (message.Type)
            {
                case MsgType.VoronoiCellUpdated:
                    SetShape();
                    // The message is marked handled but still passed on to base.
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
                // Moving to the last vertex and then drawing a line to every vertex closes the
                // outline; a polygon with fewer than two vertices draws nothing.
                if (polygon.Length > 1)
                {                    
                    info.Canvas.FillColor = fill;
                    info.Canvas.Begin();
                    info.Canvas.MoveTo(polygon[polygon.Length-1] + Entity.Position);                    
                    for (int i = 0; i < polygon.Length; i++)
                    {
                        info.Canvas.LineTo(polygon[i] + Entity.Position);
                    }
                    // The white outline, 6 wide, is stroked only when selected, and before the
                    // fill.
                    if (selected)
                    {
                        info.Canvas.StrokeColor = Color.White;
                        info.Canvas.LineWidth = 6;
                        info.Canvas.Stroke();
                    }
                    info.Canvas.Fill();
                }

                // When inverted, the label gets a "!" prefix and is drawn even if the abbreviation
                // is empty.
                if (Abbreviation != "" || inverted)
                {
                    string s = (inverted?"!":"")+Abbreviation;                    
                    Vector2 stringSize = view.Font.MeasureString(s);
                    info.Batch.DrawString(view.Font, s, Entity.Position - stringSize * 0.5f, color);
                }
                if (children != null)
                {
                    for (int i = 0; i < children.Length; i++)
                    {
                        // Positions are recomputed on every render so the children follow the cell
                        // after SetShape moves it, using the same spacing as at creation.
                        if (children[i] != null)
                        {
                            (children[i].Parent as SymbolEntity).Position = Entity.Position + new Vector2(i * 10 - (children.Length - 1) * 5, 0);
                            children[i].RenderNode(info, 0.25f);                            
                        }
                    }
                }
            }
        }
        public string GetSVG(Vector2 offset)
        {
            // Returns nothing before SetShape has built a polygon, or for a cell with no points.
            if (polygon == null || polygon.Length == 0)
            {
                return "";
            }
            string s = "";

            // The entity's view-relative position; the polygon vertices are added to it directly
            // because they are stored relative to the entity.
            Vector2 pos = Entity.Position + new Vector2(view.Bounds.Width / 2, view.Bounds.Height / 2) - view.Center + offset ;
            string path = "M " + SVGUtils.PositionToSVGPath(polygon[0]+pos);
            for (int i = 1; i < polygon.Length; i++)
            {
                path += "L " + SVGUtils.PositionToSVGPath(polygon[i]+pos);
            }
            // "z" closes the path back to the first vertex.
            path += " z";

            s += "<path d=\""+path+"\" "
                + SVGUtils.ColorToSVG(fill, "fill") + " stroke=\"none\" stroke-width=\"0\" />";

            if (Abbreviation != "" || inverted)
            {
                string text = (inverted?"!":"")+Abbreviation;
                // The label sits at the mapped entity position, which is the vertex average.
                s += SVGUtils.TextToSVG(text, pos, 14.0f, "center", color);
            }            
            s = "  <g>" + s + "</g>\n";
            return s;
        }

    }
}

/*
 * Turns a symbol's vertex list into either a circle (one vertex) or a polygon around a
 * grid-snapped centroid, attaches the matching collision shape to the entity, and draws it with a
 * fill, an outline, a marker on the first edge and a text label. SetAppearance copies the vertices
 * and calls SetShape, which builds the shape; OnAdd and SetSize messages also call SetShape. In an
 * ExpressionEditor, drag messages move either one selected vertex or the whole shape, write the
 * result back to the symbol and rerun SetAppearance. The renderer keeps vertices relative to the
 * entity position, while the symbol stores them relative to the view center.
 */
namespace PhantomGrammar.Renderers
{
    using System;
    using Phantom.Core;
    using Phantom.Graphics;
    using Phantom.Misc;
    using Phantom.Shapes;
    using PhantomGrammar.Editors;
    using PhantomGrammar.GrammarCore;
    using Microsoft.Xna.Framework;

    /// <summary>
    /// Renders Alphabet Shape Symbols
    /// </summary>
    internal class ShapeRenderer : BaseSymbolRenderer
    {
        /// <summary>
        /// The vertices that define the shape
        /// </summary>
        private Vector2[] vertices;

        /// <summary>
        /// The size of this shape (used for CIRCLES!)
        /// </summary>
        private float size;

        /// <summary>
        /// The ID of the vertex selected in the editor
        /// </summary>
        private int selectedVertice = -1;

        /// <summary>
        /// The position of the in-shape marker
        /// </summary>
        private Vector2 markerPosition;

        /// <summary>
        /// The unit vector along the directiong of the marker
        /// </summary>
        private Vector2 markerUnit;

        /// <summary>
        /// Vector "pointing at" the marker (perpendicular to marker unit)
        /// </summary>
        private Vector2 markerNormal;

        /// <summary>
        /// Initializes a new instance of the <see cref="ShapeRenderer" /> class.
        /// </summary>
        /// <param name="alphabet">The alphabet.</param>
        /// <param name="view">The view.</param>
        /// <param name="inRule">if set to <c>true</c> the renderer will do fancy rule-style renders.</param>
        public ShapeRenderer(Expression alphabet, ExpressionView view, bool inRule)
            : base(alphabet, view, inRule)
        {
        }
        
        /// <summary>
        /// Called when the renderer is added to an entity.
        /// </summary>
        public override void OnAncestryChanged()
        {
            base.OnAncestryChanged();

            if (this.Entity != null)
            {
                // The entity can be collided with but starts no collision checks itself.
                this.Entity.InitiateCollision = false;
                this.Entity.Collidable = true;
            }
        }
        
        /// <summary>
        /// Sets the appearance.
        /// </summary>
        protected override void SetAppearance()
        {
            base.SetAppearance();

            // Fetch vertices for shape
            int verticeCount = 1;
            // A vertex whose X is NaN ends the list. float.Equals treats NaN as equal to NaN, so
            // this check works where == would not. Counting starts at 1, so vertex 0 is always
            // taken. For example, [(0,0),(10,0),(0,10),(NaN,NaN)] gives a count of 3.
            while (verticeCount < this.Entity.Symbol.Vertices.Length && !this.Entity.Symbol.Vertices[verticeCount].X.Equals(float.NaN))
            {
                verticeCount++;
            }

            // A new array is made on each call, so its length always matches the symbol's current
            // vertex count.
            this.vertices = new Vector2[verticeCount];
            for (int i = 0; i < verticeCount; i++)
            {
                this.vertices[i] = this.Entity.Symbol.Vertices[i];
            }

            // Shape may have to be recalculated based on new size (in case of circle)
            if (this.Entity != null)
            {
                this.SetShape();
            }
        }

        /// <summary>
        /// Raises the add event.
        /// </summary>
        /// <param name="parent">The parent.</param>
        public override void OnAdd(Component parent)
        {
            base.OnAdd(parent);
            // SetShape reads this.vertices, so those must already have been filled by
            // SetAppearance.
            this.SetShape();
        }

        /// <summary>
        /// Sets the shape based on vertices or size given.
        /// </summary>
        private void SetShape()
        {
            if (this.Entity.Shape != null)
            {
                // The old collision shape is marked destroyed before a new one is added, so a
                // rebuild does not leave two shapes on the entity.
                this.Entity.Shape.Destroyed = true;
            }

            // A single vertex means a circle. Its diameter is always set to 20 here, so the radius
            // is 10, and its vertex stays unchanged as the circle's position relative to the view
            // center.
            if (this.vertices.Length == 1)
            {
                // Shape is a circle
                this.size = 20;
                this.Entity.AddComponent(new Circle(this.size * 0.5f));

                // Place at the appropriate position (not always 0, when copying and pasting for example)
                this.Entity.Position = this.vertices[0] + this.view.Center;
            }
            else if (this.vertices.Length > 1)
            {
                // Shape is a more complex shape:
                // Get center to determine offset
                Vector2 center = new Vector2();

                // Store vertices
                for (int i = 0; i < this.vertices.Length; i++)
                {
                    // The vertices are reloaded from the symbol instead of reusing this.vertices,
                    // which may already be centred from an earlier call. This keeps the centre
                    // from being subtracted twice.
                    this.vertices[i] = this.Entity.Symbol.Vertices[i];
                    // Example: a square with corners (0,0), (20,0), (20,20) and (0,20) sums to
                    // (40,40), so its centroid is (10,10).
                    center += this.vertices[i];
                }

                // get the center of the shape
                center /= this.vertices.Length;

                // adjust for snapping
                center = this.view.GetGridPosition(center + this.view.Center) - this.view.Center;

                // Adjust vertices to be defined on the new center point.
                for (int i = 0; i < this.vertices.Length; i++)
                {
                    // The snapped centre can differ from the true centroid; subtracting it here
                    // keeps each vertex's absolute position unchanged. With centre (10,10), the
                    // square's vertices become (-10,-10), (10,-10), (10,10) and (-10,10).
                    this.vertices[i] = this.vertices[i] - center;
                }

                this.Entity.Position = center + this.view.Center;

                this.Entity.AddComponent(new Polygon(this.vertices));

                // The marker sits at the midpoint of the first edge, from vertex 0 to vertex 1.
                // Example: (-10,-10) to (10,-10) gives position (0,-10), unit (1,0) and normal
                // (-0,1), which is the unit turned a quarter turn.
                this.markerUnit = this.vertices[1] - this.vertices[0];
                this.markerPosition = this.vertices[0] + (this.markerUnit * 0.5f);
                this.markerUnit = this.markerUnit.SafeNormalize();
                this.markerNormal = new Vector2(-this.markerUnit.Y, this.markerUnit.X);
            }
        }
      
        /// <summary>
        /// Called when a message is received.
        /// </summary>
        /// <param name="message">The MSG.</param>
        public override void HandleMessage(Message message)
        {
            switch (message.Type)
            {
                case Message.MessageType.SetSize:
                    this.SetShape();
                    message.Handle();
                    break;
                case Message.MessageType.SetSubSelection:
                    // A vertex index is taken only from int data when an alphabet is set; any
                    // other data clears the selection to -1.
                    if (message.Data is int && this.alphabet != null)
                    {
                        this.selectedVertice = (int)message.Data;
                    }
                    else
                    {
                        this.selectedVertice = -1;
                    }

                    break;
                case Message.MessageType.DragMoveHandled:
                    // Drags change geometry only in an editor view, but the message is consumed in
                    // every view.
                    if (this.view is ExpressionEditor)
                    {
                        if (this.selectedVertice >= 0 && message.Data is Vector2)
                        {
                            // In this case part of the edge of the shape is caught
                            this.vertices[this.selectedVertice] = (Vector2)message.Data - this.Entity.Position;
                            // Every vertex is written back in view-center coordinates and rounded
                            // to whole units. Example: position (110,60), center (100,50) and
                            // vertex (3.4,-2.6) give (13,7). Math.Round sends .5 to the even
                            // neighbour.
                            for (int i = 0; i < this.vertices.Length; i++)
                            {
                                this.Entity.Symbol.Vertices[i].X = (float)Math.Round(this.Entity.Position.X - this.view.Center.X + this.vertices[i].X);
                                this.Entity.Symbol.Vertices[i].Y = (float)Math.Round(this.Entity.Position.Y - this.view.Center.Y + this.vertices[i].Y);
                            }

                            // SetAppearance rereads the symbol and rebuilds the shape, so the
                            // centroid and entity position are recomputed after the vertex moves.
                            this.SetAppearance();
                        }
                        else
                        {
                            // The drag point plus mouseDownLocation gives the wanted entity
                            // position, and the offset is its difference from the current one.
                            // Example: data (50,40), mouseDownLocation (5,0) and position (40,40)
                            // give an offset of (15,0).
                            Vector2 offset = (Vector2)message.Data + this.mouseDownLocation - this.Entity.Position;
                            for (int i = 0; i < this.vertices.Length; i++)
                            {
                                this.vertices[i] += offset;
                                // The symbol is shifted too, because SetAppearance rebuilds from
                                // the symbol's vertices. This shift is not rounded.
                                this.Entity.Symbol.Vertices[i] += offset;
                            }

                            this.Entity.Position += offset;

                            this.SetAppearance();
                        }
                    }

                    message.Consume();
                    break;
                case Message.MessageType.ApplyVertices:
                    if (this.alphabet != null)
                    {
                        // A circle's single vertex was never made relative to the entity, so it is
                        // copied back as it is. Polygon vertices are changed back to view-center
                        // coordinates and rounded, as in the drag path.
                        if (this.Entity.Symbol.VerticeCount() == 1)
                        {
                            this.Entity.Symbol.Vertices[0] = this.vertices[0];
                        }
                        else
                        {
                            for (int i = 0; i < this.vertices.Length; i++)
                            {
                                this.Entity.Symbol.Vertices[i].X = (float)Math.Round(this.Entity.Position.X - this.view.Center.X + this.vertices[i].X);
                                this.Entity.Symbol.Vertices[i].Y = (float)Math.Round(this.Entity.Position.Y - this.view.Center.Y + this.vertices[i].Y);
                            }
                        }
                    }

                    message.Handle();
                    break;
            }

            // The base renderer receives every message after the handling here, including consumed
            // ones.
            base.HandleMessage(message);
        }
            
        /// <summary>
        /// Render this component.
        /// </summary>
        /// <param name="info">Rendering infomation.</param>
        public override void Render(RenderInfo info)
        {
            base.Render(info);

            if (info.Pass == 0)
            {
                // Render circle
                if (this.vertices.Length == 1)
                {
                    // The 6-pixel white ring is drawn before the fill and the 2-pixel outline, so
                    // only its outer part stays visible as a selection halo.
                    if (this.selected)
                    {
                        info.Canvas.StrokeColor = Microsoft.Xna.Framework.Color.White;
                        info.Canvas.LineWidth = 6;
                        info.Canvas.StrokeCircle(this.Entity.Position, this.size * 0.5f);
                    }

                    info.Canvas.FillColor = this.fill;
                    info.Canvas.FillCircle(this.Entity.Position, this.size * 0.5f);

                    info.Canvas.StrokeColor = this.color;
                    info.Canvas.LineWidth = 2;
                    info.Canvas.StrokeCircle(this.Entity.Position, this.size * 0.5f);
                }
                else if (this.vertices.Length > 1)
                {
                    // Render shape outline
                    if (this.selected)
                    {
                        if (this.selectedVertice >= 0)
                        {
                            info.Canvas.FillColor = Microsoft.Xna.Framework.Color.White;
                            // The selected vertex gets a white dot of radius 10 at its absolute
                            // position.
                            info.Canvas.FillCircle(this.Entity.Position + this.vertices[this.selectedVertice], 10);
                        }
                    }

                    info.Canvas.FillColor = this.fill;
                    info.Canvas.Begin();
                    // The path starts at the last vertex, so the loop's first LineTo closes the
                    // outline back to vertex 0.
                    info.Canvas.MoveTo(this.vertices[this.vertices.Length - 1] + this.Entity.Position);
                    for (int i = 0; i < this.vertices.Length; i++)
                    {
                        info.Canvas.LineTo(this.vertices[i] + this.Entity.Position);
                    }

                    // As with the circle, the wide white stroke comes first, then the fill covers
                    // its inner half and the coloured 2-pixel stroke goes on top.
                    if (this.selected)
                    {
                        info.Canvas.StrokeColor = Microsoft.Xna.Framework.Color.White;
                        info.Canvas.LineWidth = 6;
                        info.Canvas.Stroke();
                    }

                    info.Canvas.Fill();
                    info.Canvas.StrokeColor = this.color;
                    info.Canvas.LineWidth = 2;
                    info.Canvas.Stroke();

                    // Render in-shape marker
                    info.Canvas.Begin();
                    // The marker is drawn relative to the first edge's midpoint. For more than two
                    // vertices it is a 10-by-10 box reaching along the normal; with the example
                    // values its corners are (-5,-10), (-5,0), (5,0) and (5,-10) from the entity.
                    // A two-vertex shape gets a triangle with its tip 10 along the normal instead.
                    info.Canvas.MoveTo(this.Entity.Position + this.markerPosition - (5 * this.markerUnit));

                    if (this.vertices.Length > 2)
                    {
                        info.Canvas.LineTo(this.Entity.Position + this.markerPosition - (5 * this.markerUnit) + (10 * this.markerNormal));
                        info.Canvas.LineTo(this.Entity.Position + this.markerPosition + (5 * this.markerUnit) + (10 * this.markerNormal));
                    }
                    else
                    {
                        info.Canvas.LineTo(this.Entity.Position + this.markerPosition + (10 * this.markerNormal));
                    }

                    info.Canvas.LineTo(this.Entity.Position + this.markerPosition + (5 * this.markerUnit));
                    info.Canvas.LineTo(this.Entity.Position + this.markerPosition - (5 * this.markerUnit));
                    info.Canvas.Fill();
                    info.Canvas.Stroke();
                }
                
                // Render text to sprite batch:
                if (this.Abbreviation != string.Empty || this.inverted)
                {
                    // Inverted symbols are labelled with a leading "!", so the label is drawn even
                    // when the abbreviation is empty.
                    string text = (this.inverted ? "!" : string.Empty) + this.Abbreviation;

                    // Half the measured size is subtracted below so the text is centred on the
                    // entity.
                    Vector2 textSize = this.view.Font.MeasureString(text);

                    // A two-vertex shape has no fill area, so four copies in the fill colour,
                    // offset one pixel diagonally, give the text an outline.
                    if (this.vertices.Length == 2)
                    {
                        info.Batch.DrawString(this.view.Font, text, this.Entity.Position - (textSize * 0.5f) + Vector2.One, this.fill);
                        info.Batch.DrawString(this.view.Font, text, this.Entity.Position - (textSize * 0.5f) - Vector2.One, this.fill);
                        info.Batch.DrawString(this.view.Font, text, this.Entity.Position - (textSize * 0.5f) + Vector2.UnitX - Vector2.UnitY, this.fill);
                        info.Batch.DrawString(this.view.Font, text, this.Entity.Position - (textSize * 0.5f) - Vector2.UnitX + Vector2.UnitY, this.fill);
                    }

                    // The main text is drawn last in the outline colour, so it lies on top of any
                    // outline copies.
                    info.Batch.DrawString(this.view.Font, text, this.Entity.Position - (textSize * 0.5f), this.color);
                }
            }
        }
    }
}

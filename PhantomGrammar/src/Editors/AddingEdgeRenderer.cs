/*
 * Draws a white arrow, two units wide, from a start entity's shape toward the mouse position.
 * HandleMessage stores the mouse position from message type 1012 and the start entity from type
 * 1013. Render draws nothing until a start entity has been set.
 */
using System;
using Phantom.Core;
using Microsoft.Xna.Framework;
using Phantom.Graphics;
using Phantom.Utils;

namespace PhantomGrammar.Editors
{
    public class AddingEdgeRenderer : EntityComponent
    {
        private Entity start = null;
        private Vector2 mouse = new Vector2();
        private Color color = Color.White;

        public override void Render(RenderInfo info)
        {
            base.Render(info);

            if (start == null)
            {
                return;
            }

            Vector2 origin = this.start.Shape.EdgeIntersection(this.mouse);
            Vector2 dir = this.mouse - origin;
            dir.Normalize();
            // side is dir turned a quarter turn, so it is perpendicular to the line.
            Vector2 side = new Vector2(dir.Y, -dir.X);

            info.Canvas.Begin();
            info.Canvas.StrokeColor = this.color;
            info.Canvas.LineWidth = 2;
            info.Canvas.MoveTo(origin);
            info.Canvas.LineTo(this.mouse);

            // With mouse (100,100), dir (1,0) and side (0,-1), the two barbs start at (95,95) and
            // (95,105) and meet at the mouse.
            info.Canvas.MoveTo(this.mouse - dir * 5 + side * 5);
            info.Canvas.LineTo(this.mouse);
            info.Canvas.LineTo(this.mouse - dir * 5 - side * 5);
            info.Canvas.Stroke();
        }

        public override void HandleMessage(Message message)
        {
            if (message.Type == 1012)
            {
                this.mouse = (Vector2)message.Data;
            }

            if (message.Type == 1013)
            {
                // If Data is not an Entity, start becomes null and the arrow stops being drawn.
                this.start = message.Data as Entity;
            }

            base.HandleMessage(message);
        }
    }
}

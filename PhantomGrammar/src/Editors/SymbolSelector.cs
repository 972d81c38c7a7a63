using System;
using System.Linq;
using Phantom.Core;
using Phantom.Graphics;
using System.Xml.Linq;
using Phantom.Shapes;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Content;
using PhantomGrammar.GrammarCore;
using PhantomGrammar.Renderers;

namespace PhantomGrammar.Editors
{
    // This component controls the way each symbol is drawn in the alphabet
    internal class SymbolSelector : Component
    {
        // Half the bounding box dimensions when it is first drawn
        Vector2 halfSize;

        // Whether or not the symbol is selected - used for drawing purposes
        bool selected;

        // Whether or not this symbol is going to function as a tool cursor
        bool cursor;

        // Reference to the alphabet this editor sits within
        AlphabetControl alphabet;

        // Reference to the symbol entity this is connected to
        protected SymbolEntity Entity;

        #region Constructor

        public SymbolSelector(Vector2 halfSize, bool selected, bool cursor, AlphabetControl alphabet)
        {
            this.halfSize = halfSize;
            this.selected = selected;
            this.cursor = cursor;
            this.alphabet = alphabet;
        }

        public override void OnAdd(Component parent)
        {
            base.OnAdd(parent);

            // Keep a reference to its parent
            Entity = parent as SymbolEntity;
            if (Entity == null)
            {
                throw new Exception("SymbolSelector must be added to a NodeEntity");
            }
        }

        #endregion

        #region Rendering

        public override void Render(RenderInfo info)
        {
            base.Render(info);

            if (info.Pass == 0)
            {
                if (selected)
                {
                    info.Canvas.FillColor = Color.Yellow;
                    info.Canvas.FillRect(Entity.Position, halfSize, 0);
                }
                else
                {
                    info.Canvas.StrokeColor = Color.Silver;
                    info.Canvas.LineWidth = 2;
                    info.Canvas.StrokeRect(Entity.Position, halfSize * 0.9f, 0);
                }

                // Draw a pointer as an overlay
                if (cursor)
                {
                    float a = System.Math.Min(halfSize.X, halfSize.Y);
                    info.Canvas.Begin();
                    info.Canvas.StrokeColor = Color.Black;
                    info.Canvas.LineWidth = 2;
                    info.Canvas.FillColor = Color.White;
                    info.Canvas.MoveTo(Entity.Position.X + a * -0.4f, Entity.Position.Y + a * -0.8f);
                    info.Canvas.LineTo(Entity.Position.X + a * 0.4f, Entity.Position.Y + a * 0.2f);
                    info.Canvas.LineTo(Entity.Position.X + a * 0.05f, Entity.Position.Y + a * 0.2f);
                    info.Canvas.LineTo(Entity.Position.X + a * 0.25f, Entity.Position.Y + a * 0.8f);
                    info.Canvas.LineTo(Entity.Position.X + a * 0.05f, Entity.Position.Y + a * 0.8f);
                    info.Canvas.LineTo(Entity.Position.X + a * -0.15f, Entity.Position.Y + a * 0.2f);
                    info.Canvas.LineTo(Entity.Position.X + a * -0.4f, Entity.Position.Y + a * 0.4f);
                    info.Canvas.LineTo(Entity.Position.X + a * -0.4f, Entity.Position.Y + a * -0.8f);
                    info.Canvas.Fill();
                    info.Canvas.Stroke();
                }
            }
        }

        public override void HandleMessage(Message message)
        {
            switch (message.Type)
            {
                // Handle message for notifying whether a toolset entity is selected
                case Message.MouseDown:
                    selected = true;
                    alphabet.Tool = Entity;

                    message.Handle();
                    break;

                case Message.Deselect:
                    selected = false;

                    if (alphabet.Tool == Entity)
                    {
                        alphabet.Tool = null;
                    }

                    message.Handle();
                    break;
            }

            base.HandleMessage(message);
        }
        #endregion    
    }
}

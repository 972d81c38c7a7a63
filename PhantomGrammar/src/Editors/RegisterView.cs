/*
 * Renders a generation system's registers as a column of "name = value" text. It reads the
 * register table fresh on every render, so changes appear on the next frame.
 */
using System.Collections.Generic;
using Phantom.Core;
using Phantom.Graphics;
using Microsoft.Xna.Framework;
using PhantomGrammar.GrammarCore;
using Microsoft.Xna.Framework.Graphics;
using Phantom.Utils;

namespace PhantomGrammar.Editors
{
    public class RegisterView : Component
    {
        private GenerationSystem context;
        private SpriteFont font;
        
        #region Constructor

        public RegisterView(GenerationSystem context, SpriteFont font)
        {
            this.context = context;
            this.font = font;
        }

        #endregion

        // Draw the contents of all the registers in column on the right side of the screen
        public override void Render(RenderInfo info)
        {
            base.Render(info);

            // Drawing only in the renderer's final pass writes the text once per frame instead of
            // once per pass.
            if (info.Pass == info.Renderer.Passes - 1)
            {
                // With LineSpacing 20, the third register is drawn at (500, 40).
                Vector2 position = new Vector2(500, 0);
                foreach (KeyValuePair<string, object> pair in context.Registers)
                {
                    var text = pair.Key + " = " + PhantomComponentNotation.ValueToString(pair.Value);
                    info.Batch.DrawString(font, text, position, Color.White);

                    position.Y += font.LineSpacing;
                }
            }
        }
    }
}

/*
 * Lays out the editor's views whenever a message of type 1023 arrives. The alphabet control, if
 * present, gets the full resolution as its bounds, and its resulting height is reserved at the
 * top. The remaining expression views are tiled two per column below it. Tile-map views then
 * recompute their tile size from their new bounds.
 */
using System.Collections.Generic;
using System.Linq;
using Phantom;
using Phantom.Core;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework;
using PhantomGrammar.Renderers;
using PhantomGrammar.GrammarCore;

namespace PhantomGrammar.Editors
{
    public class ViewManager : Component 
    {
        public override void HandleMessage(Message message)
        {
            // Only message type 1023 triggers a relayout; every message, including this one, still
            // reaches the base handler afterwards.
            if (message.Type == 1023)
            {
                HandleResize();
            }
            
            base.HandleMessage(message);
        }

        private void HandleResize()
        {
            AlphabetControl control = Parent.GetComponentByType<AlphabetControl>();
            
            // Confinement is switched off for the whole relayout and switched back on only after
            // every view has its final bounds.
            ConfineToBounds.DoConfine = false;
            
            int controlSpace = 0;
            if (control != null)
            {
                control.SetBounds(new Rectangle(0, 0, PhantomGame.Game.Resolution.Width, PhantomGame.Game.Resolution.Height));
                // Expression views start below this height, so a control that ends up shorter or
                // taller than the resolution shifts every view.
                controlSpace = control.Bounds.Height;
            }

            List<ExpressionView> expressions = Parent.GetAllComponentsByTypeAsList<ExpressionView>();

            // find control!
            if (expressions.Count() > 0 && (object)expressions[0] == (object)control)
                expressions.RemoveAt(0);


            int totalViews = expressions.Count;
            if (totalViews > 1)
            {
                int margin = 0;  // margin


                // Views fill columns of two, top then bottom, so (n+1)/2 columns share the width.
                // For example, n=3 and width 1200 give 2 columns of 600: view 0 is top-left, view
                // 1 bottom-left and view 2 top-right.
                int width = (PhantomGame.Game.Resolution.Width - margin) / ((totalViews+1) / 2) - margin;
                // Each row takes half of the height left under the control, minus 12. For example,
                // height 800 and control height 100 give 350 - 12 = 338.
                int height = (PhantomGame.Game.Resolution.Height - controlSpace - margin) / 2 - margin - 12;

                for (int i = 0; i < totalViews; i++)
                {
                    expressions[i].SetBounds(new Rectangle(margin + i / 2 * width, margin + controlSpace + i % 2 * height, width, height));
                    
                    // Tile size is recomputed only after SetBounds, because it depends on the
                    // view's new bounds.
                    if (expressions[i].Expression != null && expressions[i].Expression.Type == ExpressionType.TileMap)
                    {
                        expressions[i].DetermineTileSize();
                    }
                }
            }
            else if (totalViews == 1)
            {
                int margin = 0;  // margin


                // With one view, (1+1)/2 = 1 column, so the view takes the full width and, on the
                // next line, all the height below the control.
                int width = (PhantomGame.Game.Resolution.Width - margin) / ((totalViews+1) / 2) - margin;
                int height = PhantomGame.Game.Resolution.Height - controlSpace - margin - margin;

                for (int i = 0; i < totalViews; i++)
                {
                    expressions[i].SetBounds(new Rectangle(margin + i / 2 * width, margin + controlSpace + i % 2 * height, width, height));
                    
                    if (expressions[i].Expression != null && expressions[i].Expression.Type == ExpressionType.TileMap)
                    {
                        expressions[i].DetermineTileSize();
                    }
                }
            }

            ConfineToBounds.DoConfine = true;
        }
    }
}

/*
 * Game state that builds the grammar editor views on one entity layer and routes input to them
 * each frame. Press and release are found by comparing this frame's mouse and keyboard state with
 * the previous frame's. A left press picks the view under the cursor, makes it active if it is an
 * editor, and sends it MouseDown. While the button is held, moves go to that view; plain moves go
 * to whatever view is under the cursor, and release sends MouseUp. Delete removes the selected
 * symbols of the active editor.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Phantom.Core;
using Phantom.Graphics;
using Phantom.Physics;
using PhantomGrammar.Editors;
using PhantomGrammar.GrammarCore;

namespace PhantomGrammarExample
{
    // Hosts the library's views: the system's design graph, the output of the module that ran last
    // with that module's alphabet, and the registers. Passes the mouse and the Delete key to them.
    public class ViewsState : GameState
    {
        private AlphabetControl alphabet;
        private ExpressionEditor[] editors;
        /// <summary>
        /// The view that received the last press; it gets every move while the button stays down
        /// and is cleared on release.
        /// </summary>
        private ExpressionView pressed;
        /// <summary>
        /// The last editor clicked; Delete acts on it, and it stays active until another editor is
        /// pressed.
        /// </summary>
        private ExpressionEditor active;
        /// <summary>
        /// The previous frame's states, kept to detect the frame a button or key goes down or up.
        /// </summary>
        private MouseState previousMouse;
        private KeyboardState previousKeys;

        public ViewsState(SpriteFont font, GenerationSystem system, Module module)
        {
            Rectangle screen = PhantomGame.Game.Resolution;
            EntityLayer layer = new EntityLayer(new Renderer(2, Renderer.ViewportPolicy.MainViewport, Renderer.RenderOptions.Canvas), new TiledIntegrator(1, 80f));
            AddComponent(layer);

            // The editors find the alphabet in their parent; the view manager lays them out when the alphabet is set
            layer.AddComponent(alphabet = new AlphabetControl(font, screen, ""));
            layer.AddComponent(new ViewManager());

            SystemEditor design = new SystemEditor(font, screen, "System", false, system);
            layer.AddComponent(design);
            design.Grammar = system.Grammar;
            design.Expression = system.Design;

            ExpressionEditor output = new ExpressionEditor(font, screen, "Output of " + module.Name, false);
            layer.AddComponent(output);
            output.Grammar = module.Grammar;
            output.Expression = system.Output;

            layer.AddComponent(new RegisterView(system, font));

            alphabet.Expression = module.Grammar.Alphabet;
            editors = new ExpressionEditor[] { design, output };
        }

        public override void Update(float elapsed)
        {
            MouseState mouse = Mouse.GetState();
            KeyboardState keys = Keyboard.GetState();
            bool shift = keys.IsKeyDown(Keys.LeftShift) || keys.IsKeyDown(Keys.RightShift);
            bool control = keys.IsKeyDown(Keys.LeftControl) || keys.IsKeyDown(Keys.RightControl);
            bool button = mouse.LeftButton == ButtonState.Pressed;
            Vector2 position = new Vector2(mouse.X, mouse.Y);

            // A press counts only on the frame the button goes down. On that frame no move is
            // sent, because of the else below.
            if (button && previousMouse.LeftButton == ButtonState.Released)
            {
                pressed = GetViewAt(mouse.X, mouse.Y);
                // Pressing the alphabet or empty space leaves the active editor as it was.
                if (pressed is ExpressionEditor)
                {
                    active = (ExpressionEditor)pressed;
                    foreach (ExpressionEditor editor in editors)
                    {
                        editor.Active = editor == active;
                    }
                }

                if (pressed != null)
                {
                    pressed.MouseDown(position, shift, control);
                }
            }
            else if (mouse.X != previousMouse.X || mouse.Y != previousMouse.Y)
            {
                // While dragging, moves keep going to the pressed view even after the cursor
                // leaves it.
                ExpressionView view = button ? pressed : GetViewAt(mouse.X, mouse.Y);
                if (view != null)
                {
                    view.MouseMove(position, shift, control, button);
                }
            }

            // Release goes to the view that got the press, not to the one under the cursor.
            if (!button && previousMouse.LeftButton == ButtonState.Pressed && pressed != null)
            {
                pressed.MouseUp();
                pressed = null;
            }

            // Edge-detected, so holding Delete removes symbols once.
            if (keys.IsKeyDown(Keys.Delete) && !previousKeys.IsKeyDown(Keys.Delete) && active != null)
            {
                active.DeleteSelectedSymbols();
            }

            // Saved after all handling, so the next frame compares against this one.
            previousMouse = mouse;
            previousKeys = keys;

            base.Update(elapsed);
        }

        /// <summary>
        /// The alphabet is checked first, then the editors in array order (design, then output),
        /// skipping editors with no expression. Where views overlap, the first match wins.
        /// </summary>
        private ExpressionView GetViewAt(int x, int y)
        {
            if (alphabet.MouseInView(x, y))
            {
                return alphabet;
            }

            foreach (ExpressionEditor editor in editors)
            {
                if (editor.Expression != null && editor.MouseInView(x, y))
                {
                    return editor;
                }
            }

            return null;
        }
    }
}

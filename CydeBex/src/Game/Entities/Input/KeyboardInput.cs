/*
 * Turns keyboard keys into movement, an action flag and character cycling for the player it is
 * attached to, using one of three fixed key layouts. Each frame Update reads the keys through
 * GetInput only while the player is grounded and not stunned. It adds the direction to the mover's
 * velocity and picks a damping value. GetInput also sets DoAction and detects fresh presses of the
 * swap key against the state kept from the previous call. Render labels the player with the layout
 * name.
 */
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework;

namespace CydeBex.Game.Entities.Input
{
    public class KeyboardInput : InputComponent
    {
        public enum KeySet
        {
            WASD, ARROWS, NUMPAD
        }

        KeySet set;
        /// <summary>
        /// Only GetInput refreshes this, so it keeps the last state seen before Update's guard
        /// started skipping input.
        /// </summary>
        KeyboardState previous;

        public KeyboardInput(KeySet set)
            : base()
        {
            this.set = set;
        }

        public override void Update(float elapsed)
        {
            // Both the input read and base.Update are skipped while airborne or stunned.
            if (player.Z <= 0 && player.Stunned <= 0)
            {
                Vector2 input = Vector2.Zero;
                if (this.set == KeySet.WASD)
                {
                    input = GetInput(Keys.W, Keys.S, Keys.A, Keys.D, Keys.E, Keys.Q);
                }
                else if (this.set == KeySet.ARROWS)
                {
                    input = GetInput(Keys.Up, Keys.Down, Keys.Left, Keys.Right, Keys.RightShift, Keys.Enter);
                }
                else if (this.set == KeySet.NUMPAD)
                {
                    input = GetInput(Keys.NumPad8, Keys.NumPad2, Keys.NumPad4, Keys.NumPad6, Keys.NumPad9, Keys.NumPad7);
                }
                // Every component is -1, 0 or 1, so any held direction gives a squared length of
                // at least 1; only opposite keys cancelling out leave it false.
                player.JustMoved = input.LengthSquared() >= 0.01f * 0.01f;
                // The vector is not normalised, so diagonals push about 1.41 times harder; at
                // elapsed 0.016 one key adds 6.4 to the velocity.
                this.player.Mover.Velocity += input * elapsed * 400;
                if (input.LengthSquared() > 0.2f * 0.2f)
                {
                    // A dot product below -20 means the keys push against the current motion,
                    // which selects the 0.01 damping used when no direction is held.
                    if (Vector2.Dot(input, this.player.Mover.Velocity) < -20)
                    {
                        this.player.Mover.Damping = 0.01f;
                    }
                    else
                    {
                        player.Mover.Damping = 0.2f;
                    }
                }
                else
                {
                    player.Mover.Damping = 0.01f;
                }
                base.Update(elapsed);
            }
        }


        public Vector2 GetInput(Keys up, Keys down, Keys left, Keys right, Keys action, Keys swap)
        {
            var state = Keyboard.GetState();
            Vector2 input = Vector2.Zero;
            if (state.IsKeyDown(up))
            {
                input.Y -= 1;
            }
            if (state.IsKeyDown(down))
            {
                input.Y += 1;
            }
            if (state.IsKeyDown(left))
            {
                input.X -= 1;
            }
            if (state.IsKeyDown(right))
            {
                input.X += 1;
            }
            if (state.IsKeyDown(action))
            {
                player.DoAction = true;
            }
            else
            {
                player.DoAction = false;
            }
            // Fires only on the frame the swap key goes from up to down, so holding it cycles
            // once.
            if (previous.IsKeyUp(swap) && state.IsKeyDown(swap))
            {
                CycleCharacter(1);
            }

            previous = state;
            return input;
        }

        public override void Render(Phantom.Graphics.RenderInfo info)
        {
            base.Render(info);
            if (info.Pass == 5)
            {
                string s = set.ToString();

                // Half the measured text size as origin centres the label 52 units below the
                // player.
                Vector2 origin = Graphics.Phonts.FreezeFontMedium.MeasureString(s) * 0.5f;
                Graphics.Phonts.FreezeFontMedium.DrawString(info, s, player.Position + new Vector2(0, 52), Color.White, 0.35f, 0, origin);
            }
        }
    }
}

/*
 * Turns one gamepad's state into movement, action and character-switch commands for the player
 * this component drives, then draws a "P" label under that player. Update reads the pad and
 * applies the stick and buttons only while the player is not stunned and is on the ground (Z ==
 * 0). It then stores the state as previous for the next frame's button-edge checks and counts down
 * the switched timer. Render reads that timer to make the label pulse.
 */
using System;
using System.Linq;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework;

namespace CydeBex.Game.Entities.Input
{
    public class GamePadInput : InputComponent
    {
        PlayerIndex playerIndex;
        GamePadState previous;
        /// <summary>
        /// Seconds left of the label pulse. It starts at 3 so a newly created pad's label pulses,
        /// and each character switch resets it to 3.
        /// </summary>
        float switched = 3;

        public GamePadInput(PlayerIndex index)
            : base()
        {
            this.playerIndex = index;
            switched = 3;
        }

        public override void Update(float elapsed)
        {
            GamePadState state = GamePad.GetState(playerIndex);
            if (player.Stunned <= 0)
            {
                if (this.player.Z == 0)
                {
                    Vector2 input = state.ThumbSticks.Left;
                    // The stick's Y grows upward while screen Y grows downward, so Y is flipped.
                    input.Y *= -1;
                    // Any stick deflection of at least 0.01 counts as a move, a very small dead
                    // zone.
                    player.JustMoved = input.LengthSquared() >= 0.01f * 0.01f;
                    // The push scales with frame time: a full stick held for 0.5 s adds 200 to
                    // velocity.
                    this.player.Mover.Velocity += input * elapsed * 400;
                    if (input.LengthSquared() > 0.2f * 0.2f)
                    {
                        // With the stick past 0.2, a dot product below -20 means it points against
                        // the current motion; reversing and a near-idle stick both use damping
                        // 0.01, while steering with the motion uses 0.2.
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
                    if (state.Buttons.A == ButtonState.Pressed)
                    {
                        player.DoAction = true;
                    }
                    else
                    {
                        player.DoAction = false;
                    }
                    // A shoulder button acts only on its released-to-pressed edge, so holding it
                    // switches once; a default previous state reads as Released.
                    if (previous.Buttons.LeftShoulder == ButtonState.Released)
                    {
                        if (state.Buttons.LeftShoulder == ButtonState.Pressed)
                        {
                            CycleCharacter(-1);
                            switched = 3;
                        }
                    }
                    if (previous.Buttons.RightShoulder == ButtonState.Released)
                    {
                        if (state.Buttons.RightShoulder == ButtonState.Pressed)
                        {
                            CycleCharacter(1);
                            switched = 3;
                        }
                    }
                }
            }
            // previous is updated even while stunned or airborne, so a shoulder held through a
            // stun does not fire when control returns.
            previous = state;
            // Subtracting min(switched, elapsed) stops the timer at 0 instead of going negative.
            switched -= Math.Min(switched, elapsed);
            base.Update(elapsed);
        }

        public override void Render(Phantom.Graphics.RenderInfo info)
        {
            base.Render(info);

            if (info.Pass == 5)
            {
                // PlayerIndex.One is 0, so the label reads P1 to P4.
                string s = "P" + ((int)playerIndex + 1);

                Vector2 origin = Graphics.Phonts.FreezeFontMedium.MeasureString(s) * 0.5f;
                float scale = 0.5f;
                if (switched > 0)
                {
                    // A sine at 3π per second gives 1.5 cycles a second. Clamped to ±0.5 and
                    // scaled by 0.125, it swings the scale between 0.5625 and 0.6875 until the
                    // timer hits 0, when the scale falls back to 0.5.
                    scale = 0.625f + MathHelper.Clamp((float)Math.Sin(switched * MathHelper.Pi * 3), -0.5f, 0.5f) * 0.125f;
                }
                // The label is centred on origin and placed 35 units along Y from the player, in
                // the player's colour with a white outline font.
                Graphics.Phonts.FreezeFontMedium.DrawString(info, s, player.Position + new Vector2(0, 35), player.PlayerColor, scale, 0, origin, Graphics.Phonts.FreezeFontOutlineMedium, Color.White);
            }
        }
    }
}

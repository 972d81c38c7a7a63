/*
 * A player character with a 16-radius circle and a mover. Each update it advances a walk cycle
 * from its speed and counts down its stun timer. While it is grounded it turns its facing to match
 * its movement. It plays a stun sound when a stun begins.
 */
using System;
using System.Linq;
using Phantom.Core;
using CydeBex.Graphics;
using CydeBex.Game.Entities.Components;
using CydeBex.Game.Entities.Input;
using Microsoft.Xna.Framework;
using Phantom.Misc;
using Phantom.Shapes;
using CydeBex.Game.World;

namespace CydeBex.Game.Entities
{
    public class Player : Entity
    {
        public bool DoAction;
        public bool JustMoved;
        public bool IsBeingControlled
        {
            // Control is decided only by whether an InputComponent is currently attached.
            get { return GetComponentByType<Input.InputComponent>() != null; }
        }
        public int CharacterIndex
        {
            get;
            private set;
        }

        /// <summary>
        /// Read by Boid, which uses Pull as a flee strength and flips its sign and direction while
        /// IsPulling is set.
        /// </summary>
        public float Pull = 1;
        public bool IsPulling;

        public Color PlayerColor = Color.White;

        public Color DebugColor = Color.Transparent;

        public float Z;
        public float Stunned;

        public float WalkCycle;

        public static Color[] PlayerColors = new Color[]
        {
            Color.Orange,
            Color.BlueViolet,
            Color.Indigo,
            Color.Khaki,
            Color.Firebrick,
            Color.Fuchsia
        };

        private PlayState state;
        private bool stunnedLastFrame;

        public Player(Vector2 position, int characterIndex) : base(position)
        {
            CharacterIndex = characterIndex;
            AddComponent(new Circle(16));
            AddComponent(new Phantom.Core.Mover(new Vector2(0, 0), 0.5f, 0, 0));
        }

        public override void OnAdd(Component parent)
        {
            base.OnAdd(parent);
        }

        public override void OnAncestryChanged()
        {
            base.OnAncestryChanged();

            state = GetAncestor<PlayState>();
            // Runs on every ancestry change that finds a PlayState, adding a PlayerOffscreen for
            // this player to the HUD.
            if (state != null)
                state.Hud.AddComponent(new PlayerOffscreen(this));
        }


        public override void Update(float elapsed)
        {
            base.Update(elapsed);
            WalkCycle += Math.Max(0, Mover.Velocity.Length()) * elapsed * 0.1f; // who cares where it starts
            // Counts down toward zero; Math.Min keeps it from going negative.
            Stunned -= Math.Min(elapsed, Stunned);
            if (Mover.Velocity.LengthSquared() > 0 && Z == 0)
                Orientation = Mover.Velocity.Angle();

            // Compares against the previous frame so the sound plays only on the frame a stun
            // starts, using a random suffix from Randy.Next(3).
            if (!stunnedLastFrame && Stunned > 0)
            {
                Phantom.Audio.Sound.Play("stun" + PhantomGame.Randy.Next(3), 0.6f);
            }
            stunnedLastFrame = Stunned > 0;
        }

    }
}

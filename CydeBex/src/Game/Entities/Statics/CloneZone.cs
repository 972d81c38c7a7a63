/*
 * A timed circular zone. When its timer runs out, it adds a copy of every sheep inside its radius
 * and destroys itself. It is neither collidable nor a collision initiator. Render draws it as a
 * filled circle that blinks green and lime, faster in the last 3 seconds. Cloning needs a
 * BoidEntityLayer ancestor, whose Sheep list is scanned.
 */
using System.Collections.Generic;
using Phantom.Core;
using Microsoft.Xna.Framework;
using Phantom.Shapes;
using Phantom.Physics;
using Phantom.Graphics;
using Phantom.Misc;
using Microsoft.Xna.Framework.Graphics;
using CydeBex.Game.World;

namespace CydeBex.Game.Entities.Statics
{
    public class CloneZone : Entity
    {
        float timer = 0;
        float radius = 0;
        public CloneZone(Vector2 position, float time, float radius)
            : base(position)
        {
            this.timer = time;
            InitiateCollision = false;
            this.Collidable = false;
            this.radius = radius;
        }

        public override void Update(float elapsed)
        {
            base.Update(elapsed);
            timer -= elapsed;

            // Cloning happens once, on the first frame the timer goes negative, after which the
            // zone is marked destroyed.
            if (timer < 0)
            {
                CloneSheep();
                this.Destroyed = true;
            }
        }

        public override void Render(RenderInfo info)
        {
            base.Render(info);
            if (info.Pass == 3)
            {
                Color c = Color.Green;
                // Above 3 s the zone is lime for half of each 0.5 s; at 3 s or less it switches to
                // a 0.25 s period.
                if (timer > 3 && timer % 0.5f < 0.25f)
                {
                    c = Color.Lime;

                }
                else if (timer <= 3 && timer % 0.25f < 0.125f)
                {
                    c = Color.Lime;
                }

                info.Canvas.FillColor = c;
                info.Canvas.FillCircle(Position, radius);
            }
        }

        private void CloneSheep()
        {
            BoidEntityLayer layer = GetAncestor<BoidEntityLayer>();
            // New sheep are collected first and added after the scan, so layer.Sheep is not
            // changed while it is being indexed.
            List<Sheep> cloned = new List<Sheep>();
            for (int i = 0; i < layer.Sheep.Count; i++)
            {
                // Subtracting 16² tightens the test. For radius 100, the squared distance must be
                // under 9744, about 98.7 units.
                if ((layer.Sheep[i].Position - this.Position).LengthSquared() < radius * radius - 16 * 16)
                {
                    // Each copy is placed at the original's position plus a random vector.
                    cloned.Add(new Sheep(layer.Sheep[i].Position + PhantomUtils.NextVector2(PhantomGame.Randy)));
                }
            }
            for (int i = 0; i < cloned.Count; i++)
            {
                layer.AddComponent(cloned[i]);
            }
        }

    }
}

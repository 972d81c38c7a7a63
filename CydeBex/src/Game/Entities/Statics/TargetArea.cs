/*
 * A numbered goal circle. Only the instance whose index equals the shared static ActiveIndex takes
 * part. While active, it sets itself as CurrentTargetArea and adds a HUD arrow once. Every 20th
 * update it counts the sheep within its radius. Once more than targetScore sheep are inside, a
 * 4-second fade begins. When the fade ends, the next index becomes active, the sheep inside are
 * cloned, and this area is destroyed. Render blinks the goal sprite on pass 2 while the area is
 * active.
 */
using System.Collections.Generic;
using Phantom;
using Phantom.Graphics;
using Phantom.Core;
using Phantom.Misc;
using Phantom.Physics;
using Microsoft.Xna.Framework;
using CydeBex.Game.World;
using CydeBex.Graphics.Sprites;
using CydeBex.Game.Entities.Components;
using CydeBex.Graphics;

namespace CydeBex.Game.Entities.Statics
{
    public class TargetArea : Phantom.Core.Entity
    {
        float fadetimer;
        float timer;
        float radius;
        int frames;
        int targetScore;
        bool reached;

        float timerSpeed = 1f;
        public static int ActiveIndex;
        int index;
        public static TargetArea CurrentTargetArea;
        bool addedArrow;

        BoidEntityLayer entities;

        public TargetArea(Vector2 position, int index) : base(position)
        {
            targetScore = 1;
            this.InitiateCollision = false;
            this.Collidable = false;
            radius = 100;
            timer = 0;
            this.index = index;
            this.Orientation = PhantomUtils.NextFloat(PhantomGame.Randy) * 0.05f;
        }

        public override void OnAdd(Component parent)
        {
            base.OnAdd(parent);
            
        }

        public override void OnAncestryChanged()
        {
            base.OnAncestryChanged();
            // Update reads this layer with no null check, so the area must sit under a
            // BoidEntityLayer before it updates.
            entities = GetAncestor<BoidEntityLayer>();
        }

        public override void Update(float elapsed)
        {
            if(index == ActiveIndex)
            {
                CurrentTargetArea = this;
                if(addedArrow == false)
                {
                    addedArrow = true;
                    new OutOfViewArrow(this, Color.Green).AddSelfToHud();
                }
                timer += elapsed*timerSpeed;
                frames++;
                // Counting stops once reached is set; after that the else branch runs the fade on
                // every update.
                if (frames % 20 == 0 && reached == false)
                {
                    int count = 0;
                    for (int i = 0; i < entities.Sheep.Count; i++)
                    {
                        if ((entities.Sheep[i].Position - Position).LengthSquared() < radius * radius)
                            count++;
                    }
                    // With targetScore 1 this needs at least 2 sheep inside.
                    if (count > targetScore)
                    {
                        timerSpeed = 20f;
                        reached = true;
                        fadetimer = 4;
                    }
                    else
                    {
                        // Integer division: with targetScore 1, 0 sheep gives speed 1 and 1 sheep
                        // gives 10. The speed only affects the blink timer.
                        timerSpeed = MathHelper.Clamp((float)(10 * (count/targetScore)), 1, 10);
                    }
                }
                else if (fadetimer > 0)
                {
                    // The fade is decremented inside the test, and the handoff happens on the
                    // update where it reaches zero.
                    if ((fadetimer -= elapsed) <= 0)
                    {
                        ActiveIndex++;
                        CloneSheep();
                        Destroyed = true;
                    }
                }
            }
            base.Update(elapsed);
        }
        void CloneSheep()
        {
            var layer = GetAncestor<BoidEntityLayer>();
            List<Sheep> toadd = new List<Sheep>();
            for (int i = 0; i < layer.Sheep.Count; i++)
            {
                // Only sheep at least 16 units inside the edge are cloned: radius² - 256 = 9744,
                // about 98.7 units.
                if ((layer.Sheep[i].Position - Position).LengthSquared() < radius * radius - 16*16)
                {
                    // The clone copies Zombie and SecretWolf, and an original SecretWolf is
                    // switched to Revealed.
                    var s = new Sheep(layer.Sheep[i].Position + PhantomUtils.NextVector2(PhantomGame.Randy));
                    toadd.Add(s);
                    if(layer.Sheep[i].GetComponentByType<Zombie>() != null)
                        s.AddComponent(new Zombie());
                    if (layer.Sheep[i].GetComponentByType<SecretWolf>() != null)
                    {
                        s.AddComponent(new SecretWolf());
                        layer.Sheep[i].GetComponentByType<SecretWolf>().SetState(WolfState.Revealed);
                    }

                }
            }
            // Clones are added after the scan, so new sheep cannot enter the loop over
            // layer.Sheep.
            for (int i = 0; i < toadd.Count; i++)
            {
                layer.AddComponent(toadd[i]);
            }
        }
        public override void Render(RenderInfo info)
        {
            base.Render(info);
            if (index == ActiveIndex && info.Pass == 2)
            {
                Color target = Color.Green;
                // After 3 seconds of timer, the sprite is dark green for 0.3 of every 0.5.
                if (timer > 3 && timer % 0.5f < 0.3f)
                {
                    target = Color.DarkGreen;
                }
                else if (timer % 0.25f < 0.15f)
                    target = Color.Green;
                Goal.RenderFrame(info, 0, Position, Orientation, 0.375f, target);
            }
        }
    }
}

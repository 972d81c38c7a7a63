/*
 * Marks a spot where something lands after a delay and flings whatever is nearby. Update counts
 * the timer down. On the one update where it crosses zero, it launches the sheep, hunters and
 * players inside the radius, adds a Rock and shakes the camera. The zone removes itself half a
 * second later. On the renderer's last pass, Render grows a dark marker during the final 10
 * seconds and swoops a sprite in over the last 0.3 seconds. After impact it draws a widening,
 * fading splash.
 */
using System;
using Microsoft.Xna.Framework;
using CydeBex.Game.World;
using Phantom;
using Phantom.Graphics;
using Phantom.Misc;
using CydeBex.Graphics.Sprites;
using Phantom.Core;
using Phantom.Shapes;
using CydeBex.Graphics;
using Phantom.Utils;
using CydeBex.Game.Entities.Components;
using Phantom.Audio;

namespace CydeBex.Game.Entities.Statics
{
    public class DangerZone : Entity
    {
        private float timer;
        private float radius;
        private float orientation;
        private int frame;
        private bool playedFallSound;

        public DangerZone(Vector2 position, float time, float radius) : base(position)
        {
            this.timer = time;
            this.InitiateCollision = false;
            this.Collidable = false;
            this.radius = radius;
            this.orientation = PhantomUtils.NextFloat(PhantomGame.Randy) * (float)Math.PI * 2;
            this.frame = PhantomGame.Randy.Next(3);
        }
        public override void Update(float elapsed)
        {
            base.Update(elapsed);
            timer -= elapsed;
            // True only on the update where the timer goes from above zero to below it. For
            // example, timer 0.01 with elapsed 0.016 becomes -0.006, and -0.006 + 0.016 > 0.
            if (timer < 0 && timer + elapsed > 0)
            {
                KillSheep();
                GetAncestor<EntityLayer>().AddComponent(new Rock(Position, 0.5f, 1f));
                GetAncestor<PlayState>().Camera.HandleMessage(CameraMessages.Shake, new Vector2(2.7f, 2f));
            }
            // The half second before removal is the time the post-impact splash takes to play out.
            if (timer < -0.5f)
            {
                Destroyed = true;
            }
        }
        public override void Render(RenderInfo info)
        {
            base.Render(info);
            if (info.Pass == info.Renderer.Passes - 1)
            {
                if (timer < 0)
                {
                    // x runs from 0 at impact to 1 when the timer reaches -0.5; a timer of -0.25
                    // gives 0.5 before easing. For x between 0 and 1, x⁵ ≤ x³, so the Water layer
                    // stays visible longer than the Circle layer.
                    float x = timer * -2f;
                    x = TweenFunctions.SinoidOut(x);
                    float alpha = 1 - (x * x * x);
                    float trueAlpha = 1 - (x * x * x * x * x);
                    CydeBex.Graphics.Sprites.Circle.RenderFrame(info, 0, Position, new Vector2(radius * x * 4, radius * x * 4), 0f, PhantomUtils.ToColor(0xFFF39B), alpha, false);
                    CydeBex.Graphics.Sprites.Water.RenderFrame(info, 0, Position, new Vector2(radius * x * 4, radius * x * 4), 0f, PhantomUtils.ToColor(0xFFF39B), trueAlpha, false);
                }
                else if (timer < 10)
                {
                    // x rises from 0 with 10 seconds left to 1 at impact. The colour goes from
                    // fully transparent to halfway to black, and the scale goes from 0.1 to 0.5.
                    float x = (10f - timer) * 0.1f;
                    Color color = Color.Lerp(Color.Black, Color.Transparent, 1 - x * 0.5f);
                    // The spin advances here in Render, at 6 radians per second of frame time.
                    this.orientation += info.Elapsed * 6;
                    Landscape128.RenderFrame(info, frame * 2, Position, orientation, (0.2f + (x * x * 0.8f)) * 0.5f, color);
                    if(timer < 0.3f)
                    {
                        // The flag makes the sound play only once, even though this branch runs on
                        // every frame of the last 0.3 seconds.
                        if(playedFallSound == false)
                        {
                            playedFallSound = true;
                            Sound.Play("meteor-fall" + PhantomGame.Randy.Next(3), 0.2f);
                        }
                        var dif = (Position - info.Camera.Position) * 0.03f;
                        // x falls from 1 to 0. The sprite starts 2.4 times the camera-to-zone
                        // offset away from the zone and slides onto it. Its scale falls from
                        // (8·2+1)·0.5 = 8.5 to 2·0.5 = 1.
                        x = timer / 0.3f;
                        Circles.RenderFrame(info, 11, Position + (dif) * 80 * x, 0, ((x + 1) * (x + 1) * (x + 1) * 2 + x) * 0.75f, PhantomUtils.ToColor(0xFFF39B));
                        Landscape128.RenderFrame(info, frame * 2, Position + (dif) * 80 * x, orientation, ((x + 1) * (x + 1) * (x + 1) * 2 + x) * 0.5f,Color.White);
                        Landscape128.RenderFrame(info, frame * 2 + 1, Position + (dif) * 80 * x, orientation, ((x + 1) * (x + 1) * (x + 1) * 2 + x) * 0.5f, Color.White);
                    }
                }
            }
        }
        /// <summary>
        /// Each sheep, hunter or player strictly inside the radius gets velocity away from the
        /// centre, scaled by its distance, plus a Launched(30) component. At half the radius the
        /// push is 250. This needs PlayState and BoidEntityLayer ancestors.
        /// </summary>
        private void KillSheep()
        {
            GetAncestor<PlayState>().ParticleEffectExplosion(Position, Color.Black, 4f);
            var layer = GetAncestor<BoidEntityLayer>();
            for(int i = 0; i < layer.Sheep.Count; i++)
            {
                Vector2 dif = layer.Sheep[i].Position - Position;
                if (dif.LengthSquared() < radius * radius)
                {
                    layer.Sheep[i].Mover.Velocity += dif/radius * 500;
                    layer.Sheep[i].AddComponent(new Launched(30));
                }
            }
            for (int i = 0; i < layer.Hunters.Count; i++)
            {
                Vector2 dif = layer.Hunters[i].Position - Position;
                if (dif.LengthSquared() < radius * radius)
                {
                    layer.Hunters[i].Mover.Velocity += dif / radius * 500;
                    layer.Hunters[i].AddComponent(new Launched(30));
                }
            }
            for (int i = 0; i < layer.Players.Count; i++)
            {
                Vector2 dif = layer.Players[i].Position - Position;
                if (dif.LengthSquared() < radius * radius)
                {
                    layer.Players[i].Mover.Velocity += dif / radius * 500;
                    layer.Players[i].AddComponent(new Launched(30));
                }
            }
        }
    }

}

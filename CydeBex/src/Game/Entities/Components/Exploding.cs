/*
 * Drives a sheep's timed self-destruction and the knock-back it causes, and gives thrown creatures
 * a short ballistic hop. Exploding counts its timer down each Update. It picks the sheep's
 * overlay, stops the sheep once the timer runs out, and fires Explode halfway through the
 * explosion window. Explode then tests every other sheep, player and hunter in the BoidEntityLayer
 * against the blast radius. Entities close to the centre are pushed and also get a Launched
 * component. Launched fakes height through Z with a constant downward pull, and on landing either
 * bounces or ends the launch.
 */
using System;
using Phantom.Core;
using Phantom.Graphics;
using CydeBex.Graphics.Sprites;
using Phantom.Utils;
using Microsoft.Xna.Framework;
using Phantom.Audio;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Phantom.Misc;
using CydeBex.Game.World;
namespace CydeBex.Game.Entities.Components
{
    public class Exploding : Component
    {
        /// <summary>
        /// Seconds left before detonation; it keeps falling past zero, and the negative part
        /// measures how far the explosion has run.
        /// </summary>
        private float timer;
        /// <summary>
        /// Length of the explosion after the timer reaches zero: the blast is applied at half of it
        /// and the sheep is removed at the end.
        /// </summary>
        private float explodeTime = 0.3f;
        private Sheep sheep;
        /// <summary>
        /// Guards Explode so the blast is applied once even though the timer stays below the
        /// trigger on later frames.
        /// </summary>
        private bool exploded;
        private float radius;
        private GameState state;

        public Exploding( float time, float radius)
        {
            this.timer = time;
            this.radius = radius;
        }

        /// <summary>
        /// Only a Sheep may own this component, since Update and Explode reach through its Renderer
        /// and Mover; the GameState ancestor is cached here for the camera shake.
        /// </summary>
        public override void OnAdd(Component parent)
        {
            base.OnAdd(parent);
            this.sheep = parent as Sheep;
            if (sheep == null)
                throw new Exception("Exploder must be added to a Sheep!");
            
            this.state = sheep.GetAncestor<GameState>();
        }

        public override void Update(float elapsed)
        {
            base.Update(elapsed);
            this.timer -= elapsed;

            // The overlay above 3 seconds is Exploding and AlmostExploding from 3 down; Render
            // puts Exploding back whenever its state is not on top.
            if (timer > 3)
                this.sheep.Renderer.Overlay = SheepEffect.Exploding;
            else
                this.sheep.Renderer.Overlay = SheepEffect.AlmostExploding;

            // True only on the frame where the timer crosses zero (this frame at or below zero,
            // last frame above it), so the sound plays once.
            if (timer <= 0 && timer + elapsed > 0)
                Sound.Play("explosion" + PhantomGame.Randy.Next(2), -1, 0f);

            if (timer <= 0)
                this.sheep.Mover.Velocity *= 0f;

            // With explodeTime 0.3 the blast fires once the timer drops below -0.15, and the sheep
            // is destroyed below -0.3.
            if (timer < -explodeTime*0.5f && !exploded)
                Explode();
            if (timer < -explodeTime)
                this.sheep.Destroyed = true;
        }

        /// <summary>
        /// The ring is drawn only on render pass 6 and only after detonation.
        /// </summary>
        public override void Render(Phantom.Graphics.RenderInfo info)
        {
            base.Render(info);
            if (!info.IsTopState)
                this.sheep.Renderer.Overlay = SheepEffect.Exploding;

            if (timer < 0 && info.Pass == 6)
            {
                // Explosion progress from 0 at detonation to 1 at -explodeTime: a timer of -0.15
                // gives 0.5 before easing.
                float preps = timer / -explodeTime;
                preps = TweenFunctions.SinoidOut(preps);
                // Cubing the eased progress keeps the circle almost opaque early and fades it fast
                // near the end; the Water frame after it stays at full alpha.
                float alpha = 1 - preps * preps * preps;
                // The size grows to twice the radius at full progress, so the drawn ring reaches
                // the outer push distance used by CheckExplode.
                Circle.RenderFrame(info, 0, sheep.Position, new Vector2(radius * preps * 2f, radius * preps * 2f), 0f, PhantomUtils.ToColor(0xFD909B), alpha, false);
                Water.RenderFrame(info, 0, sheep.Position, new Vector2(radius * preps * 2f, radius * preps * 2f), 0f, PhantomUtils.ToColor(0xFFF251), 1f, false);
            }
        }

        void Explode()
        {
            // Pushes shockwaves outward from the sheep to every sheep except itself, every player
            // and every hunter, then shakes the camera and plays a second sound.
            this.GetAncestor<PlayState>().ParticleEffectExplosion(this.sheep.Position, Color.Black, 2);
            exploded = true;

            BoidEntityLayer layer = this.GetAncestor<BoidEntityLayer>();
            for (int i = 0; i < layer.Sheep.Count; i++)
            {
                if (layer.Sheep[i] != this.sheep)
                    CheckExplode(layer.Sheep[i]);
            }
            for (int i = 0; i < layer.Players.Count; i++)
            {
                CheckExplode(layer.Players[i]);
            }
            for (int i = 0; i < layer.Hunters.Count; i++)
            {
                CheckExplode(layer.Hunters[i]);
            }
            state.Camera.HandleMessage(CameraMessages.Shake, new Vector2(0.7f, 2f));
            Sound.Play("woesj" + PhantomGame.Randy.Next(3), -1, 0f);
        }

        void CheckExplode(Entity entity)
        {
            Vector2 dist = entity.Position - this.sheep.Position;
            // Inside radius times the square root of one half (about 0.71 of the radius) an entity
            // is pushed and launched, and out to the full radius it is only pushed. With radius
            // 100, an entity 60 away is launched and one 90 away is only shoved.
            if (dist.LengthSquared() < radius * radius * 0.5f)
            {
                // The push points away from the exploding sheep, with a speed of 200 plus 300
                // times a random float.
                entity.Mover.Velocity += PhantomUtils.Normalized(dist) * (200 + (PhantomUtils.NextFloat(PhantomGame.Randy) * 300));
                entity.AddComponent(new Launched(30));
            }
            else if (dist.LengthSquared() < radius * radius)
            {
                entity.Mover.Velocity += PhantomUtils.Normalized(dist) * (200 + (PhantomUtils.NextFloat(PhantomGame.Randy) * 300));
            }
        }

    }

    /// <summary>
    /// Fakes a toss into the air for a sheep, hunter or player by raising and lowering Z while the
    /// entity spins, then grounds, destroys or stuns it on landing.
    /// </summary>
    public class Launched : EntityComponent
    {
        Sheep sheep;
        Hunter hunter;
        Player player;
        float velocity;
        float timeSinceLaunch;
        float soundStart;
        int bounce;

        public Launched(float velocity)
        {
            // Scales the launch speed by 0.5 plus a random float, so a random value of 0.5 keeps
            // the given 30.
            this.velocity = velocity * (0.5f + PhantomUtils.NextFloat(PhantomGame.Randy));
        }

        /// <summary>
        /// Each cast that succeeds has its entity made non-collidable, given heavy damping and
        /// stripped of Boid steering while it is in the air.
        /// </summary>
        public override void OnAdd(Component parent)
        {
            base.OnAdd(parent);
            sheep = parent as Sheep;
            hunter = parent as Hunter;
            player = parent as Player;
            if (sheep != null)
            {
                this.sheep.Collidable = false;
                this.sheep.Mover.Damping = 0.8f;
                this.sheep.RemoveAllComponentsByType<Boids.Boid>();
            }
            if (hunter != null)
            {
                this.hunter.Collidable = false;
                this.hunter.Mover.Damping = 0.8f;
                this.hunter.RemoveAllComponentsByType<Boids.Boid>();
            }
            if (player != null)
            {
                this.player.Collidable = false;
                this.player.Mover.Damping = 0.8f;
                this.player.RemoveAllComponentsByType<Boids.Boid>();
            }
            soundStart = PhantomUtils.NextFloat(PhantomGame.Randy) * 0.2f;
            // Number of allowed bounces minus the one it is tested against. With Randy.Next(3)
            // giving 0 to 2, this is -1, 0 or 1, and only 1 yields a bounce before the final
            // landing.
            bounce = PhantomGame.Randy.Next(3) - 1;
        }

        /// <summary>
        /// Puts the entity back on the ground and restores collision and light damping; the Boid
        /// components removed in OnAdd are not added back here.
        /// </summary>
        public override void OnRemove()
        {
            if (sheep != null)
            {
                this.sheep.Z = 0;
                this.sheep.Collidable = true;
                this.sheep.Mover.Damping = 0.01f;
            }
            if (player != null)
            {
                this.player.Z = 0;
                this.player.Collidable = true;
                this.player.Mover.Damping = 0.01f;
            }
            if (hunter != null)
            {
                this.hunter.Z = 0;
                this.hunter.Collidable = true;
                this.hunter.Mover.Damping = 0.01f;
            }
            base.OnRemove();
        }

        public override void Update(float elapsed)
        {
            base.Update(elapsed);
            
            if (sheep != null)
            {
                // Z rises at the current vertical speed, which drops by 80 per second. A launch
                // speed of 30 peaks after 0.375 s at about 5.6 and lands after about 0.75 s.
                this.sheep.Z += velocity * elapsed;
                this.sheep.Orientation += elapsed * 8;
                velocity -= 80 * elapsed;
                if (this.sheep.Z <= 0)
                {
                    // With bounce 1 the first landing clamps Z, reverses the speed at half
                    // strength and decrements to 0; the next landing then fails this test and
                    // destroys the sheep.
                    if (this.bounce > 0)
                    {
                        this.sheep.Z = 0;
                        velocity *= -0.5f;
                    }
                    Sound.Play("baf" + PhantomGame.Randy.Next(5), -1, 0f);
                    GetAncestor<PlayState>().ParticleEffectLand(Entity.Position, Color.White);
                    // Post-decrement: the comparison uses the count from before this landing.
                    if (this.bounce-- <= 0)
                    {
                        this.sheep.Destroyed = true;
                    }
                }
            }
            if (hunter != null)
            {
                this.hunter.Z += velocity * elapsed;
                this.hunter.Orientation += elapsed * 8;
                velocity -= 80 * elapsed;
                if (this.hunter.Z <= 0)
                {
                    if (this.bounce > 0)
                    {
                        this.hunter.Z = 0;
                        velocity *= -0.5f;
                    }
                    Sound.Play("baf" + PhantomGame.Randy.Next(5), -1, 0f);
                    GetAncestor<PlayState>().ParticleEffectLand(Entity.Position, Color.DarkGray);
                    if (this.bounce-- <= 0)
                    {
                        this.hunter.Destroyed = true;
                    }
                }
            }
            if (player != null)
            {
                this.player.Z += velocity * elapsed;
                this.player.Orientation += elapsed * 8;
                velocity -= 80 * elapsed;
                if (this.player.Z <= 0)
                {
                    if (this.bounce > 0)
                    {
                        this.player.Z = 0;
                        velocity *= -0.5f;
                    }
                    Sound.Play("baf" + PhantomGame.Randy.Next(5), -1, 0f);
                    GetAncestor<PlayState>().ParticleEffectLand(Entity.Position, player.PlayerColor);
                    // A player ends its launch by being stunned and removing only this component,
                    // not the player entity.
                    if (this.bounce-- <= 0)
                    {
                        this.player.Stunned = 2;
                        this.Destroyed = true;
                    }
                }
            }
            this.timeSinceLaunch += elapsed;
        }

    }
}

/*
 * A tree built from ten randomly sized and coloured branch discs that sway over time, with its own
 * leaf particle emitter. On pass 4, Render draws a pale backdrop disc for each branch. On passes
 * 6–8 it draws the branches whose integer Z matches the pass, each shifted away from the camera by
 * more for higher layers. Shake counts a hit and restarts a wobble, which Update decays. Once
 * three or more hits have landed, the tree is destroyed when the wobble ends.
 */
using CydeBex.Game.World;
using CydeBex.Graphics.Particles;
using Microsoft.Xna.Framework;
using Phantom;
using Phantom.Core;
using Phantom.Graphics;
using Phantom.Misc;
using System;
using System.Collections.Generic;
using System.Linq;
using CydeBex.Graphics.Sprites;
using CydeBex.Graphics;

namespace CydeBex.Game.Entities.Statics
{
    public class Tree : Entity
    {
        float radius, height;
        int chops;
        float shake;
        Vector2 shakeDirection;
        float timer;
        List<Branch> branches;
        public Tree(Vector2 position) : base(position)
        {
            InitiateCollision = false;
            this.UpdateBehaviour = Phantom.Core.Entity.UpdateBehaviours.Never;
            radius = 10 + (PhantomUtils.NextFloat(PhantomGame.Randy) * 10);
            height = 2 + (PhantomUtils.NextFloat(PhantomGame.Randy) * 2);
            AddComponent(new Phantom.Shapes.Circle(radius));
            branches = new List<Branch>();
            for (int i = 0; i < 10; i++)
            {
                // Z is i·0.25 plus a small jitter. (int)Z puts branches 0–3 on layer 0, 4–7 on
                // layer 1 and 8–9 on layer 2, so passes 6, 7 and 8 draw 4, 4 and 2 branches.
                branches.Add(new Branch(i * 0.25f + PhantomUtils.NextFloat(PhantomGame.Randy) * 0.08f));
            }
            // A random phase so neighbouring trees do not sway in step.
            timer = PhantomUtils.NextFloat(PhantomGame.Randy) * 1000;
            // The particle system for Tree must already be registered in PlayState.ParticleSystems
            // before a tree is built.
            CydeBex.Graphics.Particles.ParticleSystem ps = CydeBex.Game.World.PlayState.ParticleSystems[typeof(Tree)];
            AddComponent(new ParticleRenderer(ps, 7));
            AddComponent(new CydeBex.Graphics.Particles.Emitters.LeafEmitter(ps, this));
        }

        public override void Update(float elapsed)
        {
            base.Update(elapsed);
            if (shake > 0)
            {
                // Decays 2 per second, so a shake of 1 lasts half a second; Math.Min stops it
                // going below zero.
                shake -= Math.Min(shake, elapsed * 2);
                if (shake <= 0 && chops >= 3)
                    Destroyed = true;
            }
        }
        public override void Render(RenderInfo info)
        {
            base.Render(info);
            if(info.Pass == 4)
            {
                // The sway timer advances only on pass 4, once per rendered frame.
                timer += info.Elapsed;
                var bg = PhantomUtils.ToColor(0xB3AD9B);
                for(int i = 0; i < branches.Count; i++)
                {
                    var pos = Position + (branches[i].Z + 1) * new Vector2(5, 7) * 1.2f;
                    pos += branches[i].Offset;
                    // Two cosines per axis give a sway of up to 5 units, with each branch's phase
                    // set by its Z.
                    pos += new Vector2((float)Math.Cos(timer + branches[i].Z * 40) * 3 + (float)Math.Cos(timer + branches[i].Z * -70 + 10) * 2,
                        (float)Math.Cos(timer + branches[i].Z * 30 + 2) * 3 + (float)Math.Cos(timer + branches[i].Z * 60 - 10) * 2);
                    CydeBex.Graphics.Sprites.Circle.RenderFrame(info, 0, pos, new Vector2(branches[i].Radius, branches[i].Radius) * 1.1f, 0,bg);
                }
            }

            if(info.Pass >= 6 && info.Pass < 9)
            {
                var pos = Position;
                // Parallax offset: 1% of the distance from the camera, later scaled by (layer +
                // 0.2)·8·(Z+1). Layer 0 moves least.
                var dif = ((Position - info.Camera.Position) * 0.01f);
                var j = info.Pass - 6;
                var index = (info.Pass - 6) * 0.1f;
                if(shake > 0)
                {
                    // sin(shake·π) goes 0 → 1 → 0 as the shake decays, and the amplitude
                    // 5·(layer+1) makes upper layers swing more.
                    pos += shakeDirection * (float)Math.Sin(shake * Math.PI) * 5f * (index + 1);
                }
                for (int i = 0; i < branches.Count; i++)
                {
                    if(j == (int)branches[i].Z)
                    {
                        var pos2 = pos + (index + 0.2f) * (dif) * 8 * (branches[i].Z + 1);
                        pos2 += new Vector2((float)Math.Cos(timer + branches[i].Z * 40) * 3 + (float)Math.Cos(timer + branches[i].Z * -70 + 10) * 2,
                            (float)Math.Cos(timer + branches[i].Z * 30 + 2) * 3 + (float)Math.Cos(timer + branches[i].Z * 60 - 10) * 2);
                        pos2 += branches[i].Offset;

                        CydeBex.Graphics.Sprites.Circle.RenderFrame(info, 0, pos2, new Vector2(branches[i].Radius, branches[i].Radius) * 1f, 0, branches[i].Color);
                    }
                }
            }
        }
        internal void Shake(Vector2 dir)
        {
            chops++;
            shake = 1f;
            shakeDirection = dir;
        }
        private struct Branch
        {
            public Color Color;
            public Vector2 Offset;
            public float Z;
            public float Radius;
            public Branch(float z)
            {
                Z = z;
                // The blend amount is Z·0.25 + 0.125 with ±0.1 jitter: about 0.125 at Z 0 and
                // 0.625 at Z 2, so upper layers lean toward the second colour.
                Color = Color.Lerp(PhantomUtils.ToColor(0x7FB46E), PhantomUtils.ToColor(0xD4E49F), z * 0.25f + 0.125f + (PhantomUtils.NextFloat(PhantomGame.Randy) - PhantomUtils.NextFloat(PhantomGame.Randy)) * 0.1f);
                float l = (PhantomUtils.NextFloat(PhantomGame.Randy) + PhantomUtils.NextFloat(PhantomGame.Randy)) * 10 + (float)Math.Sin(Z) * 20;
                Offset = PhantomUtils.NextVector2(PhantomGame.Randy) * l * 0.8f;
                // sin(Z/3·π) peaks at Z 1.5, so middle-layer branches are the largest; the whole
                // radius is then scaled by 0.8.
                Radius = (PhantomUtils.NextFloat(PhantomGame.Randy) + PhantomUtils.NextFloat(PhantomGame.Randy)) * 10 + ((float)Math.Sin(Z / 3f * MathHelper.Pi) * 80) + 10;
                Radius *= 0.8f;
            }
        }
    }
}

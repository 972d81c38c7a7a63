/*
 * Sheds leaf particles around a tree, each with a fixed drift plus jitter and one of four greens,
 * fading and shrinking over time. The constructor sets a low rate and a random starting timer, so
 * trees built together do not emit in step.
 */
using System;
using Phantom.Core;
using Microsoft.Xna.Framework;
using Phantom.Misc;
using CydeBex.Game.Entities.Statics;

namespace CydeBex.Graphics.Particles.Emitters
{
	public class LeafEmitter : ParticleEmitter
	{
		public static readonly Color[] Greens = new Color[]{
			PhantomUtils.ToColor(0xD4E59C),
			PhantomUtils.ToColor(0xBEDF8B),
			PhantomUtils.ToColor(0xB4CF8D),
			PhantomUtils.ToColor(0x7DB56B),
		};

        private Tree tree;

        public LeafEmitter(ParticleSystem system, Tree tree)
			: base(system)
        {
            this.tree = tree;
            Rate = 0.1f;
            this.timer = PhantomUtils.NextFloat(ParticleSystem.Random) * 1f;
        }

		public override void Initialize(ParticleSystem.Particle particle)
		{
			particle.Life = 5f;
            // Summing two random offsets, each scaled by 0.75 of the tree's rough radius, scatters
            // spawn points around the tree's centre.
            particle.Position = tree.Position 
                + PhantomUtils.NextVector2(ParticleSystem.Random) * tree.Shape.RoughRadius * 0.75f 
                + PhantomUtils.NextVector2(ParticleSystem.Random) * tree.Shape.RoughRadius * 0.75f;
			particle.Velocity = new Vector2(10,5) + PhantomUtils.NextVector2(ParticleSystem.Random) * 5f;
            particle.Color = Greens[ParticleSystem.Random.Next(Greens.Length)];
			particle.Scale = 0.1f;
            particle.Alpha = 0.6f;
		}

		public override void Integrate(float elapsed, ParticleSystem.Particle particle)
		{
            // Alpha stays at the 0.6 cap while Life is at least 4.8 and reaches 0 at Life 0; Life
            // 2 gives 0.25.
            particle.Alpha = MathHelper.Clamp(particle.Life / 8f, 0f, 0.6f);
            // Raising 0.9 to elapsed makes the shrink independent of frame rate: a total elapsed
            // of 1 multiplies scale by 0.9.
            particle.Scale *= (float)Math.Pow(0.9f, elapsed);
        }
    }
}

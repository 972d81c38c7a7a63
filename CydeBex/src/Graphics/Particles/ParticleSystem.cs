using System;
using Phantom.Core;
using Phantom.Graphics;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace CydeBex.Graphics.Particles
{
	/// <summary>
	/// A fixed pool of particles drawn with one texture; emitting into a full pool reuses the
	/// oldest particle. Particles age and move here, and their emitter may change them further.
	/// Several renderers can share one system: the first of them to render in a frame draws it.
	/// </summary>
	public class ParticleSystem : Component
	{
		public static Random Random = new Random();

		public class Particle
		{
			public float Life;
			public Vector2 Position;
			public Vector2 Velocity;
			public float Scale;
			public float Alpha;
			public Color Color;
			public ParticleEmitter Emitter;
		}

		private Texture2D texture;
		private Vector2 origin;
		private Color color;
		private Particle[] particles;
		private int next;
		private int passes;
		private ParticleRenderer drawnBy;

		public ParticleSystem(Texture2D texture, Color color, int capacity)
		{
			this.texture = texture;
			this.color = color;
			this.origin = new Vector2(texture.Width * 0.5f, texture.Height * 0.5f);
			particles = new Particle[capacity];
			for (int i = 0; i < capacity; i++)
				particles[i] = new Particle();
		}

		public Particle Emit(ParticleEmitter emitter, float life)
		{
			Particle particle = particles[next];
			next = (next + 1) % particles.Length;
			particle.Emitter = emitter;
			particle.Life = life;
			particle.Position = Vector2.Zero;
			particle.Velocity = Vector2.Zero;
			particle.Scale = 1;
			particle.Alpha = 1;
			particle.Color = color;
			return particle;
		}

		public int CreatePass(ParticleRenderer renderer)
		{
			return passes++;
		}

		public bool RenderPass(ParticleRenderer renderer, RenderInfo info)
		{
			if (drawnBy == null)
				drawnBy = renderer;
			if (drawnBy != renderer)
				return false;

			for (int i = 0; i < particles.Length; i++)
			{
				Particle particle = particles[i];
				if (particle.Life > 0)
					info.Batch.Draw(texture, particle.Position, null, particle.Color * particle.Alpha, 0, origin, particle.Scale, SpriteEffects.None, 0);
			}
			return true;
		}

		public override void Update(float elapsed)
		{
			drawnBy = null;
			for (int i = 0; i < particles.Length; i++)
			{
				Particle particle = particles[i];
				if (particle.Life > 0)
				{
					particle.Life -= elapsed;
					particle.Position += particle.Velocity * elapsed;
					particle.Emitter.Integrate(elapsed, particle);
				}
			}
			base.Update(elapsed);
		}
	}
}

/*
 * Spawns particles at the mouse cursor with random velocity, then fades them out while they grow.
 */
using System;
using Phantom.Core;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using Phantom.Misc;

namespace CydeBex.Graphics.Particles.Emitters
{
	public class ExampleEmitter : ParticleEmitter
	{
		public ExampleEmitter(ParticleSystem system)
			: base(system)
		{
		}

		/// <summary>
		/// Replaces the Life the base emitter passed to Emit with 1.5, the same divisor Integrate
		/// uses.
		/// </summary>
		public override void Initialize(ParticleSystem.Particle particle)
		{
			particle.Life = 1.5f;
			particle.Position = new Vector2(Mouse.GetState().X, Mouse.GetState().Y);
			particle.Velocity = ParticleSystem.Random.NextVector2() * 20;
			particle.Scale = 0.1f;
		}

		public override void Integrate(float elapsed, ParticleSystem.Particle particle)
		{
			// At Life 1.5 alpha is 1 and scale 0; at Life 0.75 both are 0.5.
			particle.Alpha = particle.Life / 1.5f;
			particle.Scale = 1f - particle.Life / 1.5f;
		}
	}
}

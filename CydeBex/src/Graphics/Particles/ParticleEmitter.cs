/*
 * Base emitter that turns elapsed time times Rate into emitted particles, sets each one up through
 * Initialize, and leaves Integrate as a hook for subclasses.
 */
using Phantom.Core;
using Microsoft.Xna.Framework;
using Phantom.Misc;

namespace CydeBex.Graphics.Particles
{
	public class ParticleEmitter : Component
	{
		public float Rate;
		public float Life;
		protected float timer;

		public ParticleSystem System { get; protected set; }

		public ParticleEmitter(ParticleSystem system)
		{
			this.System = system;
			this.Rate = 30;
			this.Life = 1;
		}

		public virtual void Initialize(ParticleSystem.Particle particle)
		{
		}

		public virtual void Integrate(float elapsed, ParticleSystem.Particle particle)
		{
		}

		public override void Update(float elapsed)
		{
			timer += elapsed * Rate;
			// At most one particle per update: Rate 30 with elapsed 0.05 adds 1.5, emits once and
			// carries 0.5 forward.
			if(timer > 1f)
			{
				var particle = System.Emit(this, Life);
				Initialize(particle);
				timer -= 1;
			}
			

			base.Update(elapsed);
		}
	}
}

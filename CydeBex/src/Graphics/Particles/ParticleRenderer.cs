/*
 * Draws a ParticleSystem, taking a pass index from the system when constructed.
 */
using Phantom.Core;
using Phantom.Graphics;

namespace CydeBex.Graphics.Particles
{
	public class ParticleRenderer : Component
	{
		public ParticleSystem System { get; protected set; }
		public int Pass { get; protected set; }
		private int renderPass;
		
		public ParticleRenderer(ParticleSystem system, int renderPass = 0)
		{
			System = system;
			Pass = system.CreatePass(this);
			this.renderPass = renderPass;
		}

		public override void Render(RenderInfo info)
		{
			// Renders only when the frame's pass matches the chosen render pass and the system's
			// RenderPass returns true.
			if (info.Pass == renderPass && System.RenderPass(this, info))
				base.Render(info);
		}
	}
}

/*
 * A ground tile that is never updated and is drawn across three passes. Pass 0 always draws the
 * 57×57 base square. The constructor randomly picks one of two looks. About one tile in five gets
 * a tinted rectangle on pass 1. The rest may get a sprite frame at a random offset and angle on
 * pass 2.
 */
using CydeBex.Game.World;
using CydeBex.Graphics.Particles;
using Microsoft.Xna.Framework;
using Phantom;
using Phantom.Core;
using Phantom.Graphics;
using Phantom.Misc;
using CydeBex.Graphics.Sprites;
using CydeBex.Graphics;

namespace CydeBex.Game.Entities.Statics
{
    public class Grass : Entity
    {
        Color baseColor = PhantomUtils.ToColor(0xDFD8C1);
        Color decoration;
        Vector2 decorationSize;
        int decorationFrame;
        bool decorated;
        float decorationOrientation;
        public Grass(Vector2 position) : base(position)
        {
            InitiateCollision = false;
            Collidable = false;
            // Never updated: every visual choice is fixed in the constructor.
            this.UpdateBehaviour = Phantom.Core.Entity.UpdateBehaviours.Never;
            if (PhantomUtils.NextFloat(PhantomGame.Randy) < 0.2f)
            {
                this.decoration = PhantomUtils.ToColor(PhantomUtils.Choice(new int[] { 0xEECFC5, 0xDED0C1, 0xEBC7B8, 0xE7DBB9 }));
                // Each side is 2 plus two random floats, times 50.
                this.decorationSize = new Vector2((2 + PhantomUtils.NextFloat(PhantomGame.Randy) + PhantomUtils.NextFloat(PhantomGame.Randy)) * 50, (2 + PhantomUtils.NextFloat(PhantomGame.Randy) + PhantomUtils.NextFloat(PhantomGame.Randy)) * 50);
                this.decorated = true;
            }
            else
            {
                // In this branch decorationSize is used as a position offset from the tile centre,
                // not as a size.
                this.decorationSize = PhantomUtils.NextVector2(PhantomGame.Randy) * PhantomUtils.NextFloat(PhantomGame.Randy) * 40;
                // The frame is 36 to 115. Only frames below 48 are drawn in Render, so 12 of the
                // 80 possible values show a sprite.
                this.decorationFrame = PhantomGame.Randy.Next(80) + 3 * 12;
                this.decorationOrientation = PhantomUtils.NextFloat(PhantomGame.Randy) * MathHelper.TwoPi;
            }
        }
        public override void Render(RenderInfo info)
        {
            base.Render(info);
            if (info.Pass == 0)
            {
                Rect.RenderFrame(info, 0, Position, new Vector2(57,57), 0, baseColor );
            }
            if (info.Pass == 1)
            {
                if (decorated)
                    Rect.RenderFrame(info, 0, Position, decorationSize, 0, decoration);
            }
            if(info.Pass == 2)
            {
                if (!decorated && decorationFrame < 48)
                    Landscape64.RenderFrame(info, decorationFrame, this.Position + decorationSize, decorationOrientation, 1f, Color.White);
            }
        }
    }
}

/*
 * Draws a sheep as three sprite frames (body, head and tail) whose variants are picked at random
 * for each instance. It animates their angles, scale and tint from the parent Sheep's motion and
 * from its Overlay effect. It also groups touching grounded sheep under one shared coloured
 * circle. Update eases the smoothed state once per frame, AfterCollisionWith links another sheep's
 * renderer to this one as a follower, and Render draws according to the render pass, with separate
 * paths for airborne (Z > 0) and grounded sheep. A group link is held on both sides, the leader's
 * MergedWithMe and each follower's MergedWith, and every place that breaks a link clears both
 * sides together.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Phantom;
using Phantom.Graphics;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Phantom.Misc;
using CydeBex.Graphics.Sprites;
using Phantom.Physics;
using CydeBex.Game.Entities.Boids;
using Phantom.Core;
namespace CydeBex.Game.Entities.Components
{
    public class SheepRenderer : Component
    {
        Sheep sheep;
        public Color Color = Color.White;
        public Color HeadColor = Color.White;
        /// <summary>
        /// Eases toward 1 by 5% per frame, and the circle is only drawn once it is above 0.05, so a
        /// new circle fades in.
        /// </summary>
        float circleAlpha;
        Vector2 circlePosition;
        float circleSize = 20;
        Color circleColor = Color.Red;
        /// <summary>
        /// Body variant: the body is sprite frame 1 + body * 3 in Creatures, and head selects
        /// frames head * 3 for the head and 2 + head * 3 for the tail.
        /// </summary>
        int body;
        float distance;
        float width1;
        float width2;
        int head;
        /// <summary>
        /// Base drop-shadow offset, scaled further by height or walk bob in Render.
        /// </summary>
        Vector2 shadowDistance;
        public SheepEffect Overlay;

        /// <summary>
        /// Whole-sheep size factor, also multiplied into head and tail offsets; Exploding and
        /// AlmostExploding overwrite it with pulses.
        /// </summary>
        float scale;
        float bodyScale;
        /// <summary>
        /// Followers led by this renderer, capped at four by AfterCollisionWith; MergedWith is null
        /// for a leader or a lone sheep.
        /// </summary>
        List<SheepRenderer> MergedWithMe;
        SheepRenderer MergedWith;

        public SheepRenderer()
        {
            MergedWithMe = new List<SheepRenderer>();

            body = PhantomGame.Randy.Next(5);
            head = PhantomGame.Randy.Next(5);
            scale = 0.8f + PhantomUtils.NextFloat(PhantomGame.Randy) * 0.2f;
            bodyScale = 1;

            // Body variants 1, 3 and 4 are longer, so bodyScale pushes the head and tail further
            // out (up to 1.3x); variants 0 and 2 keep 1.
            if (body == 1)
            {
                bodyScale = 1.1f;
            }

            if (body == 3)
            {
                bodyScale = 1.2f;
            }

            if (body == 4)
            {
                bodyScale = 1.3f;
            }

            // A random starting phase keeps the pulsing overlays of different sheep out of step.
            timer = PhantomUtils.NextFloat(PhantomGame.Randy) * 1000;
        }
        public override void OnAdd(Component parent)
        {
            base.OnAdd(parent);
            
            // The parent must be a Sheep; otherwise sheep is null and Update and Render would
            // throw on their first access.
            sheep = parent as Sheep;

            // Subtracting two random draws centres the value, giving distance about 6 ± 2 and
            // widths about 10 ± 1.
            this.distance = 6 + 2 * (PhantomUtils.NextFloat(PhantomGame.Randy) - PhantomUtils.NextFloat(PhantomGame.Randy));
            this.width1 = 10 + 1 * (PhantomUtils.NextFloat(PhantomGame.Randy) - PhantomUtils.NextFloat(PhantomGame.Randy));
            this.width2 = 10 + 1 * (PhantomUtils.NextFloat(PhantomGame.Randy) - PhantomUtils.NextFloat(PhantomGame.Randy));
            this.shadowDistance = new Vector2(5, 7);

            circleColor = PhantomUtils.ToColor(PhantomUtils.Choice(new int[] { 0xfce8d1, 0xfcd1b7, 0xfbc8d8, 0xfebeb6 }));

            // Seeds the eased values from the current pose so the first frames don't sweep in from
            // zero.
            circlePosition = sheep.Position;
            orientation = sheep.Orientation;
        }

        float orientation;
        float headOrientation;
        float tailOrientation;

        float wiggle;
        float wiggleSpeed;

        float walkCycle;

        float timer;

        public override void Update(float elapsed)
        {
            base.Update(elapsed);

            // Walk phase advances with speed, e.g. speed 50 and elapsed 0.02 adds 0.1; Render
            // turns it into a bob.
            walkCycle += Math.Max(0, sheep.Mover.Velocity.Length()) * elapsed * 0.1f;

            // Only a leader or a lone sheep computes the group circle; a follower just eases its
            // own circle toward itself.
            if (MergedWith == null)
            {
                Vector2 sumPos = sheep.Position;
                int count = 1;

                // Iterates backwards so RemoveAt doesn't skip entries; a member removed this frame
                // still counts in this frame's average.
                for (int i = MergedWithMe.Count - 1; i >= 0; i--)
                {
                    count++;
                    sumPos += MergedWithMe[i].sheep.Position;
                    // A follower leaves when destroyed, airborne, or more than 60 units from the
                    // leader, and both sides of the link are cleared.
                    if (MergedWithMe[i].sheep.Destroyed || MergedWithMe[i].sheep.Z > 0 || (MergedWithMe[i].sheep.Position - this.sheep.Position).LengthSquared() > 60 * 60) 
                    {
                        MergedWithMe[i].MergedWith = null;
                        MergedWithMe.RemoveAt(i);
                    }
                }

                sumPos /= count;

                // Moves 20% of the way to the group's mean position each frame.
                circlePosition = circlePosition * 0.8f + sumPos * 0.2f;
                // Target size is 10 * (2 + 1.3 * followers): 20 alone, 72 with four followers,
                // approached at 5% per frame.
                circleSize = circleSize * 0.95f + 0.05f * (2 + MergedWithMe.Count * 1.3f) * 10;
                circleAlpha = circleAlpha * 0.95f + 0.05f;
            }
            else
            {
                circlePosition = circlePosition * 0.8f + sheep.Position * 0.2f;
                circleAlpha = circleAlpha * 0.95f + 0.05f;
            }


            // The body turns 5% of the remaining angle gap per frame; the head leads by three
            // times the gap, clamped to ±0.05 rad.
            orientation += PhantomUtils.AngleDifference(orientation, sheep.Orientation) * 0.05f;
            headOrientation = orientation + MathHelper.Clamp(PhantomUtils.AngleDifference(orientation, sheep.Orientation) * 3, -0.05f, 0.05f);
            tailOrientation = orientation;

            // The tail only wags during the last second of the wiggle countdown, swinging ±0.6
            // rad.
            if (wiggle < 1)
            {
                tailOrientation += (float)(Math.Cos(wiggle * wiggleSpeed)) * 0.6f;
            }

            wiggle -= elapsed;
            // When the countdown runs out, the next wag is scheduled 5–15 s later with a new speed
            // of 30–50.
            if (wiggle < 0)
            {
                wiggle = 5 + PhantomUtils.NextFloat(PhantomGame.Randy) * 10;
                wiggleSpeed = 30 + PhantomUtils.NextFloat(PhantomGame.Randy) * 20;
            }

            // up drifts toward -1 below speed 20 and toward +1 above speed 30, and holds between
            // them; Render uses it to shift the head's shadow.
            if (sheep.Mover.Velocity.LengthSquared() < 20f * 20f)
            {
                up = up * 0.9f - 0.1f;
            }

            if (sheep.Mover.Velocity.LengthSquared() > 30 * 30)
            {
                up = up * 0.9f + 0.1f;
            }

            timer += elapsed;

            // Overlay branches are separate ifs run in order. Exploding pulses scale around 1,
            // cuts a long wag countdown to 0.5 s, and flickers the body toward red; Math.Max stops
            // the lerp amount from going negative.
            if (Overlay == SheepEffect.Exploding)
            {
                scale = 1 + 0.08f * (float)(Math.Cos(timer * 6)) + 0.05f * (float)(Math.Cos(timer * 12));
                if (wiggle > 1)
                {
                    wiggle = 0.5f;
                }
                Color = Color.Lerp(Color.White, Color.Red, Math.Max(0, 0.14f * (float)(Math.Cos(timer * 6)) + 0.025f * (float)(Math.Cos(timer * 12))));
                HeadColor = Color.Lerp(PhantomUtils.ToColor(0xffffff), Color.Red, 0.2f);
            }

            // AlmostExploding uses a larger, faster pulse around 1.2 and jitters the head by up to
            // ±0.2 rad.
            if (Overlay == SheepEffect.AlmostExploding)
            {
                scale = 1.2f + 0.1f * (float)(Math.Cos(timer * 12)) + 0.01f * (float)(Math.Cos(timer * 20));
                if (wiggle > 0.5f)
                {
                    wiggle = 0.5f;
                }
                Color = Color.Lerp(Color.White, Color.Red, Math.Max(0, 0.05f + 0.04f * (float)(Math.Cos(timer * 6)) + 0.05f * (float)(Math.Cos(timer * 12))));
                headOrientation += PhantomUtils.NextFloat(PhantomGame.Randy) * 0.4f - 0.2f;

                // This moves the real entity, not just the sprite, by a random nudge every frame.
                sheep.Position += PhantomUtils.NextVector2(PhantomGame.Randy) * 1;

                HeadColor = Color.Lerp(PhantomUtils.ToColor(0xffffff), Color.Red, 0.4f);
            }

            if (Overlay == SheepEffect.None)
            {
                Color = Color.White;
            }

            if (Overlay == SheepEffect.Black)
            {
                Color = PhantomUtils.ToColor(0x878787);
            }

            // Wolf replaces the wag and head lead computed above with steady oscillations.
            if (Overlay == SheepEffect.Wolf)
            {
                Color = Color.White;
                tailOrientation = orientation + (float)(Math.Cos(timer * 8)) * 0.3f;
                headOrientation = orientation + (float)(Math.Cos(timer * 3)) * 0.3f;
            }

            if (Overlay == SheepEffect.Zombie)
            {
                Color = PhantomUtils.ToColor(0xe8efc9);
                HeadColor = Color.Lerp(PhantomUtils.ToColor(0xe8efc9), Color.Black, 0.2f);

                // Jitters only during the first half second of each 16-second stretch of timer.
                if (timer % 16f < 0.5f)
                {
                    sheep.Position += PhantomUtils.NextVector2(PhantomGame.Randy) * 1;
                }
            }
        }

        public override void AfterCollisionWith(Entity other, CollisionData collision)
        {
            base.AfterCollisionWith(other, collision);

            Sheep theSheepImLookingFor = other as Sheep;

            // Links only if neither sheep already follows someone and this leader has fewer than
            // four followers, so a follower cannot take followers of its own.
            if (theSheepImLookingFor != null && MergedWith == null && theSheepImLookingFor.Renderer.MergedWith == null && MergedWithMe.Count < 4)
            {
                theSheepImLookingFor.Renderer.MergedWith = this;
                this.MergedWithMe.Add(theSheepImLookingFor.Renderer);
            }
        }

        float up = 1;

        public override void Render(RenderInfo info)
        {
            base.Render(info);

            // Going airborne drops this sheep from its group so the leader stops averaging it.
            if (sheep.Z > 0)
            {
                if (MergedWith != null)
                {
                    MergedWith.MergedWithMe.Remove(this);
                    MergedWith = null;
                }
                // z grows with height, e.g. Z = 30 gives 2: the shadow shrinks by 1/z and the
                // sprite grows by z.
                float z = 1 + sheep.Z / 30;
                // Airborne sheep are drawn only on the last pass, shadow first and then body, so
                // they appear above every grounded layer.
                if (info.Pass == info.Renderer.Passes - 1)
                {
                    // Black lerped 75% toward transparent gives a quarter-strength shadow.
                    Color color = Color.Lerp(Color.Black, Color.Transparent, 0.75f);
                    
                    // The shadow drifts further from the sheep the higher it is, then gets the
                    // base offset added once more.
                    Vector2 height = sheep.Position + shadowDistance * (1 + sheep.Z + 0.1f);
                    Creatures.RenderFrame(info, 1 + body * 3, height + shadowDistance, orientation + (float)Math.PI / 2, scale / z, color);

                    Creatures.RenderFrame(info, head * 3, height + shadowDistance * (1 + 0.4f * up) + PhantomUtils.FromAngle(orientation) * 12 * scale * bodyScale / z, headOrientation + (float)Math.PI / 2, 1 / z, color);
                    Creatures.RenderFrame(info, 2 + head * 3, height + shadowDistance * 1 - PhantomUtils.FromAngle(orientation) * 13 * scale* bodyScale / z, tailOrientation + (float)Math.PI / 2, 1 / z, color);




                    height = sheep.Position;
                    Creatures.RenderFrame(info, 1 + body * 3, height, orientation + (float)Math.PI / 2, scale * z, Color);

                    Creatures.RenderFrame(info, head * 3, height + PhantomUtils.FromAngle(orientation) * 12 * scale * bodyScale * z, headOrientation + (float)Math.PI / 2, 1 * z, HeadColor);
                    Creatures.RenderFrame(info, 2 + head * 3, height - PhantomUtils.FromAngle(orientation) * 13 * scale * bodyScale * z, tailOrientation + (float)Math.PI / 2, 1 * z, HeadColor);
                }
            }
            else
            {
                // Grounded sheep use fixed passes: 3 for the group circle, 4 for the shadow and 5
                // for the body.
                if (info.Pass == 3)
                {
                    if (circleAlpha > 0.05f)
                    {
                        // The square is four times circleSize, so a lone sheep's circle settles
                        // near 80 units.
                        Circles.RenderFrame(info, 11, circlePosition, new Vector2(circleSize * 4, circleSize * 4), 0, circleColor, circleAlpha);
                    }
                }

                if (info.Pass == 4)
                {
                    Color color = Color.Lerp(Color.Black, Color.Transparent, 0.75f);
                    Vector2 height = sheep.Position;

                    // covered swings between -1 and 1 four times faster than walkCycle; it bobs
                    // the sprite along Direction and stretches shadow offsets by ±10%.
                    float covered = (float)(Math.Cos(walkCycle * 4));
                    
                    height += sheep.Direction * covered;
                    Creatures.RenderFrame(info, 1 + body * 3, height + shadowDistance * (1 + covered * 0.1f), orientation + (float)Math.PI / 2, scale, color);

                    Creatures.RenderFrame(info, head * 3, height + shadowDistance * (1 + 0.4f * up) * (1 - covered * 0.1f) + PhantomUtils.FromAngle(orientation) * 12 * scale * bodyScale, headOrientation + (float)Math.PI / 2, 1, color);
                    Creatures.RenderFrame(info, 2 + head * 3, height + shadowDistance * 1 * (1 + covered * 0.1f) - PhantomUtils.FromAngle(orientation) * 13 * scale * bodyScale, tailOrientation + (float)Math.PI / 2, 1, color);
                }

                if (info.Pass == 5)
                {
                    // This local value hides the field: a parallax offset of 0.5% of the distance
                    // from the camera, scaled by up to lift the head.
                    Vector2 shadowDistance = (sheep.Position - info.Camera.Position) * 0.005f;

                    Color color = Color;

                    Vector2 height = sheep.Position;
                    // Bobs the body along its direction by at most one unit.
                    height += sheep.Direction * ((float)Math.Cos(walkCycle));
                    Creatures.RenderFrame(info, 1 + body * 3, height, orientation + (float)Math.PI / 2, scale, color);

                    // A wolf head and tail come from fixed frames 72 and 75 in Creatures3,
                    // whatever the head variant.
                    if (Overlay == SheepEffect.Wolf)
                    {
                        Creatures3.RenderFrame(info, 72, height + shadowDistance * (up) + PhantomUtils.FromAngle(orientation) * 12 * scale * bodyScale, headOrientation + (float)Math.PI / 2, 1, HeadColor);
                        Creatures3.RenderFrame(info, 75, height - PhantomUtils.FromAngle(orientation) * 13 * scale * bodyScale, tailOrientation + (float)Math.PI / 2, 1, HeadColor);
                    }
                    else
                    {
                        Creatures.RenderFrame(info, head * 3, height + shadowDistance * (up) + PhantomUtils.FromAngle(orientation) * 12 * scale * bodyScale, headOrientation + (float)Math.PI / 2, 1, HeadColor);
                        Creatures.RenderFrame(info, 2 + head * 3, height - PhantomUtils.FromAngle(orientation) * 13 * scale * bodyScale, tailOrientation + (float)Math.PI / 2, 1, HeadColor);
                    }
                }
            }
        }
    }
}

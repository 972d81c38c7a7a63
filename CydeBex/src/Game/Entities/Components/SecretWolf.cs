/*
 * Drives a Sheep through a repeating timed cycle so that it acts as a wolf at intervals: Revealed,
 * then Waiting, then Eating, then Hidden, then back to Revealed. SetState sets each state's timer
 * and, for Hidden and Revealed, the overlay. Update counts the timer down and moves to the next
 * state when it runs out. Hitting another Sheep while Eating launches that sheep and ends the
 * cycle early through Satisfied.
 */
using Phantom.Core;
using Phantom.Physics;
using Phantom.Audio;
using Phantom;
using Phantom.Misc;
using Microsoft.Xna.Framework;
using CydeBex.Game.Entities.Boids;
namespace CydeBex.Game.Entities.Components
{
    public class SecretWolf : Component
    {
        float timer;
        Sheep sheep;
        WolfState state;

        public override void OnAdd(Component parent)
        {
            base.OnAdd(parent);
            // SetState, Update and AfterCollisionWith all dereference this field.
            sheep = parent as Sheep;

            // Starting in Revealed shows the wolf overlay at once for 1.5 seconds.
            SetState(WolfState.Revealed);
        }

        public void SetState(WolfState wolfState)
        {
            this.state = wolfState;

            switch (state)
            {
                case WolfState.Hidden:
                    // Hides for 5 seconds plus four times a random draw; for example, a draw of
                    // 0.5 gives 7 seconds.
                    timer = 5f + PhantomUtils.NextFloat(PhantomGame.Randy) * 4;
                    sheep.Renderer.Overlay = SheepEffect.None;
                    break;
                case WolfState.Revealed:
                    timer = 1.5f;
                    sheep.Renderer.Overlay = SheepEffect.Wolf;
                    break;
                // Waiting, Eating and Satisfied leave the overlay alone, so the wolf overlay set
                // in Revealed stays until Hidden clears it.
                case WolfState.Waiting:
                    timer = 3;
                    break;
                case WolfState.Eating:
                    timer = 5;
                    break;
                case WolfState.Satisfied:
                    timer = 1;
                    break;
                default:
                    break;
            }
        }

        public override void Update(float elapsed)
        {
            base.Update(elapsed);

            switch (state)
            {
                case WolfState.Eating:
                    // Speeds the sheep up along its facing; one 0.02-second frame adds 1 unit of
                    // speed.
                    sheep.Mover.Velocity += 50 * elapsed * sheep.Direction;
                    break;
                case WolfState.Satisfied:
                    sheep.Mover.Velocity *= 0;
                    break;
                default:
                    break;
            }

            // Any overshoot below zero is dropped, because SetState assigns a fresh timer.
            timer -= elapsed;
            if (timer < 0)
            {
                switch (state)
                {
                    case WolfState.Eating:
                    case WolfState.Satisfied:
                        SetState(WolfState.Hidden);
                        break;
                    case WolfState.Hidden:
                        SetState(WolfState.Revealed);
                        break;
                    case WolfState.Revealed:
                        SetState(WolfState.Waiting);
                        break;
                    case WolfState.Waiting:
                        SetState(WolfState.Eating);
                        break;
                    default:
                        break;
                }
                 
            }
        }

        public override void AfterCollisionWith(Entity other, CollisionData collision)
        {
            base.AfterCollisionWith(other, collision);
            // Only one sheep is caught per Eating phase, because switching to Satisfied below
            // makes later collisions fail this test.
            if (state == WolfState.Eating && other is Sheep)
            {
                Vector2 direction = PhantomUtils.SafeNormalize(other.Position - sheep.Position);
                other.Mover.Velocity += direction * 100;
                other.AddComponent(new CydeBex.Game.Entities.Components.Launched( 20));

                SetState(WolfState.Satisfied);

                Sound.Play("growl" + PhantomGame.Randy.Next(4), -1, 0);
                
            }
        }
    }
}

/*
 * Plays the island's rules out on a game fixture that the whole "Game" collection shares. Each
 * test takes the play state from the fixture and arranges sheep, dogs, wolves, trees, targets or
 * powers inside fixture.Do. It then steps either the play state or one component with fixed time
 * steps and checks positions, counts, pulls or the top state. KeepSheep trims the flock first so
 * that only the chosen sheep take part. xUnit builds the class anew for each test while the
 * fixture is shared, so the constructor's ReleaseAll runs before every test.
 */
using System.Linq;
using System.Reflection;
using CydeBex.Game.Entities;
using CydeBex.Game.Entities.Components;
using CydeBex.Game.Entities.PlayerPowers;
using CydeBex.Game.Entities.Statics;
using CydeBex.Game.FreezeState;
using CydeBex.Game.World;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using Xunit;

namespace CydeBex.Tests
{
    /// <summary>
    /// The rules the game rests on, played out on the small test island with fixed time steps.
    /// </summary>
    [Collection("Game")]
    public class RuleTests
    {
        /// <summary>
        /// Anchor for most setups, with offsets from it giving the tested distances, such as 60 px
        /// to the left or 100 px below.
        /// </summary>
        private static readonly Vector2 Middle = new Vector2(700, 300);

        private readonly GameFixture fixture;

        public RuleTests(GameFixture fixture)
        {
            this.fixture = fixture;
            // This runs before every test, so a key that an earlier test pressed on the shared
            // fixture, such as E in the pulling-dog case, is released before the next test starts.
            fixture.ReleaseAll();
        }

        /// <summary>
        /// Keeps only the first count sheep of the island.
        /// </summary>
        private static Sheep[] KeepSheep(PlayState play, int count)
        {
            // ToList copies the sheep before any are removed, because removing them while
            // enumerating the live collection would change it mid-loop. Skip keeps the first count
            // sheep in enumeration order, and nothing is removed when count is at least the flock
            // size.
            foreach (Sheep sheep in play.Entities.Sheep.Skip(count).ToList())
                play.Entities.RemoveComponent(sheep);
            // A fresh array of the sheep that remain, so callers can index them by position.
            return play.Entities.Sheep.ToArray();
        }

        /// <summary>
        /// How far a lone sheep in the middle of the island moves in half a second along x,
        /// with something 60 px to its left (a controlled dog: GameTests.TheFlockFleesAControlledDog).
        /// </summary>
        [Theory]
        [InlineData("dog nobody controls", 0)]
        [InlineData("pulling dog", -1)]
        [InlineData("wolf", 1)]
        [InlineData("dog near a zombie sheep", -1)]
        [InlineData("tree it bumped into", 1)]
        public void ASheepFliesFromDangerAndToAPullingDog(string left, int direction)
        {
            PlayState play = fixture.Play();
            // Only the pulling case holds E, and it is pressed before the frames run inside Do.
            if (left == "pulling dog")
                fixture.Press(Keys.E);
            float moved = fixture.Do(() =>
            {
                Sheep sheep = KeepSheep(play, 1)[0];
                // Every player is sent to (100, 450), far from Middle, so only the object placed
                // at `at` acts on the sheep. The dog used in the pulling case is moved back below.
                foreach (Player other in play.Entities.Players)
                    other.Position = new Vector2(100, 450);
                sheep.Position = Middle;
                // With a zero starting velocity, the 30 frames measure only the sheep's reaction.
                sheep.Mover.Velocity = Vector2.Zero;
                Vector2 at = Middle - new Vector2(60, 0);
                Player dog = play.Entities.Players[0];
                Player idle = play.Entities.Players[4];
                // Removing its SimpleAutoPilot components leaves player 4 without that autopilot,
                // which is the case the theory calls a dog nobody controls. It stays in the world
                // so that it can be placed.
                idle.RemoveAllComponentsByType<SimpleAutoPilot>();
                switch (left)
                {
                    case "pulling dog":
                        GameFixture.SetPower(dog, new PullPower());
                        dog.Position = at;
                        break;
                    case "dog nobody controls":
                        idle.Position = at;
                        break;
                    case "wolf":
                        play.Entities.AddComponent(new Hunter(at));
                        break;
                    case "dog near a zombie sheep":
                        sheep.AddComponent(new Zombie());
                        idle.Position = at;
                        break;
                    case "tree it bumped into":
                        // The tree sits 25 px to the left, close enough to touch, so the expected
                        // direction is +1, away from it.
                        play.Entities.AddComponent(new Tree(Middle - new Vector2(25, 0)));
                        break;
                }
                // 30 steps of 1/60 s make the half second; the result is the sheep's x
                // displacement.
                for (int i = 0; i < 30; i++)
                    play.Update(1 / 60f);
                return sheep.Position.X - Middle.X;
            });
            // Direction 0 only allows drift within 2 px. Otherwise the move must exceed 3 px with
            // the given sign: the wolf case needs moved > 3, and the pulling-dog case needs moved
            // < -3.
            if (direction == 0)
                Assert.InRange(moved, -2, 2);
            else
                Assert.True(moved * direction > 3, left + ": " + moved);
        }

        /// <summary>
        /// A sheep that looks at another 100 px below it is drawn straight down to it: nothing pushes it sideways.
        /// </summary>
        [Fact]
        public void ASheepFartherThanTheSeparationDistanceOnlyDrawsItsNeighbour()
        {
            PlayState play = fixture.Play();
            float sideways = fixture.Do(() =>
            {
                Sheep[] two = KeepSheep(play, 2);
                foreach (Player dog in play.Entities.Players)
                    dog.RemoveAllComponentsByType<SimpleAutoPilot>();
                for (int i = 0; i < 2; i++)
                {
                    // Sheep 0 sits at Middle and sheep 1 sits 100 px below it, at (700, 400).
                    two[i].Position = Middle + new Vector2(0, i * 100);
                    // An orientation of π/2 points along +y, so sheep 0 faces sheep 1.
                    two[i].Orientation = MathHelper.PiOver2;
                    two[i].Mover.Velocity = Vector2.Zero;
                }
                // 90 frames are 1.5 s, long enough for any sideways push to show up in x.
                for (int i = 0; i < 90; i++)
                    play.Update(1 / 60f);
                return two[0].Position.X - Middle.X;
            });
            Assert.InRange(sideways, -1, 1);
        }

        [Fact]
        public void TouchingSheepMergeAndPartWhenApart()
        {
            PlayState play = fixture.Play();
            // MergedWith is a private instance field of SheepRenderer, read by reflection. If the
            // field were renamed, GetField would return null and the GetValue calls below would
            // throw, failing the test.
            FieldInfo mergedWith = typeof(SheepRenderer).GetField("MergedWith", BindingFlags.NonPublic | BindingFlags.Instance);
            fixture.Do(() =>
            {
                Sheep[] two = KeepSheep(play, 2);
                two[0].Position = Middle;
                // 10 px apart counts as touching; one update lets the renderers link.
                two[1].Position = Middle + new Vector2(10, 0);
                play.Update(1 / 60f);
                // Contains needs only one of the pair to hold a partner, not both.
                Assert.Contains(two, s => mergedWith.GetValue(s.Renderer) != null);
                // Moved 200 px apart, one more update must clear the link on both sheep.
                two[1].Position = Middle + new Vector2(200, 0);
                play.Update(1 / 60f);
                Assert.All(two, s => Assert.Null(mergedWith.GetValue(s.Renderer)));
            });
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void ATightBigFlockGetsExplodingSheepAndAScatteredOneAWolf(bool tight)
        {
            PlayState play = fixture.Play();
            DangerEventManager dangers = play.GetComponentByType<DangerEventManager>();
            fixture.Do(() =>
            {
                // The tight flock keeps 9 sheep and tops up to 30 with new ones; the scattered
                // flock keeps 3.
                Sheep[] flock = KeepSheep(play, tight ? 9 : 3);
                Vector2 centre = flock[0].Position;
                if (tight)
                {
                    // Runs from 9 to 29, adding 21 sheep at the centre.
                    for (int i = flock.Length; i < 30; i++)
                        play.Entities.AddComponent(new Sheep(centre));
                }
                int n = 0;
                foreach (Sheep sheep in play.Entities.Sheep)
                    sheep.Position = centre + (tight ? new Vector2(n % 6, n++ / 6) * 8 : new Vector2(n++ * 5000, 0));
                // One update, so LastKnownSheepCenter reflects the placed flock before the camera
                // is set from it.
                play.Update(1 / 60f);
                // The choice also weighs the camera's distance from the flock (the distances here leave the
                // widest margin over its random part) and a random part (seeded: the same choice every run).
                play.Camera.Position = CameraSheepFollowComponent.LastKnownSheepCenter + new Vector2(tight ? 190 : 1500, 0);
                // Replacing the shared Random with seed 1 fixes the random part of the choice.
                Phantom.Core.PhantomGame.Randy = new System.Random(1);

                // A 5.5 s step and a zero step must not yet change the top state. The next 1 s
                // step and zero step must leave a Freeze on top, which is checked after Do
                // returns.
                dangers.Update(5.5f);
                dangers.Update(0);
                Assert.Same(play, fixture.Top);
                dangers.Update(1);
                dangers.Update(0);
            });
            Assert.IsType<Freeze>(fixture.Top);
            if (tight)
            {
                Assert.Equal("Exploding Sheep", DangerEventManager.LastSpawnType);
                // Exactly one sheep carries the Exploding component.
                Assert.Single(play.Entities.Sheep, s => s.GetComponentByType<Exploding>() != null);
            }
            else
            {
                // The scattered flock accepts either kind of wolf.
                Assert.Contains(DangerEventManager.LastSpawnType, new[] { "Hidden Wolf", "Wolf" });
            }
        }

        [Theory]
        [InlineData(1, false)]
        [InlineData(2, true)]
        public void ATargetNeedsMoreThanOneSheepAndClonesThoseInside(int inside, bool reached)
        {
            PlayState play = fixture.Play();
            TargetArea target = null;
            fixture.Do(() =>
            {
                // The first target area in list order with x below 1000.
                target = play.Entities.GetAllComponentsByTypeAsList<TargetArea>().First(t => t.Position.X < 1000);
                // Keeps inside + 1 sheep: the first `inside` go into the target, and the last one
                // waits 150 px to its right.
                Sheep[] sheep = KeepSheep(play, inside + 1);
                for (int i = 0; i < inside; i++)
                    sheep[i].Position = target.Position + new Vector2(i * 20 - 10, 0);
                sheep[0].AddComponent(new Zombie());
                sheep[inside].Position = target.Position + new Vector2(150, 0);
                // 200 steps of 0.05 s run 10 s of only this target's update.
                for (int i = 0; i < 200; i++)
                    target.Update(0.05f);
            });
            Assert.Equal(reached ? 1 : 0, TargetArea.ActiveIndex);
            Assert.Equal(reached, target.Destroyed);
            // When reached, each sheep inside is cloned: 2 inside + 1 outside + 2 clones = 5. When
            // not reached, the count stays at 2.
            Assert.Equal(inside + 1 + (reached ? inside : 0), play.Entities.Sheep.Count);
            // The zombie's clone is a zombie too, so the zombie count becomes 2 when reached and
            // stays 1 otherwise.
            Assert.Equal(reached ? 2 : 1, play.Entities.Sheep.Count(s => s.GetComponentByType<Zombie>() != null));
        }

        [Fact]
        public void ARopePullsDogsToAtMost200PixelsAndPowersSetThePull()
        {
            PlayState play = fixture.Play();
            fixture.Do(() =>
            {
                Player dog = play.Entities.Players[0];
                Player partner = play.Entities.Players[3];
                Rope rope = new Rope();
                GameFixture.SetPower(dog, rope);
                // All returns true on an empty list, so holding is also true when no rope parts
                // exist.
                System.Func<bool> holding = () => play.Entities.GetAllComponentsByTypeAsList<RopePart>().All(p => p.Active);

                dog.Position = Middle;
                dog.DoAction = true;
                // A simulated collision while the action is held attaches the rope to the partner.
                rope.AfterCollisionWith(partner, null);
                partner.Position = Middle + new Vector2(300, 0);
                rope.Update(0.1f);
                // After a 0.1 s update, the partner set 300 px away is pulled back to 200 px,
                // compared to 2 decimal places.
                Assert.Equal(200, Vector2.Distance(dog.Position, partner.Position), 2);
                Assert.True(holding());

                // Letting go of the action drops the rope within one update.
                dog.DoAction = false;
                rope.Update(0.1f);
                Assert.False(holding());

                dog.DoAction = true;
                rope.AfterCollisionWith(partner, null);
                // After reattaching, the rope still holds after 4.8 s but has let go by 5.1 s.
                rope.Update(4.8f);
                Assert.True(holding());
                rope.Update(0.3f);
                Assert.False(holding());

                Tree tree = new Tree(dog.Position + new Vector2(250, 0));
                play.Entities.AddComponent(tree);
                // The rope does not hold on a tree, and the tree stays exactly 250 px away.
                rope.AfterCollisionWith(tree, null);
                rope.Update(0.1f);
                Assert.False(holding());
                Assert.Equal(dog.Position + new Vector2(250, 0), tree.Position);

                Player other = play.Entities.Players[1];
                GameFixture.SetPower(other, new KillPredators());
                // Each power sets the dog's Pull: 1.5 for KillPredators and -1 for PullPower.
                Assert.Equal(1.5f, other.Pull);
                GameFixture.SetPower(other, new PullPower());
                Assert.Equal(-1, other.Pull);
                Bark bark = new Bark();
                GameFixture.SetPower(other, bark);
                bark.Update(0.6f);
                bark.Update(0.1f);
                // A Bark left alone for 0.7 s sets Pull to 1.
                Assert.Equal(1, other.Pull);
                other.DoAction = true;
                // After a 0.1 s press, Pull is 3 once 2.8 s more have passed, and back to 1 after
                // another 0.4 s.
                bark.Update(0.1f);
                other.DoAction = false;
                bark.Update(2.8f);
                Assert.Equal(3, other.Pull);
                bark.Update(0.3f);
                bark.Update(0.1f);
                Assert.Equal(1, other.Pull);
            });
        }
    }
}

/*
 * Drives the one Game1 through GameFixture as a player would meet it. Each test sets up a state,
 * usually the small island from fixture.Play, which replaces the whole state stack. It changes
 * entities inside fixture.Do, so the changes land between frames on the game's thread. It then
 * presses keys and runs game time, either until a condition holds or for a fixed span, and asserts
 * on positions, components and the state stack. Private engine fields (particles, console lines,
 * audio tables) are read by reflection. All tests share the game, so anything a test leaves behind
 * can reach the next one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using CydeBex.Game.Entities;
using CydeBex.Game.Entities.Components;
using CydeBex.Game.Entities.Input;
using CydeBex.Game.Entities.PlayerPowers;
using CydeBex.Game.Entities.Statics;
using CydeBex.Game.FreezeState;
using CydeBex.Game.Menu;
using CydeBex.Game.World;
using CydeBex.Generator;
using CydeBex.Graphics.Particles;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Input;
using Phantom.Cameras.Components;
using Phantom.Core;
using Xunit;

namespace CydeBex.Tests
{
    /// <summary>
    /// The game's features, each run in the one Game1 as a player would meet it.
    /// </summary>
    [Collection("Game")]
    public class GameTests
    {
        /// <summary>
        /// Shared by every test class in the "Game" collection, so the game, its states and any
        /// held keys carry over between tests.
        /// </summary>
        private readonly GameFixture fixture;

        public GameTests(GameFixture fixture)
        {
            this.fixture = fixture;
            // A test that fails before its own ReleaseAll leaves keys in MonoGame's pressed list;
            // clearing them here keeps those keys from driving this test's dogs.
            fixture.ReleaseAll();
        }

        /// <summary>
        /// Sums the positions from Vector2.Zero, then divides by the count, so it enumerates the
        /// sequence twice. Example: dogs at (0, 0) and (10, 20) give (5, 10). An empty sequence
        /// gives 0/0, so NaN in both coordinates.
        /// </summary>
        private static Vector2 Centre(IEnumerable<Entity> entities)
        {
            return entities.Aggregate(Vector2.Zero, (sum, e) => sum + e.Position) / entities.Count();
        }

        /// <summary>
        /// Reads the system's private particle array by reflection. A slot counts as alive while
        /// its Life is above zero.
        /// </summary>
        private static int AliveParticles(ParticleSystem system)
        {
            var particles = (ParticleSystem.Particle[])typeof(ParticleSystem).GetField("particles", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(system);
            return particles.Count(p => p.Life > 0);
        }

        /// <summary>
        /// The title is a PlayState with a Title component on its HUD. It must also be the only
        /// state, so a state pushed above it (such as a banner) does not count.
        /// </summary>
        private bool IsTitle(GameState state)
        {
            PlayState play = state as PlayState;
            return play != null && fixture.States.Count == 1 && play.Hud.GetComponentByType<Title>() != null;
        }

        /// <summary>
        /// Tells a game from the title by its six dogs, since the title's island has none.
        /// </summary>
        private bool IsGame(GameState state)
        {
            PlayState play = state as PlayState;
            return play != null && fixture.States.Count == 1 && play.Entities.Players.Count == 6;
        }

        [Fact]
        public void StartShowsTheSplashThenGeneratesAnIslandForTheTitle()
        {
            // Empties the stack and pushes the splash, as at start-up, so nothing left by earlier
            // tests takes part.
            fixture.Do(() =>
            {
                while (fixture.States.Count > 0)
                    fixture.Game.PopState();
                fixture.Game.PushState(new Splash());
            });
            // Each fixture frame is about 1/6 s of game time, so the 300 s allowed for generation
            // is roughly 1800 frames.
            fixture.RunUntil(() => fixture.Top is GeneratingState, 10);
            fixture.RunUntil(() => IsTitle(fixture.Top), 300);

            PlayState title = (PlayState)fixture.Top;
            // The title keeps its generated sheep but has no dogs and no DangerEventManager, so no
            // danger can come while it is shown.
            Assert.Equal(GeneratorStatus.Done, IslandGenerator.Instance.Status);
            Assert.Empty(title.Entities.Players);
            Assert.NotEmpty(title.Entities.Sheep);
            Assert.Null(title.GetComponentByType<DangerEventManager>());
        }

        [Fact]
        public void AKeyOnTheTitleStartsAGameWithThreeKeyboardSetsAndAutopilots()
        {
            fixture.Play(title: true);
            fixture.RunFor(1.2);
            fixture.Press(Keys.Space);
            fixture.RunUntil(() => fixture.Top is GeneratingState, 5);
            // Space is released as soon as generation is on top, so the new game does not start
            // with it still held.
            fixture.ReleaseAll();
            fixture.RunUntil(() => IsGame(fixture.Top), 300);

            Player[] dogs = ((PlayState)fixture.Top).Entities.Players.ToArray();
            // The two comparisons agree only when the first three dogs (the keyboard sets) lack an
            // autopilot and the last three have one. For example, dog 1 gives true == true, and
            // dog 4 gives false == false.
            for (int i = 0; i < 6; i++)
                Assert.True((dogs[i].GetComponentByType<SimpleAutoPilot>() == null) == (i < 3), "dog " + i);

            // The keys and the autopilot move the dogs: seen on the small island, with nothing in their way
            // (on a generated island water, a tree, a rock or another dog can stand next to a spawn point).
            PlayState play = fixture.Play();
            // The dogs are taken again from a fresh game on the small island, whose layout is
            // known.
            dogs = play.Entities.Players.ToArray();
            // Grass tiles at pixel centres (140, 84), (1204, 84) and (644, 420), each with room in
            // the direction its key moves the dog.
            Vector2[] before = { GameFixture.Tile(2, 1), GameFixture.Tile(21, 1), GameFixture.Tile(11, 7) };
            Vector2 autopilotStart = Vector2.Zero;
            fixture.Do(() =>
            {
                for (int i = 0; i < 3; i++)
                    dogs[i].Position = before[i];
                // Dogs 3 and 5 are parked on open grass in row 8. The autopilot dog starts 100 px
                // right of the flock centre last recorded by the camera component.
                dogs[3].Position = GameFixture.Tile(16, 8);
                dogs[5].Position = GameFixture.Tile(17, 8);
                dogs[4].Position = autopilotStart = CameraSheepFollowComponent.LastKnownSheepCenter + new Vector2(100, 0);
            });
            // D moves the WASD dog right, Down moves the arrows dog down, and NumPad4 moves the
            // numpad dog left, as the three asserts below expect.
            fixture.Press(Keys.D, Keys.Down, Keys.NumPad4);
            fixture.RunFor(1);
            fixture.ReleaseAll();
            // In one second each keyboard dog must move more than 10 px in its key's direction,
            // and the autopilot dog more than 30 px from its start.
            Assert.True(dogs[0].Position.X - before[0].X > 10, "WASD");
            Assert.True(dogs[1].Position.Y - before[1].Y > 10, "arrows");
            Assert.True(before[2].X - dogs[2].Position.X > 10, "numpad");
            Assert.True(Vector2.Distance(autopilotStart, dogs[4].Position) > 30, "autopilot");

            // Q moves the WASD input to the next dog under autopilot (dog 3), which loses its
            // autopilot, while dog 0 is given one.
            fixture.Press(Keys.Q);
            fixture.RunUntil(() => dogs[0].GetComponentByType<SimpleAutoPilot>() != null, 2);
            fixture.ReleaseAll();
            Assert.True(dogs[3].IsBeingControlled);
            Assert.Null(dogs[3].GetComponentByType<SimpleAutoPilot>());
            Assert.False(dogs[0].IsBeingControlled);

            // With every dog controlled the swap keeps its dog (off the game's thread, which a swap without end would hold).
            var wasd = dogs[3].GetComponentByType<CydeBex.Game.Entities.Input.KeyboardInput>();
            fixture.Frames(1);
            fixture.Do(() =>
            {
                // Dogs 1 to 3 already have keyboard input. Adding arrow inputs to dogs 0, 4 and 5
                // leaves no dog free for the swap to move to.
                foreach (int i in new[] { 0, 4, 5 })
                    dogs[i].AddComponent(new CydeBex.Game.Entities.Input.KeyboardInput(CydeBex.Game.Entities.Input.KeyboardInput.KeySet.ARROWS));
            });
            fixture.Press(Keys.Q);
            // Update is called directly on a background thread. If the swap never ends, Join's
            // 5000 ms limit fails the test instead of hanging it, and IsBackground lets the
            // process exit with the thread still running.
            Thread swap = new Thread(() => wasd.Update(1 / 60f)) { IsBackground = true };
            swap.Start();
            Assert.True(swap.Join(5000), "swap");
            fixture.ReleaseAll();
            Assert.Same(dogs[3], wasd.Entity);

            // A connected gamepad (SDL's virtual one) drives the first dog; the others go on autopilot.
            int pad = fixture.Do(() => SDL_JoystickAttachVirtual(1, 6, 15, 1));
            fixture.PumpEvents();
            dogs = fixture.Play().Entities.Players.ToArray();
            // The pad is detached and the events pumped again, so later tests start with no
            // gamepad connected.
            fixture.Do(() => SDL_JoystickDetachVirtual(pad));
            fixture.PumpEvents();
            Assert.NotNull(dogs[0].GetComponentByType<GamePadInput>());
            Assert.All(dogs.Skip(1), d => Assert.NotNull(d.GetComponentByType<SimpleAutoPilot>()));
        }

        /// <summary>
        /// P/Invoke into the SDL2 shared library. The arguments are, in order, the device type and
        /// its numbers of axes, buttons and hats.
        /// </summary>
        [DllImport("libSDL2-2.0.so.0")]
        private static extern int SDL_JoystickAttachVirtual(int type, int axes, int buttons, int hats);

        [DllImport("libSDL2-2.0.so.0")]
        private static extern int SDL_JoystickDetachVirtual(int index);

        [Fact]
        public void TheFlockFleesAControlledDog()
        {
            PlayState play = fixture.Play();
            Player dog = play.Entities.Players[0];
            Sheep[] near = null;
            Vector2 start = Vector2.Zero;
            fixture.Do(() =>
            {
                // The other dogs are parked away from the flock, and the sheep are stopped, so any
                // run the sheep make starts from the dog.
                for (int i = 1; i < 6; i++)
                    play.Entities.Players[i].Position = GameFixture.Tile(11 + i, 8);
                foreach (Sheep sheep in play.Entities.Sheep)
                    sheep.Mover.Velocity = Vector2.Zero;
                GameFixture.SetPower(dog, new Hugger());
                // The dog is 96 px left of the flock's centre. Only the sheep within 100 px of it
                // are measured.
                dog.Position = Centre(play.Entities.Sheep) - new Vector2(96, 0);
                near = play.Entities.Sheep.Where(s => Vector2.Distance(s.Position, dog.Position) < 100).ToArray();
                start = Centre(near);
            });
            fixture.RunFor(2);
            // The sheep within the dog's reach run some 50 px; without the dog the flock drifts them some 30 px.
            Assert.True(Centre(near).X - start.X > 42);
        }

        [Fact]
        public void EachPowerActsWhenTheDogsActionKeyIsHeld()
        {
            PlayState play = null;
            Player dog = null;
            Sheep sheep = null;

            // Starts a game and puts the dog (WASD, action E) with the power in the middle of the island,
            // facing the one sheep left (each power in a new game, before the first danger comes).
            Action<Component, float> setUp = (power, distance) =>
            {
                play = fixture.Play();
                fixture.Do(() =>
                {
                    dog = play.Entities.Players[0];
                    sheep = play.Entities.Sheep[0];
                    // ToList copies the sheep first, because removing entities while enumerating
                    // the live list would change it mid-loop.
                    foreach (Sheep other in play.Entities.Sheep.Skip(1).ToList())
                        play.Entities.RemoveComponent(other);
                    for (int i = 1; i < 6; i++)
                        play.Entities.Players[i].Position = GameFixture.Tile(11 + i, 8);
                    GameFixture.SetPower(dog, power);
                    // The sheep stands at (700, 300) px and the dog the given distance to its
                    // left. Both velocities are zeroed so neither drifts from its placement.
                    sheep.Position = new Vector2(700, 300);
                    dog.Position = sheep.Position - new Vector2(distance, 0);
                    dog.Orientation = 0;
                    dog.Mover.Velocity = Vector2.Zero;
                    sheep.Mover.Velocity = Vector2.Zero;
                });
            };

            // Hugger is tested from 30 px: holding E must bring the sheep within 8 px of the point
            // 20 px ahead of the dog.
            setUp(new Hugger(), 30);
            fixture.Press(Keys.E);
            fixture.RunUntil(() => Vector2.Distance(sheep.Position, dog.Position + dog.Direction * 20) < 8, 3);
            fixture.ReleaseAll();

            // PullPower is tested from 90 px: the sheep must be drawn within 70 px, and the dog
            // must report IsPulling.
            setUp(new PullPower(), 90);
            fixture.Press(Keys.E);
            fixture.RunUntil(() => Vector2.Distance(sheep.Position, dog.Position) < 70, 3);
            Assert.True(dog.IsPulling);
            fixture.ReleaseAll();

            // The dog starts at Pull 1 (SetPower sets it), and holding E must raise Pull to 3.
            setUp(new Bark(), 300);
            fixture.RunUntil(() => dog.Pull == 1, 3);
            fixture.Press(Keys.E);
            fixture.RunUntil(() => dog.Pull == 3, 3);
            fixture.ReleaseAll();

            // Dog 3 is the partner, 20 px away. Once a RopePart is active, the partner is moved
            // 400 px off. Two frames later the pair must be within 220 px, so the rope drew them
            // together.
            setUp(new Rope(), 300);
            Player partner = play.Entities.Players[3];
            fixture.Do(() => partner.Position = dog.Position + new Vector2(20, 0));
            fixture.Press(Keys.E);
            fixture.RunUntil(() => play.Entities.GetAllComponentsByTypeAsList<RopePart>().Any(p => p.Active), 3);
            fixture.Do(() => partner.Position = dog.Position + new Vector2(400, 0));
            fixture.Frames(2);
            Assert.True(Vector2.Distance(dog.Position, partner.Position) < 220);
            fixture.ReleaseAll();

            Tree tree = null;
            // The tree is placed 25 px right of the dog. Holding E must destroy it or take it out
            // of its parent within 5 s.
            setUp(new LumberJack(), 300);
            fixture.Do(() => play.Entities.AddComponent(tree = new Tree(dog.Position + new Vector2(25, 0))));
            fixture.Press(Keys.E);
            fixture.RunUntil(() => tree.Destroyed || tree.Parent == null, 5);
            fixture.ReleaseAll();

            // KillPredators gets 1.2 s of game time before the dog is moved to 40 px from the
            // sheep. Holding E must then launch the sheep or destroy it.
            setUp(new KillPredators(), 300);
            fixture.RunFor(1.2);
            fixture.Do(() => dog.Position = sheep.Position - new Vector2(40, 0));
            fixture.Press(Keys.E);
            fixture.RunUntil(() => sheep.GetComponentByType<Launched>() != null || sheep.Destroyed, 3);
            fixture.ReleaseAll();
        }

        [Fact]
        public void DangersComeWithTheFreezeBannerAndDebugKeysSpawnThem()
        {
            PlayState play = fixture.Play();
            DangerEventManager dangers = play.GetComponentByType<DangerEventManager>();
            fixture.Do(() =>
            {
                // Two direct updates with no frame between, 6.5 s and then 0 s, are enough to
                // bring a danger and push the Freeze banner on top.
                dangers.Update(6.5f);
                dangers.Update(0);
            });
            Assert.IsType<Freeze>(fixture.Top);
            Assert.Contains(DangerEventManager.LastSpawnType, new[] { "Exploding Sheep", "Hidden Wolf", "Meteor Strike", "Wolf", "Zombie Sheep" });
            fixture.RunFor(0.5);
            // After half a second of the banner, Space must hand control back to the same play
            // state.
            fixture.Press(Keys.Space);
            fixture.RunUntil(() => fixture.Top == play, 5);
            fixture.ReleaseAll();

            // Each debug key's effect is checked first on a fresh game. Asserting it absent before
            // the press shows that the key, and not an earlier one, caused it. Effects of earlier
            // keys stay in this play state.
            play = fixture.Play();
            var spawned = new (Keys key, Func<bool> done)[]
            {
                (Keys.D1, () => play.Entities.Sheep.Any(s => s.GetComponentByType<Exploding>() != null)),
                (Keys.D2, () => play.Entities.GetAllComponentsByTypeAsList<DangerZone>().Count == 4),
                (Keys.D3, () => play.Entities.Sheep.Any(s => s.GetComponentByType<SecretWolf>() != null)),
                (Keys.D4, () => play.Entities.Hunters.Count == 1),
                (Keys.D5, () => play.Entities.Sheep.Any(s => s.GetComponentByType<Zombie>() != null)),
                (Keys.D0, () => AliveParticles(PlayState.ParticleSystems[typeof(Exploding)]) > 0),
            };
            foreach (var (key, done) in spawned)
            {
                // The condition runs through Do, so it reads entities on the game's thread.
                Assert.False(fixture.Do(done), key.ToString());
                fixture.Press(key);
                fixture.RunUntil(done, 3);
                fixture.ReleaseAll();
            }
        }

        [Fact]
        public void AHerdedTargetClonesItsSheepAndTheNextOneActivates()
        {
            PlayState play = fixture.Play();
            // The targets are listed before herding, since the herded target is expected to leave
            // the list.
            TargetArea[] targets = play.Entities.GetAllComponentsByTypeAsList<TargetArea>().ToArray();
            // One out-of-view arrow on the HUD is the first sign that a target is active.
            fixture.RunUntil(() => play.Hud.GetAllComponentsByTypeAsList<OutOfViewArrow>().Count == 1, 2);

            int count = 0;
            fixture.Do(() =>
            {
                // On the small island target0 lies near x = 812 px and target1 near x = 1148 px,
                // so the 1000 px cut picks target0. Each sheep is packed onto it at 0.4 of its
                // offset from the flock centre, recomputed as the sheep move.
                TargetArea first = targets.First(t => t.Position.X < 1000);
                foreach (Sheep sheep in play.Entities.Sheep)
                {
                    sheep.Position = first.Position + (sheep.Position - Centre(play.Entities.Sheep)) * 0.4f;
                    sheep.Mover.Velocity = Vector2.Zero;
                }
                count = play.Entities.Sheep.Count;
            });
            // Herding advances ActiveIndex to 1. Two more frames let the clones appear, and only
            // one TargetArea remains.
            fixture.RunUntil(() => TargetArea.ActiveIndex == 1, 10);
            fixture.Frames(2);
            Assert.True(play.Entities.Sheep.Count > count);
            Assert.Single(play.Entities.GetAllComponentsByTypeAsList<TargetArea>());
            fixture.RunUntil(() => play.Hud.GetAllComponentsByTypeAsList<OutOfViewArrow>().Count == 1, 2);

            Player dog = play.Entities.Players[2];
            // Dog 2 is placed 2000 px right of the camera and must come back to within 700 px of
            // it in 6 s.
            fixture.Do(() => dog.Position = play.Camera.Position + new Vector2(2000, 0));
            fixture.RunUntil(() => Vector2.Distance(dog.Position, play.Camera.Position) < 700, 6);
        }

        [Fact]
        public void LosingAllSheepEndsTheGameAndRAndEscapeLeaveIt()
        {
            PlayState play = fixture.Play();
            fixture.Do(() =>
            {
                // The sheep are copied before removal, so the loop does not enumerate a list it is
                // changing.
                foreach (Sheep sheep in play.Entities.Sheep.ToList())
                    play.Entities.RemoveComponent(sheep);
            });
            // With no sheep left, GameOver comes on top. Space then leads through generation to
            // the title.
            fixture.RunUntil(() => fixture.Top is GameOver, 2);
            fixture.Press(Keys.Space);
            fixture.RunUntil(() => fixture.Top is GeneratingState, 2);
            fixture.ReleaseAll();
            fixture.RunUntil(() => IsTitle(fixture.Top), 300);

            fixture.Play();
            // R during play regenerates and starts a new game with six dogs, while Escape below
            // regenerates and returns to the title.
            fixture.Press(Keys.R);
            fixture.RunUntil(() => fixture.Top is GeneratingState, 2);
            fixture.ReleaseAll();
            fixture.RunUntil(() => IsGame(fixture.Top), 300);

            fixture.Play();
            fixture.Press(Keys.Escape);
            fixture.RunUntil(() => fixture.Top is GeneratingState, 2);
            fixture.ReleaseAll();
            fixture.RunUntil(() => IsTitle(fixture.Top), 300);
        }

        [Fact]
        public void ConsoleCommandsRunFromTheConsole()
        {
            PlayState play = fixture.Play();
            // The tilde key opens the console. It is held for only one frame, so the console is
            // not toggled again.
            fixture.Press(Keys.OemTilde);
            fixture.Frames(1);
            fixture.ReleaseAll();

            // Each line ends with Enter (added by Type). Typing debug_camera twice switches the
            // camera to following one entity and then back to following the sheep.
            fixture.Type("debug_camera");
            Assert.NotNull(play.Camera.GetComponentByType<FollowEntity>());
            fixture.Type("debug_camera");
            Assert.NotNull(play.Camera.GetComponentByType<CameraSheepFollowComponent>());

            // summon sends dog 5's autopilot to dog 0's position.
            fixture.Type("summon");
            Assert.Equal(play.Entities.Players[0].Position, play.Entities.Players[5].GetComponentByType<SimpleAutoPilot>().DesiredPosition);
            fixture.Type("player_locations");
            // Reads the console's private list of shown lines. Each dog must appear as "Player",
            // its character index, a colon and Vector2's own text of its position.
            var shown = (List<string>)typeof(Konsoul).GetField("lines", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(PhantomGame.Game.Console);
            foreach (Player p in play.Entities.Players)
                Assert.Contains("Player " + p.CharacterIndex + ": " + p.Position, shown);

            // On the title, clear puts the camera at (1800, 2400), drops its sheep following and
            // takes the HUD out of its parent.
            PlayState title = fixture.Play(title: true);
            fixture.Type("clear");
            Assert.Equal(new Vector2(1800, 2400), title.Camera.Position);
            Assert.Null(title.Camera.GetComponentByType<CameraSheepFollowComponent>());
            Assert.Null(title.Hud.Parent);

            // Tilde again closes the console, so later tests do not type into it.
            fixture.Press(Keys.OemTilde);
            fixture.Frames(1);
            fixture.ReleaseAll();
        }

        [Fact]
        public void TheGamesSoundsAndMusicPlayFromThePlaceholders()
        {
            fixture.Play();
            Type music = typeof(Phantom.Audio.Music);
            // Music keeps its current SoundEffectInstance in a private static field, which must be
            // playing once a game has started.
            SoundEffectInstance playing = (SoundEffectInstance)music.GetField("playing", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            Assert.Equal(SoundState.Playing, playing.State);

            // The audio table is keyed by sound name. A sound with one variant uses its bare name,
            // while the others are numbered from 0. For example, ("stun", 3) requires stun0, stun1
            // and stun2.
            var sounds = (System.Collections.IDictionary)typeof(Phantom.Audio.Audio).GetField("Sounds", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            var played = new (string name, int count)[]
            {
                ("slowdown", 1), ("speedup", 1), ("stun", 3), ("step", 5), ("lift", 5), ("roar", 3), ("bell", 3),
                ("rope-attach", 4), ("rope-snap", 2), ("waf", 4), ("explosion", 2), ("woesj", 3), ("baf", 5),
                ("howl", 2), ("growl", 4), ("mehh", 12), ("tide", 2), ("meteor-fall", 3),
            };
            foreach (var (name, count) in played)
            {
                for (int i = 0; i < count; i++)
                {
                    string sound = count == 1 ? name : name + i;
                    Assert.True(sounds.Contains(sound), sound);
                }
            }
        }
    }
}

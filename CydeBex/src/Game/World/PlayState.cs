/*
 * Runs one round of play. The private constructor resets the shared particle-system table and
 * builds the entity and HUD layers and the camera with its component chain. It then builds the
 * island from either a grammar expression or a map file, creates six players with input and a
 * random power each, and finally adds the DangerEventManager. Update advances the water timer,
 * plays ambient sheep and tide sounds, pushes GameOver when no sheep remain, and maps number keys
 * to the danger manager's spawn methods and a test particle effect. The two particle-effect
 * methods emit rings of particles through the explosion system, and ConvertToTitle strips the
 * round down to a title screen.
 */
using Phantom.Core;
using Phantom.Graphics;
using PhantomGrammar.GrammarCore;
using CydeBex.Game.Entities;
using Phantom.Cameras.Components;
using Phantom.Misc;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using CydeBex.Game.Menu;
using Phantom.Physics;
using CydeBex.Game.Entities.Statics;
using CydeBex.Game.Entities.Components;
using CydeBex.Graphics.Particles;
using CydeBex.Graphics.Sprites;
using Phantom.Cameras;
using System.Collections.Generic;
using CydeBex.Generator;
using Phantom.Audio;
using CydeBex.Game.Entities.PlayerPowers;
using Phantom;
using CydeBex.Game.Entities.Input;
using CydeBex.Game.World;
using KeyboardInput = CydeBex.Game.Entities.Input.KeyboardInput;

namespace CydeBex.Game.World
{
    public class PlayState : GameState
    {
        public const int TileSize = 56;

        public RenderLayer Hud { get; private set; }

        public BoidEntityLayer Entities { get; private set; }

        /// <summary>
        /// Static, so one table is shared by every instance; the constructor clears it before
        /// re-adding because Dictionary.Add throws on a duplicate type key.
        /// </summary>
        public static readonly Dictionary<System.Type, ParticleSystem> ParticleSystems = new Dictionary<System.Type,ParticleSystem>();

        public const int PassGround = 0;

        public const int PassGroundEffects = 1;

        public const int PassWater = 3;

        public const int PassShadow = 4;

        public const int PassSheep = 5;

        public const int PassEffects = 6;

        public const int ENTITY_LAYER = 4;

        public const int ABSOLUTE_LAYER = 5;

        /// <summary>
        /// Both public constructors funnel into the private one, passing either a map expression or
        /// a file name.
        /// </summary>
        public PlayState(PhantomGrammar.GrammarCore.Expression map)
            : this(map, null)
        {
        }

        public PlayState(string filename)
            : this(null, filename)
        {
        }

        /// <summary>
        /// Keyboard state from the previous Update, used for edge detection so that a held number
        /// key fires only once.
        /// </summary>
        KeyboardState previous;

        /// <summary>
        /// Starts at 0, so the first bleat plays on the second Update, after the end-of-frame
        /// decrement has made it negative.
        /// </summary>
        float sheepSoundTimer;

        /// <summary>
        /// Counts down while positive; each firing adds 3–4 instead of resetting, so any overshoot
        /// below zero carries into the next wait.
        /// </summary>
        float tideSoundTimer = 0.1f;

        private PlayState(PhantomGrammar.GrammarCore.Expression map, string filename)
        {
            ParticleSystems.Clear();
            AddParticleSystem(typeof(Tree), new ParticleSystem(Circle.Texture, PhantomUtils.ToColor(0xaf1B0010), 100));
            AddParticleSystem(typeof(Exploding), explosionSystem = new ParticleSystem(Particle.Texture, PhantomUtils.ToColor(0xffFFFFFF), 100));
            // The explosion system is registered under the Exploding type and also kept in a field
            // for the effect methods and the ParticleRenderer added at the end.
            explosionEmitter = new ParticleEmitter(explosionSystem);

            AddComponent(Entities = new BoidEntityLayer(new Renderer(8, Renderer.ViewportPolicy.MainViewport), new TiledIntegrator(4, TileSize)));
            AddComponent(Hud = new RenderLayer(new Renderer(numLayers: 1, viewportPolicy: Renderer.ViewportPolicy.MainViewport, opts: Renderer.RenderOptions.TargetIgnoreCamera)));

            // The camera is added before its components are attached; the spawn heuristics read
            // CameraSheepFollowComponent.LastKnownSheepCenter.
            AddComponent(new Camera());
            Camera.AddComponent(new CameraShaker());
            Camera.AddComponent(new LinearLerp());
            Camera.AddComponent(new DeadZone(100, 100));
            Camera.AddComponent(new CameraSheepFollowComponent(Entities));
            Camera.Zoom = 1;

            // Console command that swaps the camera between following the flock and following
            // player one.
            PhantomGame.Game.Console.Register("debug_camera", "Let the camera follow player one", new ConsoleCommand(ToggleCamera));

            // A non-null map expression takes precedence over the file name.
            if (map != null)
            {
                IslandBuilder.Instance.Build(map, Entities);
            }
            else
            {
                IslandBuilder.Instance.LoadMap(filename, Entities);
            }

            Music.Start("music");

            //Create the players!
            for (int i = 0; i < 6; i++)
            {
                // Six players are always created and assigned to spawn points round-robin: with 4
                // spawn points, players 4 and 5 reuse points 0 and 1.
                Entities.AddComponent(new Player(Entities.SpawnPoints[i % Entities.SpawnPoints.Count], i));
            }

            //Create player input components.
            int nextSpawn = 0;
            // Each of the first four players gets a gamepad if that pad is connected and fewer
            // pads than spawn points have been claimed, otherwise an autopilot. With 2 spawn
            // points and pads 0–2 connected, player 2 falls back to autopilot.
            for (int i = 0; i < 4; i++)
            {
                GamePadState state = GamePad.GetState((PlayerIndex)i);
                if (state.IsConnected && nextSpawn < Entities.SpawnPoints.Count)
                {
                    Entities.Players[i].AddComponent(new GamePadInput((PlayerIndex)i));
                    nextSpawn++;
                }
                else
                    Entities.Players[i].AddComponent(new SimpleAutoPilot());
            }

            // If no gamepad was claimed, players 0–2 switch to the three keyboard sets and lose
            // the autopilot added above; player 3 stays on autopilot.
            if (nextSpawn == 0 && Entities.SpawnPoints.Count > 0)
            {
                Entities.Players[0].AddComponent(new KeyboardInput(KeyboardInput.KeySet.WASD));
                Entities.Players[1].AddComponent(new KeyboardInput(KeyboardInput.KeySet.ARROWS));
                Entities.Players[2].AddComponent(new KeyboardInput(KeyboardInput.KeySet.NUMPAD));
                Entities.Players[0].RemoveAllComponentsByType<SimpleAutoPilot>();
                Entities.Players[1].RemoveAllComponentsByType<SimpleAutoPilot>();
                Entities.Players[2].RemoveAllComponentsByType<SimpleAutoPilot>();
            }

            // Players 4 and 5 are never given the human input paths above; they get an autopilot
            // here.
            Entities.Players[4].AddComponent(new SimpleAutoPilot());
            Entities.Players[5].AddComponent(new SimpleAutoPilot());


            //Add random powers:

            var powers = new List<Component>();

            // Seven powers (Bark twice) are drawn without replacement, so each player gets a
            // distinct instance and one power is left over; two players can both get Bark.
            powers.Add(new KillPredators());
            powers.Add(new Rope());
            powers.Add(new PullPower());
            powers.Add(new Hugger());
            powers.Add(new Bark());
            powers.Add(new Bark());
            powers.Add(new LumberJack());

            for (int i = 0; i < Entities.Players.Count; i++)
            {
                int spower = PhantomGame.Randy.Next(powers.Count);
                Entities.Players[i].AddComponent(powers[spower]);
                powers.RemoveAt(spower);
            }

            // Added as a child of this state so its OnAdd finds the PlayState as Parent; the field
            // is used by the debug keys in Update.
            this.AddComponent(dangerManager = new DangerEventManager());
            Entities.AddComponent(new ParticleRenderer(explosionSystem, PassEffects));
        }

        /// <summary>
        /// Ends the round but keeps the island: players, the danger manager and target areas are
        /// removed, and the HUD is replaced by a Title.
        /// </summary>
        public void ConvertToTitle()
        {
            Music.Stop();
            Entities.RemoveAllComponentsByType<Player>();
            RemoveAllComponentsByType<DangerEventManager>();
            Entities.RemoveAllComponentsByType<TargetArea>();

            Hud.ClearComponents();
            Hud.AddComponent(new Title());

            // The "clear" command moves the camera to a fixed point, stops it following the sheep
            // and removes the HUD layer.
            PhantomGame.Game.Console.Register("clear", "", 
                delegate (string[] args) {
                    this.Camera.HandleMessage(Messages.SetPosition, new Vector2(1800, 2400));
                    Camera.RemoveAllComponentsByType<CameraSheepFollowComponent>();
                    RemoveComponent(Hud);
                });
        }
        
        DangerEventManager dangerManager;

        /// <summary>
        /// Adds the system as a child component and registers it by type, so adding the same type
        /// twice in one construction throws.
        /// </summary>
        private void AddParticleSystem(System.Type type, ParticleSystem system)
        {
            AddComponent(system);
            ParticleSystems.Add(type, system);
        }

        public override void Update(float elapsed)
        {
            base.Update(elapsed);
            // Water.Timer is static and is advanced here once per PlayState update.
            CydeBex.Game.Entities.Statics.Water.Timer += elapsed;

            if (sheepSoundTimer < 0)
            {
                // Plays one of twelve numbered bleat sounds.
                Sound.Play("mehh" + PhantomGame.Randy.Next(12), -1);
                sheepSoundTimer = 3 + PhantomUtils.NextFloat(PhantomGame.Randy) * 4;
            }

            if (tideSoundTimer > 0)
            {
                tideSoundTimer -= elapsed;
                if (tideSoundTimer <= 0)
                {
                    // Plays one of two numbered tide sounds.
                    Sound.Play("tide" + PhantomGame.Randy.Next(2), 0.05f);
                    tideSoundTimer += 3 + PhantomUtils.NextFloat(PhantomGame.Randy);
                }
            }

            // When no sheep are left, GameOver is pushed on top of this state.
            if (Entities.Sheep.Count < 1)
            {
                PhantomGame.Game.PushState(new GameOver());
            }

            KeyboardState current = Keyboard.GetState();

            // Keys 1–5 trigger each danger directly, bypassing DangerEventManager's scoring and
            // timer; key 0 plays the landing effect at the camera.
            if (current.IsKeyDown(Keys.D1) && !previous.IsKeyDown(Keys.D1))
            {
                dangerManager.SpawnExplodingSheep();
            }

            if (current.IsKeyDown(Keys.D2) && !previous.IsKeyDown(Keys.D2))
            {
                dangerManager.SpawnDangerZone();
            }


            if (current.IsKeyDown(Keys.D3) && !previous.IsKeyDown(Keys.D3))
            {
                dangerManager.SpawnWolfInDisguise();
            }


            if (current.IsKeyDown(Keys.D4) && !previous.IsKeyDown(Keys.D4))
            {
                dangerManager.SpawnHunter();
            }

            if (current.IsKeyDown(Keys.D5) && !previous.IsKeyDown(Keys.D5))
            {
                dangerManager.SpawnZombie();
            }

            if (current.IsKeyDown(Keys.D0) && !previous.IsKeyDown(Keys.D0))
            {
                this.ParticleEffectLand(Camera.Position, Color.White);
            }

            // R and Escape check only the current state, not the edge, so they act on any frame
            // the key is down; both replace this state with a GeneratingState, differing only in
            // its flag.
            if (current.IsKeyDown(Keys.R))
            {
                PhantomGame.Game.PopAndPushState(new GeneratingState(false));
            }

            if (current.IsKeyDown(Keys.Escape))
            {
                PhantomGame.Game.PopAndPushState(new GeneratingState(true));
            }

            // Must run after all key checks so that the next frame compares against this one.
            previous = current;
            sheepSoundTimer -= elapsed;
        }

        ParticleSystem explosionSystem;

        ParticleEmitter explosionEmitter;

        public void ParticleEffectLand(Vector2 position, Color color)
        {
            float a = 0;
            // Steps of 0.1–0.2 radians around a full circle give roughly 31–63 particles; the step
            // is added before use, so the first particle sits past angle 0.
            while (a < (float)System.Math.PI * 2)
            {
                a += 0.1f + PhantomUtils.NextFloat(PhantomGame.Randy) * 0.1f;
                Vector2 tdir = PhantomUtils.FromAngle(a);

                // Emit's second argument is 0.5 plus half the sum of two randoms, so it lies in
                // 0.5–1.5 and is weighted toward 1.
                var particle = explosionSystem.Emit(explosionEmitter, (0.5f + 0.5f * (PhantomUtils.NextFloat(PhantomGame.Randy) + PhantomUtils.NextFloat(PhantomGame.Randy))));
                particle.Position = position;
                // Each particle starts 5–15 units from the center and moves outward along its
                // angle at 23–69.
                particle.Position += tdir * 5 * (1 + PhantomUtils.NextFloat(PhantomGame.Randy) + PhantomUtils.NextFloat(PhantomGame.Randy));
                particle.Velocity = tdir * 23 * (1 + PhantomUtils.NextFloat(PhantomGame.Randy) + PhantomUtils.NextFloat(PhantomGame.Randy));
                // Tinted 70% of the way from a fixed base color toward the requested color.
                particle.Color = Color.Lerp(PhantomUtils.ToColor(0xC5BA9D), color, 0.7f);
                particle.Alpha = 0.5f;
                particle.Scale = 0.5f + ((PhantomUtils.NextFloat(PhantomGame.Randy) + PhantomUtils.NextFloat(PhantomGame.Randy)) * 0.5f); 
            }

            // A final stationary particle, scale 3–4 and darkened toward black, marks the center.
            var particle2 = explosionSystem.Emit(explosionEmitter, (0.5f + 0.5f * (PhantomUtils.NextFloat(PhantomGame.Randy) + PhantomUtils.NextFloat(PhantomGame.Randy))));
            particle2.Position = position;
            particle2.Velocity = Vector2.Zero;
            particle2.Color = Color.Lerp(PhantomUtils.ToColor(0xC5BA9D), Color.Black, 0.7f);
            particle2.Scale = 3 + ((PhantomUtils.NextFloat(PhantomGame.Randy) + PhantomUtils.NextFloat(PhantomGame.Randy)) * 0.5f);
        }

        /// <summary>
        /// Same ring as ParticleEffectLand, except that velocities are multiplied by speed and
        /// about one particle in five moves twice as fast.
        /// </summary>
        public void ParticleEffectExplosion(Vector2 position, Color color, float speed)
        {

            float a = 0;
            while (a < (float)System.Math.PI * 2)
            {
                a += 0.1f + PhantomUtils.NextFloat(PhantomGame.Randy) * 0.1f;
                Vector2 tdir = PhantomUtils.FromAngle(a);

                var particle = explosionSystem.Emit(explosionEmitter, (0.5f + 0.5f * (PhantomUtils.NextFloat(PhantomGame.Randy) + PhantomUtils.NextFloat(PhantomGame.Randy))));
                particle.Position = position;
                particle.Position += tdir * 5 * (1 + PhantomUtils.NextFloat(PhantomGame.Randy) + PhantomUtils.NextFloat(PhantomGame.Randy));
                particle.Velocity = speed * tdir * 23 * (1 + PhantomUtils.NextFloat(PhantomGame.Randy) + PhantomUtils.NextFloat(PhantomGame.Randy));
                if (PhantomUtils.NextFloat(PhantomGame.Randy) < 0.2f)
                    particle.Velocity *= 2;
                particle.Color = Color.Lerp(PhantomUtils.ToColor(0xC5BA9D), color, 0.7f);
                particle.Alpha = 0.5f;
                particle.Scale = 0.5f + ((PhantomUtils.NextFloat(PhantomGame.Randy) + PhantomUtils.NextFloat(PhantomGame.Randy)) * 0.5f);
            }

            var particle2 = explosionSystem.Emit(explosionEmitter, (0.5f + 0.5f * (PhantomUtils.NextFloat(PhantomGame.Randy) + PhantomUtils.NextFloat(PhantomGame.Randy))));
            particle2.Position = position;
            particle2.Velocity = Vector2.Zero;
            particle2.Color = Color.Lerp(PhantomUtils.ToColor(0xC5BA9D), Color.Black, 0.7f);
            particle2.Scale = 3 + ((PhantomUtils.NextFloat(PhantomGame.Randy) + PhantomUtils.NextFloat(PhantomGame.Randy)) * 0.5f);
        }

        /// <summary>
        /// If a FollowEntity is attached, it is removed and the camera goes back to following the
        /// flock; otherwise sheep-following is removed and the camera follows player 0.
        /// </summary>
        private void ToggleCamera(string[] args)
        {
            if (Camera.GetComponentByType<FollowEntity>() != null)
            {
                Camera.RemoveAllComponentsByType<FollowEntity>();
                Camera.AddComponent(new CameraSheepFollowComponent(Entities));
            }
            else
            {
                Camera.RemoveAllComponentsByType<CameraSheepFollowComponent>();
                Camera.AddComponent(new FollowEntity(Entities.Players[0]));
            }
        }
    }
}

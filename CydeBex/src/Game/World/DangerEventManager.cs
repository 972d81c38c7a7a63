/*
 * Spawns hazards at intervals during play. Update counts spawnTimer down. Once it goes negative,
 * InitiateSpawn draws the next interval and decides whether to spawn one or two dangers. For each
 * danger it scores every DangerType from four heuristics in the 0–1 range plus random noise, then
 * passes the winner to a Spawn method. After the round it pushes a freeze state. Each spawn
 * records its type, so the next choice penalizes a repeat, and it bumps pastSpawns, which shortens
 * later intervals and shifts the scores. The spawn methods are public, so PlayState can also call
 * them directly from debug keys.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Phantom;
using CydeBex.Game.Entities.Statics;
using CydeBex.Game.Entities;
using Phantom.Core;
using Microsoft.Xna.Framework;
using CydeBex.Game.Entities.Components;
using CydeBex.Graphics.Sprites;
using Phantom.Misc;
using CydeBex.Graphics.Particles;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Content;
using Phantom.Cameras.Components;
using Phantom.Cameras;

namespace CydeBex.Game.World
{
    /// <summary>
    /// Decides when and which dangers to spawn, and spawns them.
    /// </summary>
    class DangerEventManager : Component
    {
        /// <summary>
        /// The underlying values index dangerTypeName, so the enum and the name array must stay in
        /// the same order; None is 0 and matches no spawn case.
        /// </summary>
        enum DangerType
        {
            None = 0,
            ExplodingSheep,
            WolfInDisguise,
            DangerZone,
            Hunter,
            ZombieSheep,
        }

        /// <summary>
        /// Display name for each DangerType, looked up in Spawn by casting the enum to int; six
        /// entries for six enum values.
        /// </summary>
        private static readonly string[] dangerTypeName = new[] { "NOTHING", "Exploding Sheep", "Hidden Wolf", "Meteor Strike", "Wolf", "Zombie Sheep" };

        /// <summary>
        /// Static copy of the most recent spawn's display name, written in Spawn.
        /// </summary>
        public static string LastSpawnType;

        private PlayState playState;

        /// <summary>
        /// Countdown to the next spawn round, in the same units as the elapsed value passed to
        /// Update; the first round comes once the initial 6 runs out.
        /// </summary>
        private float spawnTimer = 6;

        /// <summary>
        /// Total dangers spawned; each danger of a double round counts separately.
        /// </summary>
        private int pastSpawns = 0;
        /// <summary>
        /// Number of normal intervals drawn since the last long one; it sets the chance of a long
        /// break in DetermineNextSpawnTime.
        /// </summary>
        private int shortSpawns = 0;
        /// <summary>
        /// Used for the 0.65 repeat penalty in BestSpawnOption.
        /// </summary>
        private DangerType lastSpawnType;

        public override void OnAdd(Component parent)
        {
            base.OnAdd(parent);
            // The heuristics and spawn methods all dereference playState, so this component must
            // be added under a PlayState; under any other parent the cast leaves it null.
            playState = Parent as PlayState;
        }
        
        public override void Update(float elapsed)
        {
            base.Update(elapsed);

            // The check comes before the decrement, so the round fires on the update after the
            // timer drops below zero.
            if (spawnTimer < 0)
            {
                InitiateSpawn();
            }

            spawnTimer -= elapsed;
        }

        private void InitiateSpawn()
        {
            // The new timer must be set before HeuristicBestSpawnAmount reads it. Only a long
            // break (20–30) yields two dangers, so a double round is always followed by a long
            // pause.
            DetermineNextSpawnTime();
            int repeat = HeuristicBestSpawnAmount();
            for (int i = 0; i < repeat; i++)
            {
                this.Spawn(BestSpawnOption());
            }
            // A FreezeState.Freeze wrapping the play state is pushed once per round, after all of
            // its spawns.
            PhantomGame.Game.PushState(new FreezeState.Freeze(playState));
        }

        private DangerType BestSpawnOption()
        {
            //Idea: heuristic scoring function for each type.
            // then pick the best thing.

            //Some calcs:
            float flockTightness = HeuristicFlockCohesian();
            float distanceToTarget = HeuristicDistanceToTarget();
            float sheepAmount = HeuristicSheepAmount();
            float pastSpawnAmount = HeuristicPastDangerSpawns();

            DangerType best = DangerType.ExplodingSheep;

            var scores = new Dictionary<DangerType, float>();
            // Each score weights the four heuristics; WolfInDisguise and Hunter use 1 -
            // flockTightness, so they favor a spread-out flock. Example: tightness 1, distance 0,
            // sheep 1 and past 0 give ExplodingSheep 1.8, ZombieSheep 1.4, DangerZone 1.0,
            // WolfInDisguise 0.8 and Hunter 0.4.
            scores.Add(DangerType.ExplodingSheep, flockTightness * 0.9f + distanceToTarget * 0.1f + sheepAmount * 0.9f + pastSpawnAmount * 0.1f);
            scores.Add(DangerType.WolfInDisguise, (1-flockTightness) * 0.7f + distanceToTarget * 0.1f + sheepAmount * 0.8f + pastSpawnAmount * 0.3f);
            scores.Add(DangerType.DangerZone, flockTightness * 0.5f + distanceToTarget * 0.5f + sheepAmount * 0.5f + pastSpawnAmount * 0.5f);
            scores.Add(DangerType.Hunter, (1 - flockTightness) * 0.8f + distanceToTarget * 0.0f + sheepAmount * 0.4f + pastSpawnAmount * 0.8f);
            scores.Add(DangerType.ZombieSheep, flockTightness * 0.8f + distanceToTarget * 0.0f + sheepAmount * 0.6f + pastSpawnAmount * 0.6f);

            // Penalizing the previous type makes repeats less likely: in the example above, a
            // repeated ExplodingSheep drops to 1.17, below ZombieSheep's 1.4 before noise.
            if (lastSpawnType != DangerType.None)
                scores[lastSpawnType] *= 0.65f;


            float maxScore = 0;
            // Iterates over a copy of the keys because writing scores[type] while enumerating the
            // dictionary's own Keys collection would invalidate the enumerator.
            foreach (var type in new List<DangerType>( scores.Keys ))
            {
                // Up to 0.5 of noise lets close scores swap order. maxScore starts at 0 and best
                // at ExplodingSheep, which is returned if no score ends above 0.
                scores[type] = scores[type] + PhantomUtils.NextFloat(PhantomGame.Randy) * 0.5f;
                if (scores[type] > maxScore)
                {
                    best = type;
                    maxScore = scores[type];
                }
            }
            
            return best;
        }

        /// <summary>
        /// Root-mean-square distance of the sheep from the camera component's last known sheep
        /// center, mapped to 120/rms and capped at 1: an rms of 240 gives 0.5, and anything up to
        /// 120 gives 1.
        /// </summary>
        private float HeuristicFlockCohesian()
        {
            float sum = 0;
            foreach (var s in playState.Entities.Sheep)
            {
                sum += Vector2.DistanceSquared(CameraSheepFollowComponent.LastKnownSheepCenter, s.Position);
            }

            sum /= playState.Entities.Sheep.Count;
            sum = (float)Math.Sqrt(sum);

            return MathHelper.Clamp(120 / sum, 0, 1f);
        }

        private float HeuristicDistanceToTarget()
        {
            // 150 over the distance between the sheep center and the camera, capped at 1: 300
            // apart gives 0.5, and zero distance gives float infinity, which the clamp turns into
            // 1.
            return MathHelper.Clamp(150 / Vector2.Distance(CameraSheepFollowComponent.LastKnownSheepCenter, playState.Camera.Position), 0, 1f);
        }

        private float HeuristicSheepAmount()
        {
            // Rises linearly to 1 at 30 sheep; 15 sheep give 0.5.
            return MathHelper.Clamp(playState.Entities.Sheep.Count / 30f, 0, 1f);
        }

        private float HeuristicPastDangerSpawns()
        {
            // Reaches 1 after ten spawns.
            return MathHelper.Clamp(pastSpawns / 10f, 0, 1);
        }

        private int HeuristicBestSpawnAmount()
        {
            // Only the long-break branch of DetermineNextSpawnTime sets the timer above 20.
            if (spawnTimer > 20)
                return 2;
            return 1;
        }

        private void Spawn(DangerType spawnType)
        {

            switch(spawnType)
            {

                case DangerType.ExplodingSheep:
                    this.SpawnExplodingSheep();
                    break;

                case DangerType.DangerZone:
                    this.SpawnDangerZone();
                    break;

                case DangerType.WolfInDisguise:
                    this.SpawnWolfInDisguise();
                    break;

                case DangerType.Hunter:
                    this.SpawnHunter();
                    break;

                case DangerType.ZombieSheep:
                    this.SpawnZombie();
                    break;
            }

            // Recorded after the switch, so a type that matches no case is still recorded and
            // counted.
            LastSpawnType = dangerTypeName[(int)spawnType];
            lastSpawnType = spawnType;
            pastSpawns++;
        }

        private void DetermineNextSpawnTime()
        {
            bool wasShort = false;
            // The chance of a long break grows by 0.2 per consecutive normal interval and becomes
            // certain once shortSpawns reaches 5; with 3 it is 60%.
            if (shortSpawns > 4 || PhantomUtils.NextFloat(PhantomGame.Randy) < shortSpawns * 0.2f)
            {
                wasShort = true;
                shortSpawns = 0;
            }

            if (wasShort)
            {
                spawnTimer = 20f + (PhantomUtils.NextFloat(PhantomGame.Randy) * 10);
                return;
            }else
            {
                // A normal interval is 5–10 plus a bonus of 5 - pastSpawns, floored at 0. The
                // first draw (pastSpawns 0) gives 10–15, and once five or more dangers have
                // spawned it is 5–10.
                spawnTimer = 5f + (PhantomUtils.NextFloat(PhantomGame.Randy) * 5) + MathHelper.Clamp(5 - pastSpawns, 0, 5);
                shortSpawns += 1;
            }
        }

        public void SpawnExplodingSheep()
        {
            // Picks a random sheep index. The three sheep-based dangers attach a component to an
            // existing sheep rather than adding a new entity.
            int i = PhantomGame.Randy.Next(playState.Entities.Sheep.Count);

            playState.Entities.Sheep[i].AddComponent(new Exploding(10, 75));
        }

        public void SpawnWolfInDisguise()
        {
            int i = PhantomGame.Randy.Next(playState.Entities.Sheep.Count);

            playState.Entities.Sheep[i].AddComponent(new SecretWolf());
        }

        public void SpawnZombie()
        {
            int i = PhantomGame.Randy.Next(playState.Entities.Sheep.Count);

            playState.Entities.Sheep[i].AddComponent(new Zombie());
        }
        
        public void SpawnDangerZone()
        {
            // Four zones, each offset from the camera position by a random vector scaled by a
            // random factor of up to 400; the two numeric constructor values fall in 11–13 and
            // 50–100.
            for (int i = 0; i < 4; i++)
            {

                Vector2 position = playState.Camera.Position;
                position += PhantomUtils.NextVector2(PhantomGame.Randy) * PhantomUtils.NextFloat(PhantomGame.Randy) * 400;


                Entity meteorStrike =
                    new DangerZone(
                        position,
                        12 + PhantomUtils.NextFloat(PhantomGame.Randy) - PhantomUtils.NextFloat(PhantomGame.Randy),
                        50 + PhantomUtils.NextFloat(PhantomGame.Randy) * 50);
                playState.Entities.AddComponent(meteorStrike);
            }
        }

        public bool SpawnHunter()
        {
            List<Vector2> validTiles = new List<Vector2>();
            int i;
            for (i = 0; i < playState.Entities.HunterSpawnPoints.Count; i++)
            {
                // Only spawn points more than 600 from the camera qualify. If none do, it returns
                // false without spawning, and Spawn discards that result.
                if ((playState.Entities.HunterSpawnPoints[i] - playState.Camera.Position).Length() > 600)
                {
                    validTiles.Add(playState.Entities.HunterSpawnPoints[i]);
                }
            }

            if (validTiles.Count > 0)
            {
                int v = PhantomGame.Randy.Next(validTiles.Count);
                playState.Entities.AddComponent(new Hunter(validTiles[v]));

                return true;
            }

            return false;
        }
    }
}

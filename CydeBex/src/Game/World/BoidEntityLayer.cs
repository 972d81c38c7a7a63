/*
 * An entity layer that keeps typed lists of its sheep, players and hunters as entities are added
 * or removed. Boid reads these lists every frame. It also registers a console command that prints
 * the player positions, and it can resize the layer from tile counts.
 */
using System;
using System.Collections.Generic;
using Phantom.Core;
using Phantom.Graphics;
using Phantom.Physics;
using CydeBex.Game.Entities;
using Microsoft.Xna.Framework;
using Phantom.Misc;

namespace CydeBex.Game.World
{
    public class BoidEntityLayer : EntityLayer
    {

        public BoidEntityLayer(Renderer renderer, Integrator integrator)
            : base(renderer, integrator)
        {
            PhantomGame.Game.Console.Register("player_locations", "Print location of players", args =>
            {
                foreach (Entities.Player p in Players)
                {
                    PhantomGame.Game.Console.AddLine("Player " + p.CharacterIndex + ": " + p.Position);
                }
            });
        }

        public IList<Sheep> Sheep = new List<Sheep>();
        public IList<Player> Players = new List<Player>();
        public IList<Hunter> Hunters = new List<Hunter>();

        public List<Vector2> SpawnPoints = new List<Vector2>();
        public List<Vector2> HunterSpawnPoints = new List<Vector2>();

        protected override void OnComponentAdded(Component component)
        {
            base.OnComponentAdded(component);

            Entity entity = component as Entity;
            // A sheep is listed only if it already carries a Boid when added, so a Boid attached
            // later leaves it out of the flock.
            if (entity != null && entity is Entities.Sheep && entity.GetComponentByType<Entities.Boids.Boid>() != null)
                Sheep.Add(entity as Entities.Sheep);

            if (entity != null && entity is Player)
                Players.Add(entity as Player);

            if (entity != null && entity is Hunter)
                Hunters.Add(entity as Hunter);
        }
        protected override void OnComponentRemoved(Component component)
        {
            base.OnComponentRemoved(component);

            Entity entity = component as Entity;
            // Removal does not check for a Boid; List.Remove simply returns false for a sheep that
            // was never listed.
            if (entity != null && entity is Entities.Sheep)
                Sheep.Remove(entity as Sheep);

            if (entity != null && entity is Player)
                Players.Remove(entity as Player);

            if (entity != null && entity is Hunter)
                Hunters.Remove(entity as Hunter);
        }

        internal void ChangeSize(int width, int height)
        {
            // Sizes are given in tiles and stored in world units, so 10 tiles become 10 *
            // PlayState.TileSize.
            Properties.SetFloat("Width", width * PlayState.TileSize);
            Properties.SetFloat("Height", height * PlayState.TileSize);

            HandleMessage(999);
        }
    }
}

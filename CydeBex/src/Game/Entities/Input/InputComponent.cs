/*
 * Input component that hands control from one player to another. On being added it caches its
 * entity as a Player and finds the ancestor PlayState. CycleCharacter then moves this component to
 * another player and leaves an autopilot behind.
 */
using Phantom.Core;
using Phantom.Graphics;
using Phantom.Misc;
using Phantom.Physics;
using Microsoft.Xna.Framework;
using CydeBex.Game.World;
using Microsoft.Xna.Framework.Graphics;
using CydeBex.Game.Entities.Components;
using CydeBex.Game.Entities.PlayerPowers;
using CydeBex.Graphics;

namespace CydeBex.Game.Entities.Input
{
    public class InputComponent : EntityComponent
    {
        protected Player player;
        protected CydeBex.Game.World.PlayState state;

        public override void OnAdd(Component parent)
        {
            base.OnAdd(parent);
            player = Entity as Player;
            state = this.Entity.GetAncestor<PlayState>();
        }

        /// <summary>
        /// Searches for the next player without an InputComponent, wrapping in direction dir.
        /// Adding Count before the modulo keeps the index non-negative: with 4 players, index 0 and
        /// dir -1 gives (0-1+4)%4 = 3. If every other player already has input, the search ends
        /// back at the current index.
        /// </summary>
        protected void CycleCharacter(int dir)
        {
            int nextIndex = player.CharacterIndex;
            do
            {
                nextIndex += dir;
                nextIndex += state.Entities.Players.Count;
                nextIndex %= state.Entities.Players.Count;
            }
            while (nextIndex != player.CharacterIndex && state.Entities.Players[nextIndex].GetComponentByType<InputComponent>() != null);
            // The old player gets a SimpleAutoPilot and the new one loses its autopilots. If the
            // search came back to the same player, that player ends up with this component again.
            player.RemoveComponent(this);
            player.AddComponent(new SimpleAutoPilot());
            player = state.Entities.Players[nextIndex];
            player.AddComponent(this);
            player.RemoveAllComponentsByType<SimpleAutoPilot>();
        }
    }
}

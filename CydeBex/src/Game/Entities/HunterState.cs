/*
 * Enumerates a hunter's behaviour states; Roaming is zero, so default(HunterState) is Roaming.
 */
using Microsoft.Xna.Framework;
namespace CydeBex.Game.Entities
{
    public enum HunterState
    {
        Roaming,
        Hunting,
        Fleeing,
        Eating
    }
}

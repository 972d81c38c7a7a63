/*
 * Enumerates the effects a sheep can carry; None is zero, so it is the default.
 */
using Microsoft.Xna.Framework;
namespace CydeBex.Game.Entities.Components
{
    public enum SheepEffect
    {
        None,
        Wolf,
        Exploding,
        AlmostExploding,
        Zombie,
        Black
    }
}

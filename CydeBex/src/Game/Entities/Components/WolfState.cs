/*
 * Enumerates the states a wolf can be in; Hidden is zero, the default value.
 */
using Microsoft.Xna.Framework;
namespace CydeBex.Game.Entities.Components
{
    public enum WolfState
    {
        Hidden,
        Revealed,
        Eating,
        Satisfied,
        Hunting,
        Waiting
    }
}

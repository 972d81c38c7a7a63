using Microsoft.Xna.Framework.Input;

namespace CydeBex.Game.Menu
{
    /// <summary>
    /// The gamepad buttons that count as "any button" on the splash and title screens
    /// (the stick directions are left out, so a drifting stick presses nothing).
    /// </summary>
    static class InputComponent
    {
        public static readonly Buttons[] AllGamePadButtons = new Buttons[]
        {
            Buttons.A, Buttons.B, Buttons.X, Buttons.Y,
            Buttons.Start, Buttons.Back, Buttons.BigButton,
            Buttons.LeftShoulder, Buttons.RightShoulder, Buttons.LeftTrigger, Buttons.RightTrigger,
            Buttons.LeftStick, Buttons.RightStick,
            Buttons.DPadUp, Buttons.DPadDown, Buttons.DPadLeft, Buttons.DPadRight
        };
    }
}

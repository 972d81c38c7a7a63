// Stand-in for the Phantom engine (not in the repo): written only from its callers.
using System;

namespace Phantom.Utils
{
    /// <summary>
    /// Easing curves mapping t in [0, 1] onto [0, 1].
    /// </summary>
    public static class TweenFunctions
    {
        /// <summary>
        /// Sine ease-in-out: slow at both ends.
        /// </summary>
        public static float SinoidInOut(float t)
        {
            return 0.5f - 0.5f * (float)Math.Cos(t * Math.PI);
        }

        /// <summary>
        /// Sine ease-out: fast at the start, slow at the end.
        /// </summary>
        public static float SinoidOut(float t)
        {
            return (float)Math.Sin(t * Math.PI * 0.5);
        }
    }
}

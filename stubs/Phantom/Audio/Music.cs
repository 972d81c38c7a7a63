// Stand-in for the Phantom engine (not in the repo): written only from its callers.
using Microsoft.Xna.Framework.Audio;
using Phantom.Core;

namespace Phantom.Audio
{
    /// <summary>
    /// One looping music track at a time, started by file name.
    /// </summary>
    public static class Music
    {
        private const float FadeTime = 1f;

        private static string playingName;
        private static SoundEffectInstance playing;
        private static bool fading;

        /// <summary>
        /// Starts the registered track looping; the track already playing is stopped, unless it is this one.
        /// </summary>
        public static void Start(string name)
        {
            if (playing != null && playingName == name && !fading)
                return;
            Stop(false);
            playing = Phantom.Audio.Audio.Tracks[name].CreateInstance();
            playingName = name;
            playing.IsLooped = true;
            playing.Play();
        }

        /// <summary>
        /// Stops the music, at once or fading out over a second.
        /// </summary>
        public static void Stop(bool fade = true)
        {
            if (playing == null)
                return;
            if (fade)
            {
                fading = true;
                return;
            }
            playing.Stop();
            playing.Dispose();
            playing = null;
            playingName = null;
            fading = false;
        }

        /// <summary>
        /// Added to the game by Audio.Initialize: turns the volume of a fading track down each update.
        /// </summary>
        internal class Fader : Component
        {
            public override void Update(float elapsed)
            {
                if (fading)
                {
                    float volume = playing.Volume - elapsed / FadeTime;
                    if (volume <= 0)
                        Stop(false);
                    else
                        playing.Volume = volume;
                }
                base.Update(elapsed);
            }
        }
    }
}

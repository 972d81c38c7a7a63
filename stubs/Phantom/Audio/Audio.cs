// Stand-in for the Phantom engine (not in the repo): written only from its callers.
using System.Collections.Generic;
using System.IO;
using Microsoft.Xna.Framework.Audio;

namespace Phantom.Audio
{
    /// <summary>
    /// Registers sounds and music by asset path ("Sounds/baf0", "Music/music") and keeps them under their
    /// file name ("baf0", "music"), the name Sound.Play and Music.Start use. Assets are loaded through the
    /// game's content manager as .wav files. The group name is not used.
    /// </summary>
    public static class Audio
    {
        internal class RegisteredSound
        {
            public SoundEffect Effect;
            public float Volume;
            public int MaxInstances;
            public List<SoundEffectInstance> Playing = new List<SoundEffectInstance>();
        }

        internal static Dictionary<string, RegisteredSound> Sounds = new Dictionary<string, RegisteredSound>();
        internal static Dictionary<string, SoundEffect> Tracks = new Dictionary<string, SoundEffect>();

        private static Phantom.Core.PhantomGame game;

        /// <summary>
        /// Binds the audio to the game whose content manager loads the assets; music fades run from the game's updates.
        /// </summary>
        public static void Initialize(Phantom.Core.PhantomGame game)
        {
            Audio.game = game;
            game.AddComponent(new Music.Fader());
        }

        public static void RegisterMusic(string group, string assetName)
        {
            Tracks[Path.GetFileName(assetName)] = game.Content.Load<SoundEffect>(assetName);
        }

        /// <summary>
        /// volume is used when a sound is played with volume -1; at most maxInstances copies play at once.
        /// </summary>
        public static void RegisterSound(string group, string assetName, float volume, int maxInstances = 4)
        {
            RegisteredSound sound = new RegisteredSound();
            sound.Effect = game.Content.Load<SoundEffect>(assetName);
            sound.Volume = volume;
            sound.MaxInstances = maxInstances;
            Sounds[Path.GetFileName(assetName)] = sound;
        }
    }
}

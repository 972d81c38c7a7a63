// Stand-in for the Phantom engine (not in the repo): written only from its callers.
using Microsoft.Xna.Framework.Audio;

namespace Phantom.Audio
{
    /// <summary>
    /// Plays registered sounds by file name.
    /// </summary>
    public static class Sound
    {
        /// <summary>
        /// Plays the sound at the given volume (-1: its registered volume) and pan (-1 left .. 1 right),
        /// unless its registered number of copies is already playing. Unregistered names play nothing.
        /// </summary>
        public static void Play(string name, float volume, float pan = 0)
        {
            Phantom.Audio.Audio.RegisteredSound sound;
            if (!Phantom.Audio.Audio.Sounds.TryGetValue(name, out sound))
                return;
            sound.Playing.RemoveAll(Finished);
            if (sound.Playing.Count >= sound.MaxInstances)
                return;
            SoundEffectInstance instance = sound.Effect.CreateInstance();
            instance.Volume = volume < 0 ? sound.Volume : volume;
            instance.Pan = pan;
            instance.Play();
            sound.Playing.Add(instance);
        }

        private static bool Finished(SoundEffectInstance instance)
        {
            if (instance.State != SoundState.Stopped)
                return false;
            instance.Dispose();
            return true;
        }
    }
}

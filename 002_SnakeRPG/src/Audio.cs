/*
 * Loads a fixed list of sound effects and music tracks into two name-keyed dictionaries and plays
 * them by name. LoadContent must run once before Play or Start; calling it a second time throws,
 * because Dictionary.Add rejects keys it already holds. Sound effects fire and forget. Music goes
 * through a single shared instance, so starting a track always stops and disposes the one before
 * it.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;

namespace SnakeRPG
{
    public static class Audio
    {
        /// <summary>
        /// Keys are the exact strings in soundEffects, so Play must be given the same lowercase
        /// names.
        /// </summary>
        private static Dictionary<string, SoundEffect> sounds = new Dictionary<string, SoundEffect>();
        private static Dictionary<string, SoundEffect> musics = new Dictionary<string, SoundEffect>();
        /// <summary>
        /// The one music instance that is playing, or null. Stop and Start are the only places that
        /// replace it.
        /// </summary>
        private static SoundEffectInstance currentMusic = null;

        private static string[] soundEffects = new string[]
        {
            "coin",
            "death",
            "gethit",
            "hitenemy",
            "levelup",
            "powerup",
            "heal",
            "pay",
            "select",
            "cursor"
        };

        private static string[] musicFiles = new string[]
        {
            "EnterTheDungeon",
            "Fields",
            "GrandVictory",
            "Nature",
            "Preparations",
            "StartOfALegend",
            "TheSlimeKing",
            "Welcome"
        };

        /// <summary>
        /// Asset paths are built as folder plus name, for example "Audio/coin" or "Music/Fields".
        /// </summary>
        public static void LoadContent(ContentManager content)
        {
            for (int i = 0; i < soundEffects.Length; i++)
            {
                sounds.Add(soundEffects[i], content.Load<SoundEffect>("Audio/" + soundEffects[i]));
            }

            for (int i = 0; i < musicFiles.Length; i++)
            {
                // Music keys are lowercased here, so Start expects lowercase
                // names such as "theslimeking", while the asset path keeps the original casing.
                musics.Add(musicFiles[i].ToLower(), content.Load<SoundEffect>("Music/" + musicFiles[i]));
            }
        }

        /// <summary>
        /// An unknown name is ignored without an error. A known name starts a new fire-and-forget
        /// playback each time, so quick repeated calls overlap.
        /// </summary>
        public static void Play(string sound)
        {
            if (sounds.ContainsKey(sound)) sounds[sound].Play();
        }

        /// <summary>
        /// Each call makes a new instance from the loaded SoundEffect, so the track starts from the
        /// beginning even if that same track was already playing.
        /// </summary>
        public static void Start(string music, bool loop = true)
        {
            // Runs before the lookup, so an unknown track name leaves no music playing at all.
            Stop();
            if (musics.ContainsKey(music))
            {
                currentMusic = musics[music].CreateInstance();
                currentMusic.IsLooped = loop;
                currentMusic.Play();
            }
        }

        /// <summary>
        /// Can be called at any time, including when no music is playing.
        /// </summary>
        public static void Stop()
        {
            if (currentMusic != null)
            {
                currentMusic.Stop();
                currentMusic.Dispose();
            }
            // Cleared in both branches so a disposed instance is never touched again.
            currentMusic = null;
        }
    }
}

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Input;
using SnakeRPG;
using VBXSE;
using static Tests.Helpers;

namespace Tests
{
    /// <summary>
    /// The game's own Game1 and Main, driven frame by frame with keys put into MonoGame's key list.
    /// </summary>
    public class Play : IDisposable
    {
        public Game1 game;
        List<Keys> keys;

        /// <summary>Starts the game; with start, chooses NEW GAME and file 1 on the title screen.</summary>
        public Play(bool start = true, bool newFolder = true)
        {
            if (newFolder) NewWorkFolder();
            game = NewGame();
            keys = Get<List<Keys>>(typeof(Keyboard), "_keys");
            Set(typeof(Main), "titleScreenTimer", 3.1f);
            if (start) Choose(0, 0);
        }

        /// <summary>Picks an option and then a file slot on the title screen.</summary>
        public void Choose(int option, int slot)
        {
            Press(Keys.Up);
            for (int i = 0; i < option; i++) Press(Keys.Down);
            Press(Keys.Enter);
            for (int i = 0; i < slot; i++) Press(Keys.Down);
            Press(Keys.Enter);
        }

        public void Frame(float milliseconds = 16)
        {
            Call(game, "Update", new GameTime(TimeSpan.Zero, TimeSpan.FromMilliseconds(milliseconds)));
        }

        public void Press(params Keys[] pressed)
        {
            keys.AddRange(pressed);
            Frame(0);
            keys.Clear();
            Frame(0);
        }

        public static T S<T>(string name) { return Get<T>(typeof(Main), name); }
        public SnakeRPG.Snake Snake { get { return S<SnakeRPG.Snake>("snake"); } }
        public Map Map { get { return S<Map>("map"); } }
        public string Message { get { return string.Join(" ", S<GText[]>("textMessages").Select(t => t.text)); } }

        /// <summary>Puts an entity on the cell east of the head and moves the head east into it.</summary>
        public Entity Bump(Entity.EntityPresets preset, int parameterInt = 0, string parameterString = "")
        {
            Entity entity = new Entity(preset, Snake.x + 1, Snake.y);
            entity.parameterInt = parameterInt;
            entity.parameterString = parameterString;
            Map.entities.Add(entity);
            Main.MoveSnake(1, 0);
            return entity;
        }

        /// <summary>True when the named sound effect is among those MonoGame is playing.</summary>
        public static bool Played(string sound)
        {
            SoundEffect effect = Get<Dictionary<string, SoundEffect>>(typeof(Audio), "sounds")[sound];
            Type pool = typeof(SoundEffect).Assembly.GetType("Microsoft.Xna.Framework.Audio.SoundEffectInstancePool");
            return Get<List<SoundEffectInstance>>(pool, "_playingInstances").Any(i => Get<SoundEffect>(i, "_effect") == effect);
        }

        /// <summary>Writes an all-grass map with the given neighbours (index y * 3 + x) and music.</summary>
        public static void WriteMap(string name, string music, params (int slot, string file)[] neighbors)
        {
            using (var writer = new BinaryWriter(File.Create("maps/" + name)))
            {
                writer.Write("SNAKERPG".ToCharArray());
                writer.Write((byte)4);
                for (int i = 0; i < 9; i++)
                    writer.Write(neighbors.Where(n => n.slot == i).Select(n => n.file).FirstOrDefault() ?? "");
                writer.Write(music);
                writer.Write(new byte[] { 30, 20 });
                writer.Write(Enumerable.Repeat((byte)4, 600).ToArray());
                writer.Write(new byte[600]);
            }
        }

        public void Dispose()
        {
            game.Dispose();
        }
    }
}

using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Graphics;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// Reaches the programs' private members, and gives each test a fresh working folder with the
    /// game's maps, since the game reads maps/ and writes its saves there.
    /// </summary>
    public static class Helpers
    {
        public static readonly string Root = FindRoot();

        static string FindRoot()
        {
            string dir = AppContext.BaseDirectory;
            while (!File.Exists(Path.Combine(dir, "SnakeRPG.slnx"))) dir = Path.GetDirectoryName(dir);
            return dir;
        }

        public static string NewWorkFolder()
        {
            string dir = Path.Combine(Path.GetTempPath(), "snakerpg-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(dir, "maps"));
            foreach (string map in Directory.GetFiles(Path.Combine(Root, "002_SnakeRPG", "maps")))
                File.Copy(map, Path.Combine(dir, "maps", Path.GetFileName(map)));
            Environment.CurrentDirectory = dir;
            return dir;
        }

        const BindingFlags ALL = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;

        public static T Get<T>(object target, string name)
        {
            Type type = target as Type ?? target.GetType();
            return (T)type.GetField(name, ALL).GetValue(target is Type ? null : target);
        }

        public static void Set(object target, string name, object value)
        {
            Type type = target as Type ?? target.GetType();
            FieldInfo field = type.GetField(name, ALL);
            if (field.FieldType.IsEnum) value = Enum.ToObject(field.FieldType, value);
            field.SetValue(target is Type ? null : target, value);
        }

        public static object Call(object target, string name, params object[] args)
        {
            Type type = target as Type ?? target.GetType();
            return type.GetMethod(name, ALL).Invoke(target is Type ? null : target, args);
        }

        /// <summary>The game's own Game1 after its first frame, on its title screen.</summary>
        public static SnakeRPG.Game1 NewGame()
        {
            Reset(typeof(SnakeRPG.Main));
            Reset(typeof(SnakeRPG.Audio));
            // A disposed Game closes OpenAL but leaves MonoGame's sound system marked as open.
            Set(typeof(SoundEffect), "_systemState", 0);
            var game = new SnakeRPG.Game1();
            game.Content.RootDirectory = Path.Combine(Root, "002_SnakeRPG", "Content");
            game.RunOneFrame();
            return game;
        }

        /// <summary>Draws one frame of the game into a texture and reads one pixel of it.</summary>
        public static Color PixelAt(Game game, int x, int y)
        {
            var target = new RenderTarget2D(game.GraphicsDevice, 1280, 720);
            game.GraphicsDevice.SetRenderTarget(target);
            Call(game, "Draw", new GameTime());
            game.GraphicsDevice.SetRenderTarget(null);
            Color[] pixel = new Color[1];
            target.GetData(0, new Rectangle(x, y, 1, 1), pixel, 0, 1);
            return pixel[0];
        }

        static Dictionary<FieldInfo, object> initialValues = new Dictionary<FieldInfo, object>();

        /// <summary>
        /// Gives a static class back the field values it started with (taken on the first call),
        /// with new copies of its arrays and new empty collections, as at a new start of the program.
        /// </summary>
        public static void Reset(Type type)
        {
            foreach (FieldInfo field in type.GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static))
            {
                if (field.IsLiteral) continue;
                if (!initialValues.ContainsKey(field))
                    initialValues[field] = field.GetValue(null) is Array start ? start.Clone() : field.GetValue(null);
                object value = initialValues[field];
                if (value is Array array)
                    value = array.Clone();
                else if (value is System.Collections.ICollection)
                    value = Activator.CreateInstance(value.GetType());
                field.SetValue(null, value);
            }
        }
    }
}

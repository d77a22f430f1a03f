using System;
using System.IO;
using System.Reflection;
using Microsoft.Xna.Framework;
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
            type.GetField(name, ALL).SetValue(target is Type ? null : target, value);
        }

        public static object Call(object target, string name, params object[] args)
        {
            Type type = target as Type ?? target.GetType();
            return type.GetMethod(name, ALL).Invoke(target is Type ? null : target, args);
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

        /// <summary>Runs a static class's field initializers again, as at a new start.</summary>
        public static void Reset(Type type)
        {
            type.TypeInitializer.Invoke(null, null);
        }
    }
}

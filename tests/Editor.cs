using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using LevelEditor;
using static Tests.Helpers;

namespace Tests
{
    /// <summary>
    /// The level editor's own Game1 in a fresh working folder, driven frame by frame: keys through
    /// MonoGame's key list, mouse buttons as real X input (xdotool), the wheel through its value.
    /// </summary>
    public class Editor : IDisposable
    {
        public Game1 game = new Game1();
        public StringWriter log = new StringWriter();
        List<Keys> keys = Get<List<Keys>>(typeof(Keyboard), "_keys");

        public Editor(string fileName = "", bool newFolder = true)
        {
            if (newFolder) NewWorkFolder();
            Console.SetOut(log);
            game.fileName = fileName;
            Set(typeof(Mouse), "ScrollY", 0);
            game.Content.RootDirectory = Path.Combine(Root, "001_LevelEditor", "Content");
            game.RunOneFrame();
        }

        /// <summary>Takes in the window's events, as the game loop does, then runs Update.</summary>
        public void Frame()
        {
            Call(Get<object>(game, "Platform"), "SdlRunLoop");
            Call(game, "Update", new GameTime());
        }

        public void Press(params Keys[] pressed)
        {
            keys.AddRange(pressed);
            Frame();
            keys.Clear();
            Frame();
        }

        /// <summary>Types text, then Enter; '!' is Shift+1.</summary>
        public void Type(string text, bool enter = true)
        {
            foreach (char c in text)
            {
                if (c == '!') Press(Keys.LeftShift, Keys.D1);
                else if (c == ' ') Press(Keys.Space);
                else if (c == '.') Press(Keys.OemPeriod);
                else if (c == '?') Press(Keys.OemQuestion);
                else if (char.IsDigit(c)) Press(Keys.D0 + (c - '0'));
                else Press(Keys.A + (c - 'a'));
            }
            if (enter) Press(Keys.Enter);
        }

        /// <summary>Holds a mouse button (1 left, 3 right) over map cell x, y for one frame.</summary>
        public void Click(int button, int x, int y)
        {
            Rectangle window = game.Window.ClientBounds;
            Xdotool("mousemove " + (window.X + 128 + x * 32 + 16) + " " + (window.Y + y * 32 + 16) + " mousedown " + button);
            Frame();
            Xdotool("mouseup " + button);
            Frame();
        }

        public void Wheel(int steps)
        {
            for (int i = 0; i < Math.Abs(steps); i++)
            {
                Set(typeof(Mouse), "ScrollY", Get<int>(typeof(Mouse), "ScrollY") + Math.Sign(steps) * 120);
                Frame();
            }
        }

        static void Xdotool(string arguments)
        {
            Process.Start("xdotool", arguments).WaitForExit();
            System.Threading.Thread.Sleep(20);
        }

        public Game1.TileType Tile(int x, int y) { return Get<Game1.TileType[,]>(game, "mapTiles")[x, y]; }
        public Game1.TileType Entity(int x, int y) { return Get<Game1.TileType[,]>(game, "mapEntities")[x, y]; }
        public string[,] Neighbors { get { return Get<string[,]>(game, "neighboringMaps"); } }
        public Game1.TileType Chosen { get { return Get<Game1.TileType>(game, "chosenTile"); } }

        public void Dispose()
        {
            game.Dispose();
            Console.SetOut(new StreamWriter(Console.OpenStandardOutput()) { AutoFlush = true });
        }
    }
}

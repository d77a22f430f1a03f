/*
 * A static registry and renderer for engine objects. Initialize binds it to a game and sets the
 * back-buffer size. LoadContent then creates the sprite batch and loads the font. The Create
 * methods load textures by content name and register the new objects. Each frame, Update advances
 * every sprite's animation by the elapsed milliseconds, and Draw renders the enabled objects from
 * highest to lowest depth, subtracting the camera offset from unlocked positions. All of this
 * state is static, so it is shared by every game created in the process.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace VBXSE
{
    /// <summary>
    /// Keeps every created sprite and text, advances their animations and draws the enabled ones,
    /// lowest depth in front, shifted by the camera unless their position is locked.
    /// </summary>
    public static class SpriteEngine
    {
        public const int DEFAULT_WIDTH = 1280;
        public const int DEFAULT_HEIGHT = 720;

        public static SpriteFont spriteFont = null;
        public static SamplerState samplerState = SamplerState.LinearClamp;
        public static float cameraOffsetX = 0;
        public static float cameraOffsetY = 0;

        private static Game game = null;
        private static GraphicsDeviceManager graphics = null;
        private static SpriteBatch spriteBatch = null;
        private static List<GObject> gobjects = new List<GObject>();

        public static void Initialize(Game game, int width, int height)
        {
            SpriteEngine.game = game;
            // The preferred size set here takes effect when the graphics device is created.
            graphics = new GraphicsDeviceManager(game);
            graphics.PreferredBackBufferWidth = width;
            graphics.PreferredBackBufferHeight = height;
            // The object list and camera are static and outlive earlier games, so they are reset
            // here for each new game.
            gobjects.Clear();
            cameraOffsetX = 0;
            cameraOffsetY = 0;
        }

        public static void LoadContent()
        {
            // This needs game.GraphicsDevice, so it must run after the device exists. CreateGText
            // depends on the font loaded here.
            spriteBatch = new SpriteBatch(game.GraphicsDevice);
            spriteFont = game.Content.Load<SpriteFont>("font");
        }

        public static void Update(GameTime gameTime)
        {
            float milliseconds = (float)gameTime.ElapsedGameTime.TotalMilliseconds;
            foreach (Sprite sprite in gobjects.OfType<Sprite>()) sprite.Animate(milliseconds);
        }

        public static void Draw(GameTime gameTime)
        {
            // Deferred mode draws in call order, so the sort below decides stacking: the lowest
            // depth is drawn last and ends up in front.
            spriteBatch.Begin(SpriteSortMode.Deferred, BlendState.AlphaBlend, samplerState);
            // OrderByDescending is stable, so objects of equal depth keep their creation order.
            foreach (GObject gobject in gobjects.Where(g => g.enabled).OrderByDescending(g => g.depth))
            {
                // Example: with the camera at (100, 0), an object at (150, 40) is drawn at (50,
                // 40). A locked object, such as a default GText, is drawn at its own position.
                Vector2 camera = gobject.positionLocked ? Vector2.Zero : new Vector2(cameraOffsetX, cameraOffsetY);
                gobject.Draw(spriteBatch, gobject.position - camera);
            }
            spriteBatch.End();
        }

        public static Sprite CreateSprite(string name)
        {
            return CreateMultiSprite(new string[] { name });
        }

        public static Sprite CreateSprite(string name, Vector2 position, float scale)
        {
            // The position is truncated to whole pixels, so (3.7, 2.2) becomes (3, 2).
            return CreateMultiSprite(new string[] { name }, (int)position.X, (int)position.Y, scale);
        }

        public static Sprite CreateMultiSprite(string[] names)
        {
            return CreateMultiSprite(names, 0, 0);
        }

        public static Sprite CreateMultiSprite(string[] names, int x, int y)
        {
            return CreateMultiSprite(names, x, y, 1f);
        }

        public static Sprite CreateMultiSprite(string[] names, int x, int y, float scale)
        {
            // Each image's index matches its name's index, which Sprite.Animate relies on when it
            // looks up names.
            Texture2D[] images = names.Select(name => game.Content.Load<Texture2D>(name)).ToArray();
            return Add(new Sprite(names, images, scale), x, y);
        }

        public static GText CreateGText(string text, int x, int y)
        {
            return Add(new GText(text, spriteFont), x, y);
        }

        private static T Add<T>(T gobject, int x, int y) where T : GObject
        {
            gobject.SetPosition(x, y);
            gobjects.Add(gobject);
            return gobject;
        }

        public static void EraseGObject(GObject gobject)
        {
            // List.Remove drops the first matching reference and does nothing if the object is
            // absent.
            gobjects.Remove(gobject);
        }

        public static void Log(string message)
        {
            Console.WriteLine(message);
        }

        public static void ToggleFullscreen()
        {
            graphics.ToggleFullScreen();
        }
    }
}

/*
 * Runs the game on the platform's game loop. The constructor sets up the content root and a
 * 1280x720 sprite engine. LoadContent loads graphics, then audio, then initializes the game state.
 * Each frame, game logic in Main.Update runs before the sprite engine updates and draws.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using VBXSE;

namespace SnakeRPG
{
    public class Game1 : Game
    {
        public Game1()
            : base()
        {
            Content.RootDirectory = "Content";
            // Runs in the constructor, before Initialize and LoadContent, so the engine exists
            // before anything loads into it.
            SpriteEngine.Initialize(this, 1280, 720);
        }

        protected override void Initialize()
        {
            base.Initialize();
        }

        /// <summary>
        /// Main.Initialize runs last, after SpriteEngine.LoadContent and Audio.LoadContent.
        /// </summary>
        protected override void LoadContent()
        {
            SpriteEngine.LoadContent();
            Audio.LoadContent(Content);
            Main.Initialize();
        }
        
        protected override void UnloadContent()
        {
        }
        
        protected override void Update(GameTime gameTime)
        {
            // Main receives elapsed time in milliseconds, the unit that Entity.Update and
            // Particle.Update expect.
            Main.Update((float)gameTime.ElapsedGameTime.TotalMilliseconds);
            // When Main clears its running flag, the game exits.
            if (!Main.running) Exit();
            SpriteEngine.Update(gameTime);
            base.Update(gameTime);
        }
        
        protected override void Draw(GameTime gameTime)
        {
            GraphicsDevice.Clear(Color.Black);
            SpriteEngine.Draw(gameTime);
            base.Draw(gameTime);
        }
    }
}

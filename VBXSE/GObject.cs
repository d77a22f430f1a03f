/*
 * Base class for every drawable engine object. It holds world position, depth, tint and the
 * enabled and camera-lock flags. Subclasses only implement Draw, which receives a screen position
 * the caller has already worked out.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace VBXSE
{
    /// <summary>
    /// Anything the engine draws: position is the top-left corner in world pixels.
    /// </summary>
    public abstract class GObject
    {
        public Vector2 position = Vector2.Zero;
        public float depth = 0;
        public bool enabled = true;
        /// <summary>
        /// When true, SpriteEngine.Draw skips the camera offset, so the object stays fixed on
        /// screen.
        /// </summary>
        public bool positionLocked = false;
        public Color color = Color.White;

        public void SetPosition(float x, float y)
        {
            position = new Vector2(x, y);
        }

        public void SetX(float x)
        {
            position.X = x;
        }

        public void SetY(float y)
        {
            position.Y = y;
        }

        public abstract void Draw(SpriteBatch spriteBatch, Vector2 screenPosition);
    }
}

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace VBXSE
{
    /// <summary>
    /// A line of text in the engine's font. Texts are screen-fixed HUD by default and start in
    /// front of sprites left at the default depth.
    /// </summary>
    public class GText : GObject
    {
        public string text = "";
        public float scale = 1;

        private SpriteFont font;

        public GText(string text, SpriteFont font)
        {
            this.text = text;
            this.font = font;
            positionLocked = true;
            depth = -1000;
        }

        public override void Draw(SpriteBatch spriteBatch, Vector2 screenPosition)
        {
            spriteBatch.DrawString(font, text, screenPosition, color, 0, Vector2.Zero, scale, SpriteEffects.None, 0);
        }
    }
}

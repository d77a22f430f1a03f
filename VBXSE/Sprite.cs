/*
 * Draws one image from a preloaded set, picked by currentImage, which an active animation
 * recomputes from elapsed time. AddAnimation registers animations by key. ChangeAnimation selects
 * one and restarts it at its first frame. Animate, fed elapsed milliseconds each frame, turns the
 * timer into an image index.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace VBXSE
{
    /// <summary>
    /// One or more images, of which currentImage is drawn; rotation turns it about its centre.
    /// </summary>
    public class Sprite : GObject
    {
        public int currentImage = 0;
        public float rotation = 0;
        public float scale = 1;

        private string[] names;
        private Texture2D[] images;
        private Dictionary<string, Animation> animations = new Dictionary<string, Animation>();
        private Animation animation = null;
        private float animationTimer = 0;

        public Sprite(string[] names, Texture2D[] images, float scale)
        {
            this.names = names;
            this.images = images;
            this.scale = scale;
        }

        public void AddAnimation(string name, Animation animation)
        {
            animations[name] = animation;
        }

        public void ChangeAnimation(string name)
        {
            animation = animations[name];
            animationTimer = 0;
            Animate(0);
        }

        public void Animate(float milliseconds)
        {
            if (animation == null) return;
            animationTimer += milliseconds;
            // Example: with frameLength 175, frameCount 2 and a timer of 400, (int)2.28 gives 2
            // and 2 % 2 gives frame 0, so the animation loops.
            int frame = (int)(animationTimer / animation.frameLength) % animation.frameCount;
            // Frames are taken as consecutive entries of names from firstImageName on, so an
            // animation's images must be listed next to each other.
            currentImage = Array.IndexOf(names, animation.firstImageName) + frame;
        }

        public override void Draw(SpriteBatch spriteBatch, Vector2 screenPosition)
        {
            Texture2D image = images[currentImage];
            Vector2 origin = new Vector2(image.Width / 2f, image.Height / 2f);
            // Rotation turns about origin, so origin is the image centre. Adding origin * scale
            // back keeps screenPosition as the top-left corner of the scaled image.
            spriteBatch.Draw(image, screenPosition + origin * scale, null, color, rotation, origin, scale, SpriteEffects.None, 0);
        }
    }
}

/*
 * Drives short-lived floating text: each particle moves its engine object by a speed in pixels per
 * second and counts down a lifetime in seconds. When the lifetime runs out, it erases the object
 * and marks itself expired. SpawnDamageParticle makes the damage number that rises from an entity
 * when it is hit.
 */
using System;
using Microsoft.Xna.Framework;
using VBXSE;

namespace SnakeRPG
{
    public class Particle
    {
        private GObject gobject = null;
        public float speedX = 0;
        public float speedY = 0;
        /// <summary>
        /// Lifetime in seconds, counted down by elapsed time.
        /// </summary>
        public float duration = 1;
        public bool expired = false;

        /// <summary>
        /// Example: at 16.7 ms and speedY = -100, the text moves up about 1.67 px per frame.
        /// </summary>
        public void Update(float milliseconds)
        {
            float multiplier = milliseconds / 1000.0f;
            gobject.SetPosition(gobject.position.X + speedX * multiplier, gobject.position.Y + speedY * multiplier);
            duration -= multiplier;
            // Deletes only once the lifetime is below zero. Callers should stop updating the
            // particle when expired is set.
            if (duration < 0) Delete();
        }

        public void Delete()
        {
            SpriteEngine.EraseGObject(gobject);
            expired = true;
        }

        /// <summary>
        /// The text starts at the source sprite's position, so the source must have a sprite.
        /// </summary>
        public static Particle SpawnDamageParticle(int number, Entity source, Color color)
        {
            Particle particle = new Particle();
            GText gtext = SpriteEngine.CreateGText(Convert.ToString(number), 
                Convert.ToInt32(source.sprite.position.X), 
                Convert.ToInt32(source.sprite.position.Y));
            gtext.color = color;
            gtext.depth = -1000;
            gtext.positionLocked = false;
            particle.gobject = gtext;
            // Rises 100 px per second. With the default 1-second lifetime, it travels about 100 px
            // before it is erased.
            particle.speedY = -100;
            return particle;
        }
    }
}

/*
 * Defines the player snake as an Entity whose turn moves one cell in its current direction through
 * Main.MoveSnake. It also has a tail of segment entities that are updated and flashed together
 * with the head. Its death is handed to Main.PlayerDies instead of erasing sprites.
 */
using System.Collections.Generic;
using VBXSE;
using Microsoft.Xna.Framework;

namespace SnakeRPG
{
    public class Snake : Entity
    {
        /// <summary>
        /// The segments behind the head. Only their Update and Flash calls are driven from here.
        /// </summary>
        public List<Entity> tail = new List<Entity>();

        /// <summary>
        /// Y grows downward, so North is (0, -1) and South is (0, 1). Only the head's timer and
        /// speed decide when the snake moves.
        /// </summary>
        public override void TakeAction()
        {
            switch (direction)
            {
                case Direction.North:
                    Main.MoveSnake(0, -1);
                    break;
                case Direction.East:
                    Main.MoveSnake(1, 0);
                    break;
                case Direction.South:
                    Main.MoveSnake(0, 1);
                    break;
                case Direction.West:
                    Main.MoveSnake(-1, 0);
                    break;
            }
        }

        /// <summary>
        /// Segments update first so their colours fade. The return value reflects only whether the
        /// head took its turn.
        /// </summary>
        public override bool Update(float milliseconds)
        {
            for (int i = 0; i < tail.Count; i++)
            {
                tail[i].Update(milliseconds);
            }
            return base.Update(milliseconds);
        }

        public override void Flash(Color color)
        {
            for (int i = 0; i < tail.Count; i++)
            {
                tail[i].Flash(color);
            }
            base.Flash(color);
        }

        /// <summary>
        /// Replaces Entity.Die completely, so the head's sprites are not erased and RegisterDeath
        /// is not called.
        /// </summary>
        public override void Die()
        {
            Main.PlayerDies();
        }
    }
}

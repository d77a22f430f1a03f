/*
 * Holds one 30x20-tile map screen: its tile grid, its entities, a music name and the names of its
 * neighbouring maps. Destroy erases every sprite and empties the map. Relocate redraws everything
 * at a new map offset by reapplying the offsets to entities and tiles.
 */
using System.Collections.Generic;
using VBXSE;

namespace SnakeRPG
{
    public class Map
    {
        /// <summary>
        /// A 3x3 grid of names around this map, with this map at the centre cell.
        /// </summary>
        public string[,] neighbors = new string[3, 3];

        /// <summary>
        /// The 30 and 20 bounds here match the loops in Destroy and Relocate and the pixel math in
        /// Entity and Tile.
        /// </summary>
        public Tile[,] tiles = new Tile[30, 20];
        public List<Entity> entities = new List<Entity>();
        public string filename = "";
        public string music = "";

        /// <summary>
        /// After this, every tile slot is null and the entity list is empty, so Relocate must not
        /// be called on the same map again.
        /// </summary>
        public void Destroy()
        {
            #region Remove entities
            for (int i = 0; i < entities.Count; i++)
            {
                Entity entity = entities[i];
                SpriteEngine.EraseGObject(entity.sprite);
                SpriteEngine.EraseGObject(entity.underSprite);
                entity.sprite = null;
                entity.underSprite = null;
                // The slot is nulled before Clear, so the entity keeps no references to sprites
                // that were erased.
                entities[i] = null;
            }
            entities.Clear();
            #endregion

            #region Remove tiles
            for (int y = 0; y < 20; y++)
            {
                for (int x = 0; x < 30; x++)
                {
                    SpriteEngine.EraseGObject(tiles[x, y].sprite);
                    tiles[x, y] = null;
                }
            }
            #endregion
        }

        /// <summary>
        /// Offsets are in whole maps. Example: (1, 0) shifts everything 1920 px right, and (0, 1)
        /// shifts it 1280 px down.
        /// </summary>
        public void Relocate(int newOffsetX, int newOffsetY)
        {
            for (int i = 0; i < entities.Count; i++)
            {
                Entity entity = entities[i];
                entity.SetOffsets(newOffsetX, newOffsetY);
                entity.SetPosition(entity.x, entity.y);
            }

            for (int y = 0; y < 20; y++)
            {
                for (int x = 0; x < 30; x++)
                {
                    Tile tile = tiles[x,y];
                    // Uses the same formula as Tile.CreateSprite. Every tile must have a sprite
                    // here, so a Tile built with the None preset would throw.
                    tile.sprite.SetPosition(x * 64 + newOffsetX * 30 * 64, y * 64 + newOffsetY * 20 * 64);
                }
            }
        }
    }
}

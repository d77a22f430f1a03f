/*
 * Builds a static ground tile from a preset, placing its sprite on the 64-pixel grid and shifting
 * it by whole-map offsets of 30x20 tiles. It uses the same pixel formula as Entity.SetPosition and
 * Map.Relocate, so tiles line up under the entities.
 */
using VBXSE;

namespace SnakeRPG
{
    public class Tile
    {
        /// <summary>
        /// None is 0. The other values are ones that Entity.EntityPresets does not use.
        /// </summary>
        public enum TilePresets { None, Grass = 4, Path = 5, GrayPath = 14 };

        public Sprite sprite = null;

        public Tile()
        {
        }

        /// <summary>
        /// Any preset without a case, including None, leaves sprite null.
        /// </summary>
        public Tile(TilePresets preset, int x, int y, int mapOffsetX = 0, int mapOffsetY = 0)
        {
            switch (preset)
            {
                #region Grass
                case TilePresets.Grass:
                    sprite = CreateSprite("grass", x, y, mapOffsetX, mapOffsetY);
                    break;
                #endregion
                #region Path
                case TilePresets.Path:
                    sprite = CreateSprite("path", x, y, mapOffsetX, mapOffsetY);
                    break;
                #endregion
                #region GrayPath
                case TilePresets.GrayPath:
                    sprite = CreateSprite("graypath", x, y, mapOffsetX, mapOffsetY);
                    break;
                #endregion
            }
        }

        /// <summary>
        /// Example: tile (2, 1) on map offset (0, 1) lands at pixel (128, 64 + 1280) = (128, 1344).
        /// </summary>
        private Sprite CreateSprite(string name, int x, int y, int mapOffsetX = 0, int mapOffsetY = 0)
        {
            Sprite tile = SpriteEngine.CreateSprite(name);
            // Entity under-sprites use depth 10, so they are ordered separately from the ground
            // tiles at depth 20.
            tile.depth = 20;
            int ox = mapOffsetX * 30 * 64;
            int oy = mapOffsetY * 20 * 64;
            tile.SetPosition(64 * x + ox, 64 * y + oy);
            return tile;
        }
    }
}

/*
 * Checks that the level editor and the game each come up in their expected first state after a
 * single frame.
 */
using System.IO;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Xunit;
using static Tests.Helpers;

namespace Tests
{
    public class StartTests
    {
        [Fact]
        public void EditorStartsWithANewGrassMap()
        {
            NewWorkFolder();
            using (var game = new LevelEditor.Game1())
            {
                game.Content.RootDirectory = Path.Combine(Root, "001_LevelEditor", "Content");
                game.RunOneFrame();

                Assert.Equal("map.srm", game.fileName);
                // The middle neighbour slot holds the map's own file name.
                Assert.Equal("map.srm", Get<string[,]>(game, "neighboringMaps")[1, 1]);
                foreach (var tile in Get<LevelEditor.Game1.TileType[,]>(game, "mapTiles"))
                    Assert.Equal(LevelEditor.Game1.TileType.Grass, tile);
                // A greenish pixel near the middle of the frame shows the grass tiles are drawn.
                Color pixel = PixelAt(game, 600, 500);
                Assert.True(pixel.G > 100 && pixel.R < 100, "grass is drawn");
            }
        }

        [Fact]
        public void GameStartsOnTheTitleScreenWithItsMusic()
        {
            NewWorkFolder();
            using (var game = NewGame())
            {
                Assert.True(SnakeRPG.Main.onTitleScreen);
                // Title music is already playing after the first frame.
                Assert.Equal(SoundState.Playing, Get<SoundEffectInstance>(typeof(SnakeRPG.Audio), "currentMusic").State);
                Assert.NotNull(Get<VBXSE.Sprite>(typeof(SnakeRPG.Main), "titleScreenSprite"));
            }
        }
    }
}

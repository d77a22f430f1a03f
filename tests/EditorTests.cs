/*
 * xUnit tests that drive the level editor through the Editor helper, using wheel steps to pick a
 * tile, mouse clicks on map cells, key commands and typed prompts. They check the results by
 * reading private fields through reflection or by reading the bytes of the saved file. Most tests
 * open the editor in a fresh work folder, so file names such as map.srm resolve there. A fresh
 * editor's chosen tile is the one with value 0, so Wheel((int)X) selects X, and subtracting two
 * tile values gives the signed step count between them. The last test loads the editor's output
 * with the game's own map loader.
 */
using System.IO;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using VBXSE;
using Xunit;
using static LevelEditor.Game1.TileType;
using static Tests.Helpers;
using TileType = LevelEditor.Game1.TileType;

namespace Tests
{
    public class EditorTests
    {
        [Fact]
        public void StartsWithTheMapFileItIsGiven()
        {
            string path;
            using (var first = new Editor())
            {
                // Wall is chosen and left-clicked onto cell (4, 5) before S saves to map.srm in
                // the work folder.
                first.Wheel((int)Wall);
                first.Click(1, 4, 5);
                first.Press(Keys.S);
                // The first editor is disposed before the second is created on the same folder,
                // with newFolder false so the saved map is still there.
                path = System.IO.Path.GetFullPath("map.srm");
            }
            using (var editor = new Editor(path, false))
            {
                Assert.Equal(Wall, editor.Entity(4, 5));
                // Button 3 is the right button, which erases the wall. The log then shows that
                // saving writes to the full path the editor was started with.
                editor.Click(3, 4, 5);
                editor.Press(Keys.S);
                Assert.Contains("Saving to " + path, editor.log.ToString());
            }
        }

        [Fact]
        public void WheelChoosesTheTileWrappingAtBothEnds()
        {
            using (var editor = new Editor())
            {
                // One step down from the starting tile wraps around to Coin, and three steps up
                // from Coin wrap forward to Wall, which covers both ends of the list.
                editor.Wheel(-1);
                Assert.Equal(Coin, editor.Chosen);
                editor.Wheel(3);
                Assert.Equal(Wall, editor.Chosen);
                // The preview sprite's image index equals the chosen tile's value.
                Assert.Equal((int)Wall, Get<Sprite>(editor.game, "chosenTileSprite").currentImage);
                editor.Click(1, 7, 2);
                // Clicking reports the cell under the pointer as "(x, y)".
                Assert.Equal("(7, 2)", Get<GText>(editor.game, "locationText").text);
            }
        }

        [Fact]
        public void LeftPaintsOnItsLayerAndRightErasesTheEntity()
        {
            using (var editor = new Editor())
            {
                editor.Press(Keys.P);
                // Typing 12 at the P prompt sets the parameter that is stored with the next placed
                // entity.
                editor.Type("12");
                editor.Wheel((int)MoneyGate);
                editor.Click(1, 3, 3);
                // Path goes on the tile layer, so painting it over (3, 3) keeps the money gate on
                // the entity layer.
                editor.Wheel(TileType.Path - MoneyGate);
                editor.Click(1, 3, 3);
                editor.Click(1, 4, 3);
                Assert.Equal(MoneyGate, editor.Entity(3, 3));
                Assert.Equal(12, Get<int[,]>(editor.game, "mapParametersInt")[3, 3]);
                Assert.Equal(TileType.Path, editor.Tile(3, 3));
                Assert.Equal(TileType.Path, editor.Tile(4, 3));
                Assert.Equal(None, editor.Entity(4, 3));

                // The right click clears only the entity layer and resets both parameter arrays,
                // while the path tile stays.
                editor.Click(3, 3, 3);
                Assert.Equal(None, editor.Entity(3, 3));
                Assert.Equal(0, Get<int[,]>(editor.game, "mapParametersInt")[3, 3]);
                Assert.Equal("", Get<string[,]>(editor.game, "mapParametersString")[3, 3]);
                Assert.Equal(TileType.Path, editor.Tile(3, 3));
            }
        }

        [Fact]
        public void FillPaintsEveryCell()
        {
            using (var editor = new Editor())
            {
                editor.Wheel((int)Tree);
                // H fills with the chosen tile; Tree is placed on the entity layer of all 600
                // cells.
                editor.Press(Keys.H);
                Assert.All(Get<TileType[,]>(editor.game, "mapEntities").Cast<TileType>(), t => Assert.Equal(Tree, t));
                Assert.Contains("Filled area!", editor.log.ToString());
            }
        }

        [Fact]
        public void ParameterTakesTextAndItsNumberOrZero()
        {
            using (var editor = new Editor())
            {
                editor.Press(Keys.P);
                editor.Type("250");
                // The prompt text is kept as the string parameter and parsed for the integer one;
                // "gate" does not parse, so the integer is 0.
                Assert.Equal("Ps: 250\nPi: 250", Get<GText>(editor.game, "parameterGText").text);
                editor.Press(Keys.P);
                editor.Type("gate");
                Assert.Equal("Ps: gate\nPi: 0", Get<GText>(editor.game, "parameterGText").text);
            }
        }

        [Fact]
        public void MusicPromptStartsWithTheCurrentName()
        {
            using (var editor = new Editor())
            {
                editor.Press(Keys.M);
                editor.Type("fields");
                // The second prompt begins with "fields" already entered, so typing x appends to
                // it.
                editor.Press(Keys.M);
                editor.Type("x");
                Assert.Equal("fieldsx", editor.game.music);
            }
        }

        [Fact]
        public void SaveWritesTheMapFormat()
        {
            using (var editor = new Editor())
            {
                editor.Press(Keys.M);
                editor.Type("nature");
                editor.Press(Keys.P);
                editor.Type("300");
                editor.Wheel((int)MoneyGate);
                // Wheel(1) after MoneyGate gives MessageTrigger, so cells (1, 0) and (2, 0) hold
                // the two parameterised entities.
                editor.Click(1, 1, 0);
                editor.Wheel(1);
                editor.Click(1, 2, 0);
                editor.Press(Keys.S);

                using (var reader = new BinaryReader(File.OpenRead("map.srm")))
                {
                    // Layout: an eight-character header and version byte 4, then nine
                    // length-prefixed neighbour names, with index 4 being the map's own name.
                    Assert.Equal("SNAKERPG", new string(reader.ReadChars(8)));
                    Assert.Equal(4, reader.ReadByte());
                    for (int i = 0; i < 9; i++)
                        Assert.Equal(i == 4 ? "map.srm" : "", reader.ReadString());
                    Assert.Equal("nature", reader.ReadString());
                    // Width 30 and height 20 give 30 * 20 = 600 tile bytes, all Grass by default.
                    Assert.Equal(new byte[] { 30, 20 }, reader.ReadBytes(2));
                    Assert.All(reader.ReadBytes(600), b => Assert.Equal((byte)Grass, b));
                    // Cells are stored with x varying fastest, so cell (0, 0) is 0 and cell (1, 0)
                    // is the gate. Only entities that use a parameter write one: an Int32 after
                    // the gate and a string after the trigger.
                    Assert.Equal(new byte[] { 0, (byte)MoneyGate }, reader.ReadBytes(2));
                    Assert.Equal(300, reader.ReadInt32());
                    Assert.Equal((byte)MessageTrigger, reader.ReadByte());
                    Assert.Equal("300", reader.ReadString());
                    // Three entity cells have been read, so 600 - 3 = 597 empty cells remain, and
                    // nothing follows them.
                    Assert.All(reader.ReadBytes(597), b => Assert.Equal(0, b));
                    Assert.Equal(reader.BaseStream.Length, reader.BaseStream.Position);
                }
            }
        }

        [Fact]
        public void SaveAndLoadRoundTripEveryPart()
        {
            using (var editor = new Editor())
            {
                // Ctrl+NumPad9 links the top-right neighbour, which is stored at Neighbors[2, 0],
                // with the first index as the column.
                editor.Press(Keys.LeftControl, Keys.NumPad9);
                editor.Type("ne.srm");
                editor.Press(Keys.M);
                editor.Type("fields");
                editor.Press(Keys.P);
                editor.Type("hi there!");
                editor.Wheel((int)MessageTrigger);
                // (29, 19) and (0, 19) are the last and first cells of the bottom row of the 30 by
                // 20 map.
                editor.Click(1, 29, 19);
                editor.Wheel(GrayPath - MessageTrigger);
                editor.Click(1, 0, 19);
                editor.Press(Keys.S);
                editor.Press(Keys.P);
                editor.Type("40");
                editor.Wheel(MoneyGate - GrayPath);
                editor.Click(1, 5, 5);
                // The second save overwrites the first with the added gate and its parameter 40.
                editor.Press(Keys.S);
                File.Move("map.srm", "copy.srm");
                // ClearMap is called by reflection so that everything asserted below must come
                // from the loaded copy.
                Call(editor.game, "ClearMap", true);

                editor.Press(Keys.L);
                editor.Type("copy.srm");
                Assert.Equal("copy.srm", editor.game.fileName);
                Assert.Equal("fields", editor.game.music);
                Assert.Equal("ne.srm", editor.Neighbors[2, 0]);
                Assert.Equal(MessageTrigger, editor.Entity(29, 19));
                Assert.Equal("hi there!", Get<string[,]>(editor.game, "mapParametersString")[29, 19]);
                Assert.Equal(40, Get<int[,]>(editor.game, "mapParametersInt")[5, 5]);
                Assert.Equal(GrayPath, editor.Tile(0, 19));
            }
        }

        [Theory]
        [InlineData(0, (byte)'X', "Invalid header")]
        [InlineData(8, 5, "map is too new")]
        [InlineData(8, 1, "old map no longer supported")]
        public void LoadRefusesAnotherHeaderOrVersion(int offset, byte value, string report)
        {
            using (var editor = new Editor())
            {
                // Offset 0 is the first header character and offset 8 is the version byte right
                // after the eight-character header. Version 5 is above the saved 4, and version 1
                // is below what the editor still reads.
                editor.Press(Keys.S);
                byte[] bytes = File.ReadAllBytes("map.srm");
                bytes[offset] = value;
                File.WriteAllBytes("other.srm", bytes);
                editor.Press(Keys.L);
                editor.Type("other.srm");
                Assert.Contains(report, editor.log.ToString());
                // A refused load keeps the current file name.
                Assert.Equal("map.srm", editor.game.fileName);
            }
        }

        [Fact]
        public void LoadOfAMissingFileChangesNothing()
        {
            using (var editor = new Editor())
            {
                editor.Wheel((int)Wall);
                editor.Click(1, 2, 2);
                editor.Press(Keys.L);
                editor.Type("nothere.srm");
                Assert.Contains("File 'nothere.srm' does not seem to exist.", editor.log.ToString());
                Assert.Equal(Wall, editor.Entity(2, 2));
                // A missing file is reported, and the painted wall and the file name are left as
                // they were.
                Assert.Equal("map.srm", editor.game.fileName);
            }
        }

        [Fact]
        public void CtrlKeypadLinksANeighbour()
        {
            using (var editor = new Editor())
            {
                editor.Press(Keys.LeftControl, Keys.NumPad6);
                editor.Type("east.srm");
                Assert.Equal("east.srm", editor.Neighbors[2, 1]);
                // Indicator image 1 marks a linked side and image 0 marks an unlinked one.
                Assert.Equal(1, Get<Sprite[,]>(editor.game, "mapLinkIndicators")[2, 1].currentImage);
                Assert.Equal(0, Get<Sprite[,]>(editor.game, "mapLinkIndicators")[0, 1].currentImage);
            }
        }

        [Fact]
        public void AltKeypadGoesToTheNeighbour()
        {
            using (var editor = new Editor())
            {
                editor.Press(Keys.LeftAlt, Keys.NumPad8);
                // Alt with a keypad direction opens that neighbour; pressing it for an unset side
                // only logs.
                Assert.Contains("Neighbor not set.", editor.log.ToString());

                editor.Press(Keys.LeftControl, Keys.NumPad6);
                editor.Type("east.srm");
                editor.Press(Keys.S);
                editor.Press(Keys.LeftAlt, Keys.NumPad6);
                Assert.Equal("east.srm", editor.game.fileName);
                // After moving east, the new map has the old one linked on its west, and no other
                // neighbours are set.
                Assert.Equal("map.srm", editor.Neighbors[0, 1]);
                Assert.Equal(1, editor.Neighbors.Cast<string>().Count(n => n != ""));

                editor.Press(Keys.S);
                editor.Press(Keys.LeftAlt, Keys.NumPad4);
                Assert.Equal("map.srm", editor.game.fileName);
                // Returning west reloads map.srm with its east link kept.
                Assert.Equal("east.srm", editor.Neighbors[2, 1]);
            }
        }

        [Fact]
        public void TextEntryTakesItsKeysAndHoldsBackTheOthers()
        {
            using (var editor = new Editor())
            {
                editor.Press(Keys.P);
                editor.Press(Keys.Back);
                // While the prompt is open, letters such as s and h go into the text instead of
                // running Save or Fill, and a Back press on the empty text is harmless.
                editor.Type("sh 1.?!x", false);
                editor.Press(Keys.Back);
                Assert.Equal("sh 1.?!", Get<string>(editor.game, "enteredText"));
                Assert.DoesNotContain("Saving", editor.log.ToString());
                Assert.DoesNotContain("Filled", editor.log.ToString());
                editor.Press(Keys.Enter);
                // Enter closes the prompt.
                Assert.False(Get<bool>(editor.game, "enteringText"));
            }
        }

        [Fact]
        public void FTogglesFullscreen()
        {
            using (var editor = new Editor())
            {
                // The game registers its GraphicsDeviceManager as a service, which lets the test
                // read the fullscreen state.
                var graphics = (GraphicsDeviceManager)editor.game.Services.GetService(typeof(IGraphicsDeviceManager));
                editor.Press(Keys.F);
                Assert.True(graphics.IsFullScreen);
                editor.Press(Keys.F);
                Assert.False(graphics.IsFullScreen);
            }
        }

        [Fact]
        public void TheGameLoadsAMapTheEditorSaved()
        {
            using (var editor = new Editor())
            {
                editor.Press(Keys.P);
                editor.Type("25");
                editor.Wheel((int)MoneyGate);
                editor.Click(1, 6, 4);
                editor.Wheel(BlueSlime - MoneyGate);
                editor.Click(1, 7, 4);
                editor.Wheel(TileType.Path - BlueSlime);
                editor.Click(1, 8, 4);
                editor.Press(Keys.S);
                // The game loads maps from a maps folder under the work folder.
                File.Copy("map.srm", "maps/map.srm");
            }
            using (var game = NewGame())
            {
                // Money gate keeps its parameter 25, while the blue slime, placed with the same
                // prompt value, is read back with 0 and an empty string, so only parameterised
                // entities carry it.
                SnakeRPG.Map map = SnakeRPG.Main.LoadMap("map.srm", 1, 1);
                Assert.Equal(new[] { "Money gate 25", "Blue Slime 0" },
                    map.entities.Select(e => e.name + " " + e.parameterInt + e.parameterString));
                Assert.Equal(new[] { 6, 7 }, map.entities.Select(e => e.x));
                // Path sits on the tile layer, so it is not among the entities and (9, 4) stays
                // grass.
                Assert.Equal("path", Get<string[]>(map.tiles[8, 4].sprite, "names")[0]);
                Assert.Equal("grass", Get<string[]>(map.tiles[9, 4].sprite, "names")[0]);
            }
        }
    }
}

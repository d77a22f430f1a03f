/*
 * xUnit tests that run the snake game through the Play helper. They feed keys and frame times,
 * then read the game's static fields by reflection to check the title screen, movement, entity
 * effects, combat, death, map edges, pausing, debug keys and audio. Several tests build their own
 * work folder with save slots or linked maps before the game starts. Expected numbers are traced
 * from the starting state shown in the new-game test: the snake at (14, 9) facing east with three
 * tail segments and 25 health.
 */
using System.IO;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Input;
using SnakeRPG;
using VBXSE;
using Xunit;
using static SnakeRPG.Entity.EntityPresets;
using static Tests.Helpers;
using static Tests.Play;

namespace Tests
{
    public class GameTests
    {
        /// <summary>
        /// A slot file is the nine characters of SNAKESAVE followed by an Int32 version and an
        /// Int32 level, which the title screen reads to label the slot.
        /// </summary>
        static void WriteSave(string file, int version, int level)
        {
            using (var writer = new BinaryWriter(File.Create(file)))
            {
                writer.Write("SNAKESAVE".ToCharArray());
                writer.Write(version);
                writer.Write(level);
            }
        }

        [Fact]
        public void TitleScreenShowsItsOptionsThenTheFileSlots()
        {
            NewWorkFolder();
            WriteSave("save1.dat", 3, 5);
            WriteSave("save2.dat", 4, 1);
            using (var play = new Play(false, false))
            {
                // Zeroing the title timer makes the logo's timing start from this frame.
                Set(typeof(Main), "titleScreenTimer", 0f);
                Sprite logo = S<Sprite>("titleScreenSprite");
                play.Frame(800);
                Assert.Equal(1, logo.currentImage);
                Assert.False(S<Sprite>("titleScreenPointer").enabled);
                // At 800 ms the logo shows its second image and the pointer is still hidden. After
                // 3100 ms it shows its third image at y 0 and the pointer appears.
                play.Frame(2300);
                Assert.Equal(2, logo.currentImage);
                Assert.Equal(0, logo.position.Y);
                Assert.True(S<Sprite>("titleScreenPointer").enabled);
                Assert.Equal(1, S<int>("titleScreenCurrentChoice"));
                play.Press(Keys.W);
                Assert.Equal(0, S<int>("titleScreenCurrentChoice"));
                play.Press(Keys.S);
                play.Press(Keys.Z);
                // Version 3 is shown with its level and version 4 is reported as incompatible, and
                // the third slot has no file.
                Assert.Equal(new[] { "FILE 1: LEVEL 5", "FILE 2: <INCOMPATIBLE VERSION>", "FILE 3: EMPTY" },
                    S<System.Collections.Generic.List<GText>>("titleScreenOptions").Select(o => o.text));
            }
        }

        [Fact]
        public void NewGameStartsOnTheStartMapWithItsHud()
        {
            using (var play = new Play(false))
            {
                play.Press(Keys.Space);
                play.Press(Keys.Space);
                play.Frame();
                Assert.False(Main.onTitleScreen);
                Assert.False(S<bool>("paused"));
                // A new game places the snake at (14, 9) facing East with three tail segments, on
                // start.srm.
                Assert.Equal((14, 9, Direction.East, 3), (play.Snake.x, play.Snake.y, play.Snake.direction, play.Snake.tail.Count));
                Assert.Equal("start.srm", play.Map.filename);
                Assert.Equal("HP: 25/25", S<GText>("textHP").text);
                Assert.Equal("Upgrade points: 3", S<GText>("textUpgrade").text);
                Assert.Equal("welcome", S<string>("currentMusic"));
            }
        }

        [Fact]
        public void ContinueRestoresTheSlotAndAnEmptySlotStartsANewGame()
        {
            using (var play = new Play())
            {
                play.Snake.gold = 42;
                play.Snake.x = 5;
                // Bumping the spawn makes it the restart point; the reloaded snake is expected at
                // x 6, one cell east of the x 5 it had.
                play.Bump(Spawn);
                Call(typeof(Main), "Save");
            }
            using (var play = new Play(false, false))
            {
                play.Choose(1, 0);
                Assert.Equal((42, 6, 9, 3), (play.Snake.gold, play.Snake.x, play.Snake.y, play.Snake.tail.Count));
            }
            using (var play = new Play(false, false))
            {
                play.Choose(1, 1);
                // An empty second slot starts a new game at x 14 with no gold and then saves to
                // save2.dat, so slot indexes start from 1 in the file names.
                Assert.Equal((0, 14), (play.Snake.gold, play.Snake.x));
                Assert.Equal("save2.dat", S<string>("saveFile"));
            }
        }

        [Fact]
        public void SnakeMovesByItselfTurnsButNotIntoItsTail()
        {
            using (var play = new Play())
            {
                float camera = SpriteEngine.cameraOffsetX;
                play.Frame(300);
                play.Frame(300);
                // Two frames of 300 ms move the snake one cell east, from 14 to 15.
                Assert.Equal(15, play.Snake.x);
                play.Frame(100);
                // The camera scrolls east after the snake moves.
                Assert.True(SpriteEngine.cameraOffsetX > camera);
                play.Press(Keys.Left);
                play.Press(Keys.A);
                // From East, the two left-hand keys end at North, and the two right-hand keys then
                // end at South.
                Assert.Equal(Direction.North, play.Snake.direction);
                play.Press(Keys.NumPad6);
                play.Press(Keys.D);
                Assert.Equal(Direction.South, play.Snake.direction);
                play.Frame(500);
                // Moving south puts the head at (15, 10) and the first tail segment where the head
                // was, at (15, 9).
                Assert.Equal((15, 10, 15, 9), (play.Snake.x, play.Snake.y, play.Snake.tail[0].x, play.Snake.tail[0].y));
            }
        }

        [Fact]
        public void EntityScriptsRunOnBumping()
        {
            using (var play = new Play())
            {
                Entity wall = play.Bump(Wall);
                // A wall stops the snake, costs 13 of its 25 health and freezes movement for 0.5.
                Assert.Equal((14, 12, 0.5f), (play.Snake.x, play.Snake.health, S<float>("movementFreeze")));
                Assert.True(play.Map.entities.Remove(wall));
                Entity softwall = play.Bump(Softwall);
                Assert.Equal((14, 12), (play.Snake.x, play.Snake.health));
                Assert.Contains(softwall, play.Map.entities);
                play.Map.entities.Remove(softwall);

                play.Bump(HealingCircle);
                // The healing circle lets the snake pass and restores health from 12 to 25.
                Assert.Equal((15, 25), (play.Snake.x, play.Snake.health));
                play.Bump(Coin);
                play.Bump(Coin);
                Assert.Equal((17, 2), (play.Snake.x, play.Snake.gold));
                play.Bump(MoneyGate, 3);
                Assert.Equal("THIS GATE COSTS 3 GOLD TO OPEN. ", play.Message);
                // With 2 gold, a 3-gold gate only shows its message and neither moves the snake
                // nor takes gold.
                Assert.Equal((17, 2), (play.Snake.x, play.Snake.gold));
                play.Map.entities.Clear();
                play.Snake.gold = 5;
                play.Bump(MoneyGate, 3);
                // With 5 gold the gate takes 3, leaving 2, lets the snake pass to x 18 and is
                // removed.
                Assert.Equal((18, 2, 0), (play.Snake.x, play.Snake.gold, play.Map.entities.Count));
                play.Bump(MessageTrigger, 0, "Hello there");
                Assert.Equal("HELLO THERE ", play.Message);
                play.Bump(MessageTrigger, 0, "One [n] two [n] three");
                // Message text is upper-cased, and for text with [n] markers only "ONE TWO" is
                // expected.
                Assert.Equal("ONE TWO", play.Message);

                play.Bump(UpgradeHealth);
                play.Bump(UpgradeStrength);
                play.Bump(UpgradeSpeed);
                // Each upgrade spends a point, so three upgrades bring the points to 0, and the
                // fourth upgrade is refused with a message.
                Assert.Equal((50, 17, 3f, 0), (play.Snake.maxHealth, play.Snake.strength, play.Snake.speed, S<int>("upgradePoints")));
                play.Bump(UpgradeSpeed);
                Assert.Equal("YOU NEED UPGRADE POINTS TO UPGRADE. ", play.Message);
                play.Snake.direction = Direction.South;
                Entity spawn = play.Bump(Spawn);
                // The spawn records the snake's row and facing and switches to its second image.
                Assert.Equal((spawn.x, 9, Direction.South, 1), (S<int>("spawnX"), S<int>("spawnY"), S<Direction>("spawnDirection"), spawn.sprite.currentImage));
            }
        }

        [Fact]
        public void CombatHitsBackRewardsKillsLevelsUpAndTheKingWins()
        {
            using (var play = new Play())
            {
                Entity slime = play.Bump(Slime);
                // A living slime stops the snake, loses health, emits one particle and turns red.
                Assert.Equal((14, 5, 1), (play.Snake.x, slime.health, S<System.Collections.Generic.List<Particle>>("particles").Count));
                Assert.Equal(Color.Red, slime.sprite.color);
                play.Frame(350);
                Assert.Equal(1, slime.sprite.currentImage);
                slime.TakeAction();
                // The slime's own action hits back for 5, taking the snake from 25 to 20.
                Assert.Equal(20, play.Snake.health);
                play.Snake.experience = 28;
                slime.gold = 3;
                play.Bump(Slime);
                Assert.DoesNotContain(slime, play.Map.entities);
                Assert.Equal("LEVEL UP! ", play.Message);
                // With 28 experience, the kill passes the level threshold: the remainder is 3, the
                // slime's 3 gold is collected, and the tail grows to four segments.
                Assert.Equal((3, 3, 4, 39, 4, 4), (play.Snake.experience, play.Snake.gold, S<int>("level"), S<int>("nextExperience"), S<int>("upgradePoints"), play.Snake.tail.Count));

                play.Map.entities.Clear();
                Entity king = new Entity(BlackSlime, 15, 9);
                king.health = 1;
                play.Map.entities.Add(king);
                Main.MoveSnake(1, 0);
                Assert.True(S<bool>("gameWon"));
                // Killing the black slime wins; a movementFreeze of float.MaxValue means the snake
                // never moves again.
                Assert.Equal(float.MaxValue, S<float>("movementFreeze"));
                Assert.Equal("CONGRATULATIONS! YOU HAVE WON!", play.Message);
                play.Frame(5000);
                Assert.Equal("CONGRATULATIONS! YOU HAVE WON!", play.Message);
                Assert.True(S<GText[]>("textMessages")[0].enabled);
                // The win message stays up after 5000 ms, and the music stops looping.
                Assert.False(Get<SoundEffectInstance>(typeof(Audio), "currentMusic").IsLooped);
            }
        }

        [Fact]
        public void DeathReturnsToTheSpawnWithHalfTheGoldAndExperience()
        {
            using (var play = new Play())
            {
                play.Snake.gold = 7;
                play.Snake.experience = 9;
                play.Snake.health = 3;
                play.Bump(Sea);
                // Dying at the sea puts the snake back at (14, 9) with 25 health; 7 gold drops to
                // 4 and 9 experience drops to 5, so half of each is lost, rounded down.
                Assert.Equal((14, 9, 25, 4, 5), (play.Snake.x, play.Snake.y, play.Snake.health, play.Snake.gold, play.Snake.experience));
                Assert.Equal("YOU HAVE DIED! (AND LOST HALF YOUR EXP AND GOLD)", play.Message);
                play.Snake.ReceiveDamage(25);
                // A second death halves the gold again, from 4 to 2.
                Assert.Equal((25, 2), (play.Snake.health, play.Snake.gold));
            }
        }

        [Fact]
        public void DyingOnItsOwnTailGivesNoGoldOrExperience()
        {
            using (var play = new Play())
            {
                play.Snake.gold = 7;
                play.Snake.experience = 5;
                play.Snake.health = 3;
                Main.MoveSnake(1, 0);
                Main.MoveSnake(-1, 0);
                // Turning back into its own tail kills the snake with the same halving: 7 gold
                // becomes 4 and 5 experience becomes 3.
                Assert.Equal((14, 9, 25, 4, 3), (play.Snake.x, play.Snake.y, play.Snake.health, play.Snake.gold, play.Snake.experience));
            }
        }

        [Fact]
        public void LeavingAnEdgeEntersTheLinkedMapAndSaves()
        {
            NewWorkFolder();
            // Neighbour slot 3 is the west side and slot 5 the east side of the three by three
            // grid, whose centre is slot 4.
            WriteMap("start.srm", "welcome", (3, "west.srm"), (5, "east.srm"));
            WriteMap("east.srm", "fields", (3, "start.srm"), (5, "far.srm"));
            WriteMap("west.srm", "");
            WriteMap("far.srm", "");
            using (var play = new Play(true, false))
            {
                Map west = S<Map[,]>("neighboringMaps")[0, 1];
                play.Snake.SetPosition(29, 9);
                Main.MoveSnake(1, 0);
                Map[,] maps = S<Map[,]>("neighboringMaps");
                // Entering east.srm shifts the grid west: start becomes the west neighbour and
                // far.srm is loaded as the new east neighbour.
                Assert.Equal(new[] { "start.srm", "east.srm", "far.srm" }, new[] { maps[0, 1], maps[1, 1], maps[2, 1] }.Select(m => m.filename));
                // The map that falls out of the grid has its tiles released.
                Assert.Null(west.tiles[0, 0]);
                Assert.Equal(0, play.Snake.x);
                Assert.Equal("fields", S<string>("currentMusic"));
                Assert.True(File.Exists("save1.dat"));
            }
        }

        [Fact]
        public void LeavingAnUnlinkedEdgeGoesOnAndTurningBackReturns()
        {
            NewWorkFolder();
            WriteMap("start.srm", "welcome");
            using (var play = new Play(true, false))
            {
                play.Snake.SetPosition(29, 9);
                Main.MoveSnake(1, 0);
                Assert.Null(play.Map);
                // With no linked map the snake still crosses, entering at x 0 with no map and the
                // same music.
                Assert.Equal((0, "welcome"), (play.Snake.x, S<string>("currentMusic")));
                play.Frame();
                Main.MoveSnake(0, 1);
                Main.MoveSnake(-1, 0);
                // Moving down a row and then west across the edge returns to start.srm at (29,
                // 10).
                Assert.Equal(("start.srm", 29, 10), (play.Map.filename, play.Snake.x, play.Snake.y));
            }
        }

        [Fact]
        public void SpacePausesFTogglesFullscreenEscapeQuits()
        {
            using (var play = new Play())
            {
                play.Press(Keys.Space);
                Assert.True(S<Sprite>("pausedSprite").enabled);
                play.Frame(2000);
                // While paused, 2000 ms pass without the snake moving from x 14.
                Assert.Equal(14, play.Snake.x);
                play.Press(Keys.Space);
                Assert.False(S<bool>("paused"));
                var graphics = (GraphicsDeviceManager)play.game.Services.GetService(typeof(IGraphicsDeviceManager));
                play.Press(Keys.F);
                Assert.True(graphics.IsFullScreen);
                // Alt+Enter also toggles fullscreen, here back to windowed.
                play.Press(Keys.LeftAlt, Keys.Enter);
                Assert.False(graphics.IsFullScreen);
                play.Press(Keys.Escape);
                Assert.False(Main.running);
            }
        }

        [Fact]
        public void DebugModeKeysChangeSpeedWallhackSaveAndLoad()
        {
            NewWorkFolder();
            // The presence of a debugmode file in the work folder enables the debug keys.
            File.WriteAllText("debugmode", "");
            using (var play = new Play(true, false))
            {
                play.Press(Keys.P);
                Assert.Equal(2.5f, play.Snake.speed);
                play.Press(Keys.O);
                play.Press(Keys.Z);
                play.Bump(Wall);
                play.Bump(Sea);
                // With the wallhack keys pressed, the snake walks through the wall and the sea to
                // x 16 without losing health.
                Assert.Equal((16, 25), (play.Snake.x, play.Snake.health));
                play.Snake.gold = 9;
                play.Press(Keys.S);
                play.Snake.gold = 1;
                play.Press(Keys.L);
                // After loading, gold is back to the saved 9 and speed reads 2.
                Assert.Equal((9, 2f), (play.Snake.gold, play.Snake.speed));
            }
        }

        [Fact]
        public void SoundsPlayAndMusicLoops()
        {
            using (var play = new Play(false))
            {
                play.Press(Keys.Down);
                play.Choose(0, 0);
                // Moving the cursor and choosing an option each play their sound, and the music
                // loops during play.
                Assert.True(Played("cursor") && Played("select"));
                Assert.True(Get<SoundEffectInstance>(typeof(Audio), "currentMusic").IsLooped);
                play.Bump(Coin);
                play.Bump(Slime);
                Assert.True(Played("coin") && Played("hitenemy"));
            }
        }
    }
}

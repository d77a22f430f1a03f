/*
 * Runs the game's script interpreter, its macros and conditions, and its save and load through
 * Main, each test on a fresh game. Scripts are handed over as arrays of lines, and HandleScript's
 * result tells whether a block() was reached.
 */
using System.IO;
using SnakeRPG;
using Xunit;
using static Tests.Helpers;
using static Tests.Play;

namespace Tests
{
    public class ScriptAndSaveTests
    {
        [Fact]
        public void IfElseSkipsNestedBlocksAndBlockIsReported()
        {
            // Play chooses NEW GAME and file 1, so gold starts at 0 here.
            using (var play = new Play())
            {
                Entity source = new Entity(Entity.EntityPresets.Coin, 3, 3);
                // First run: paymoney(5) fails on 0 gold, so the else branch adds 1 and the last
                // line adds 10, giving 11. Second run: 11 pays 5 down to 6, then +100 and +1000
                // give 1106, the else block is skipped and +10 gives 1116.
                string[] script = {
                    "if(paymoney(5))", "{", "if(notwallhack)", "{", "gaingold(100)", "}", "gaingold(1000)", "block()", "}",
                    "else", "{", "if(notwallhack)", "{", "gaingold(1) // a comment", "}", "}",
                    "gaingold(10)" };
                Assert.False(Main.HandleScript(script, source, play.Snake));
                Assert.Equal(11, play.Snake.gold);
                // block() makes HandleScript return true but does not end the script, since the
                // gaingold(10) after it still runs.
                Assert.True(Main.HandleScript(script, source, play.Snake));
                Assert.Equal(1116, play.Snake.gold);
            }
        }

        [Fact]
        public void MacrosPaymoneyAndPlayerpresentFollowTheirRules()
        {
            using (var play = new Play())
            {
                // The comma and parentheses in parameterString must survive as text, not split the
                // call's arguments.
                Entity source = new Entity(Entity.EntityPresets.MessageTrigger, 3, 3) { parameterInt = 7, parameterString = "a, (b)" };
                Assert.Equal("message(\"7 a, (b)\")", Main.ApplyMacros("message(\"$PARAMETER_INT$ $PARAMETER_STRING$\")", source));
                Main.HandleScript(new[] { "message(\"$PARAMETER_STRING$\")" }, source, play.Snake);
                // The message comes back upper-cased and followed by a space.
                Assert.Equal("A, (B) ", play.Message);

                play.Snake.gold = 6;
                // A payment larger than the gold fails and takes nothing; an exact payment leaves
                // 0.
                Assert.False(Main.EvaluateStatement("paymoney(7)"));
                Assert.Equal(6, play.Snake.gold);
                Assert.True(Main.EvaluateStatement("paymoney(6)"));
                Assert.Equal(0, play.Snake.gold);

                // A tail segment at (3,5) counts as present for a slime at (3,6) but not for one
                // at (4,6).
                play.Snake.tail[2].SetPosition(3, 5);
                Assert.False(Main.EvaluateStatement("playerpresent", new Entity(Entity.EntityPresets.Slime, 4, 6)));
                Assert.True(Main.EvaluateStatement("playerpresent", new Entity(Entity.EntityPresets.Slime, 3, 6)));
            }
        }

        [Fact]
        public void LoadReadsBackTheSaveAndRefusesANewerOrForeignOne()
        {
            using (var play = new Play())
            {
                play.Snake.gold = 33;
                play.Snake.strength = 24;
                Set(typeof(Main), "upgradePoints", 1);
                Call(typeof(Main), "Save");
                play.Snake.gold = 0;
                Call(typeof(Main), "Load");
                Assert.Equal((33, 24, 1), (play.Snake.gold, play.Snake.strength, S<int>("upgradePoints")));

                byte[] save = File.ReadAllBytes("save1.dat");
                foreach (int offset in new[] { 0, 9 })
                {
                    byte[] changed = (byte[])save.Clone();
                    changed[offset] = 9;
                    File.WriteAllBytes("save1.dat", changed);
                    play.Snake.gold = 5;
                    Call(typeof(Main), "Load");
                    Assert.Equal(5, play.Snake.gold);
                }
            }
        }
    }
}

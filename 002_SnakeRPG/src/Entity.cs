/*
 * Defines a map object that is placed on a tile grid and set up from a preset. The preset picks
 * its sprites, its stats and two script arrays. interactScript is what the object runs when
 * something touches it, and turnScript is what it runs on its own turns. Update adds time scaled
 * by speed and hands a due turn to Main.HandleScript. On frames without a turn, Update fades a
 * flash colour back toward white. Damage, death and drawing positions are routed through Main and
 * SpriteEngine. Static script arrays are shared by every entity that uses them.
 */
using System;
using Microsoft.Xna.Framework;
using VBXSE;

namespace SnakeRPG
{
    public class Entity
    {
        /// <summary>
        /// The numbers skip 4, 5 and 14, which are the values Tile.TilePresets uses, so the two
        /// enums never share a number.
        /// </summary>
        public enum EntityPresets {None = 0, Custom = 1, Wall = 2, Slime = 3, Tree = 6, Spawn = 7, UpgradeHealth = 8, UpgradeStrength = 9, Sea = 10, MoneyGate = 11, MessageTrigger = 12, HealingCircle = 13, InnSign = 15, UpgradeSpeed = 16, Softwall = 17, NPC = 18, StaticSlime = 19, Nothing = 20, Furniture = 21, RedSlime = 22, BlueSlime = 23, BlackSlime = 24, Coin = 25};

        public string name = "Unknown Entity";

        public Sprite sprite = null;
        public Sprite underSprite = null;

        public int maxHealth = 1;
        public int health = 1;
        public int experience = 0;
        public int gold = 0;
        public float speed = 1.0f;
        public int strength = 5;

        public int x = 0;
        public int y = 0;
        public Direction direction = Direction.North;

        public Color damageColor = Color.DarkGreen;
        /// <summary>
        /// Used by presets whose scripts hold $PARAMETER_INT$ or $PARAMETER_STRING$ tokens, such as
        /// MoneyGate and MessageTrigger.
        /// </summary>
        public int parameterInt = 0;
        public string parameterString = "";
        public string[] interactScript = null;
        public string[] turnScript = null;
        /// <summary>
        /// Counts turn progress: one unit of it is one turn.
        /// </summary>
        private float actionTimer = 0.0f;
        /// <summary>
        /// These are map coordinates, not pixels. Each unit shifts the sprite by one whole
        /// 30x20-tile map.
        /// </summary>
        private int mapOffsetX = 0;
        private int mapOffsetY = 0;

        /// <summary>
        /// Attacks only when the player is present and has no move branch, so an entity with this
        /// script never wanders.
        /// </summary>
        private static string[] script_AttackPlayer = new string[] {
            "if(playerpresent)",
            "{",
            "hit(player)",
            "}"};

        /// <summary>
        /// Shared by every attackable preset, so changing this array changes how all of them react.
        /// </summary>
        private static string[] script_BeAttacked = new string[] {
            "attack()",
            "block()"};

        /// <summary>
        /// Shared by every solid preset: unless wall-hacking, bumping it costs half the player's
        /// health, then the snake freezes and is blocked; the obstacle itself stays.
        /// </summary>
        private static string[] script_Crash = new string[] {
            "if(notwallhack)",
            "{",
            "sound(gethit)",
            "percentualdamage(50)",
            "freeze(500)",
            "block()",
            "}"};

        /// <summary>
        /// Shared by every entity for gold rolls. Next's upper bound is exclusive, so Next(2, 5)
        /// yields 2, 3 or 4.
        /// </summary>
        public static System.Random random = new System.Random();

        public Entity()
        {
        }

        /// <summary>
        /// Presets without a case, such as None, Custom or Nothing, keep the field defaults and
        /// have no sprite. The solid flag is checked after the switch so that every solid preset
        /// ends up with the same crash behaviour.
        /// </summary>
        public Entity(EntityPresets preset, int x, int y, int mapOffsetX = 0, int mapOffsetY = 0)
        {
            this.mapOffsetX = mapOffsetX;
            this.mapOffsetY = mapOffsetY;

            bool solid = false;
            switch (preset)
            {
                #region Slime
                case EntityPresets.Slime:
                    name = "Slime";
                    sprite = CreateAnimatedSprite(new string[] { "slime_1", "slime_2", "slime_3" }, 300);
                    underSprite = CreateAnimatedSprite(new string[] { "red_1", "red_2", "red_3" }, 200);
                    underSprite.depth = 10;
                    health = 15;
                    maxHealth = 15;
                    experience = 5;
                    strength = 5;
                    gold = random.Next(2, 5);
                    // Each slime kind builds its own turn script array with the same content. Only
                    // the reaction to being touched is the shared array.
                    interactScript = script_BeAttacked;
                    turnScript = new string[]
                    {
                        "if(playerpresent)",
                        "{",
                        "hit(player)",
                        "}",
                        "else",
                        "{",
                        "randommove()",
                        "}"
                    };
                    break;
                #endregion
                #region Wall
                case EntityPresets.Wall:
                    name = "Wall";
                    sprite = CreateSprite("wall");
                    solid = true;
                    break;
                #endregion
                #region Tree
                case EntityPresets.Tree:
                    name = "Tree";
                    sprite = CreateSprite("tree");
                    solid = true;
                    break;
                #endregion
                #region Spawn
                case EntityPresets.Spawn:
                    name = "Spawn point";
                    sprite = SpriteEngine.CreateMultiSprite(new string[] { "spawn", "spawn_active" });
                    // changeimage(1) picks the second image of the multi-sprite, "spawn_active".
                    interactScript = new string[] { "setspawnpoint()", "message(\"Spawn point set!\")", "changeimage(1)" };
                    break;
                #endregion
                #region UpgradeHealth
                case EntityPresets.UpgradeHealth:
                    name = "Health upgrade point";
                    sprite = CreateAnimatedSprite(new string[] { "upgrade_health_1", "upgrade_health_2" }, 300);
                    interactScript = new string[] { "upgradehealth()" };
                    break;
                #endregion
                #region UpgradeStrength
                case EntityPresets.UpgradeStrength:
                    name = "Strength upgrade point";
                    sprite = CreateAnimatedSprite(new string[] { "upgrade_strength_1", "upgrade_strength_2" }, 300);
                    interactScript = new string[] { "upgradestrength()" };
                    break;
                #endregion
                #region Sea
                case EntityPresets.Sea:
                    name = "Sea";
                    sprite = CreateSprite("sea");
                    // Unless wall-hacking, touching the sea is fatal and blocks the move. Unlike
                    // the solid presets, it does not take a percentage of health.
                    interactScript = new string[] { "if(notwallhack)", "{", "instantdeath()", "block()", "}" };
                    break;
                #endregion
                #region MoneyGate
                case EntityPresets.MoneyGate:
                    name = "Money gate";
                    sprite = CreateSprite("moneygate");
                    // If the payment succeeds, the gate shows a message, plays the pay sound and
                    // removes itself with die(). Otherwise it reports the price and blocks the
                    // way.
                    interactScript = new string[] { "if(paymoney($PARAMETER_INT$))", "{", "message(\"You paid $PARAMETER_INT$ gold.\")", "sound(\"pay\")", "die()", "}", "else", "{", "message(\"This gate costs $PARAMETER_INT$ gold to open.\")", "block()", "}" };
                    break;
                #endregion
                #region MessageTrigger
                // Has no name and no sprite, only a script that shows parameterString as a
                // message.
                case EntityPresets.MessageTrigger:
                    interactScript = new string[] { "message(\"$PARAMETER_STRING$\")" };
                    break;
                #endregion
                #region HealingCircle
                case EntityPresets.HealingCircle:
                    name = "Healing circle";
                    sprite = CreateAnimatedSprite(new string[] { "healingcircle_1", "healingcircle_2" }, 300);
                    interactScript = new string[] { "fullheal()", "sound(\"heal\")", "message(\"HP fully recovered!\")" };
                    break;
                #endregion
                #region InnSign
                case EntityPresets.InnSign:
                    name = "Inn sign";
                    sprite = CreateSprite("innsign");
                    solid = true;
                    break;
                #endregion
                #region UpgradeSpeed
                case EntityPresets.UpgradeSpeed:
                    name = "Speed upgrade point";
                    sprite = CreateAnimatedSprite(new string[] { "upgrade_speed_1", "upgrade_speed_2" }, 300);
                    interactScript = new string[] { "upgradespeed()" };
                    break;
                #endregion
                #region Softwall
                case EntityPresets.Softwall:
                    name = "Soft wall";
                    sprite = CreateSprite("softwall");
                    interactScript = new string[] { "block()" };
                    break;
                #endregion
                #region NPC
                case EntityPresets.NPC:
                    name = "Townfolk";
                    sprite = CreateAnimatedSprite(new string[] { "npc_1", "npc_2" }, 300);
                    health = 40;
                    maxHealth = 40;
                    experience = 0;
                    // The minimum and maximum are equal, so this always yields 0 gold.
                    gold = random.Next(0, 0);
                    interactScript = script_BeAttacked;
                    turnScript = new string[] { "randommove()" };
                    break;
                #endregion
                #region StaticSlime
                case EntityPresets.StaticSlime:
                    name = "Slime";
                    sprite = CreateAnimatedSprite(new string[] { "slime_1", "slime_2", "slime_3" }, 300);
                    underSprite = CreateAnimatedSprite(new string[] { "red_1", "red_2", "red_3" }, 200);
                    underSprite.depth = 10;
                    health = 15;
                    maxHealth = 15;
                    experience = 5;
                    strength = 5;
                    gold = random.Next(2, 5);
                    interactScript = script_BeAttacked;
                    // Same stats as Slime, but it stays put and only hits an adjacent player.
                    turnScript = script_AttackPlayer;
                    break;
                #endregion
                #region Furniture
                case EntityPresets.Furniture:
                    name = "Furniture";
                    sprite = CreateSprite("furniture");
                    solid = true;
                    break;
                #endregion
                #region RedSlime
                case EntityPresets.RedSlime:
                    name = "Red Slime";
                    sprite = CreateAnimatedSprite(new string[] { "redslime_1", "redslime_2", "redslime_3" }, 300);
                    underSprite = CreateAnimatedSprite(new string[] { "red_1", "red_2", "red_3" }, 200);
                    underSprite.depth = 10;
                    health = 30;
                    maxHealth = 30;
                    experience = 15;
                    strength = 9;
                    // Speed scales turn frequency in Update. At 1.4 a turn comes about every 714
                    // ms, against 1000 ms at speed 1.0.
                    speed = 1.4f;
                    gold = random.Next(5, 10);
                    interactScript = script_BeAttacked;
                    turnScript = new string[]
                    {
                        "if(playerpresent)",
                        "{",
                        "hit(player)",
                        "}",
                        "else",
                        "{",
                        "randommove()",
                        "}"
                    };
                    break;
                #endregion
                #region BlueSlime
                case EntityPresets.BlueSlime:
                    name = "Blue Slime";
                    sprite = CreateAnimatedSprite(new string[] { "blueslime_1", "blueslime_2", "blueslime_3" }, 300);
                    underSprite = CreateAnimatedSprite(new string[] { "red_1", "red_2", "red_3" }, 200);
                    underSprite.depth = 10;
                    health = 60;
                    maxHealth = 60;
                    experience = 40;
                    strength = 12;
                    speed = 1.7f;
                    gold = random.Next(12, 25);
                    interactScript = script_BeAttacked;
                    turnScript = new string[]
                    {
                        "if(playerpresent)",
                        "{",
                        "hit(player)",
                        "}",
                        "else",
                        "{",
                        "randommove()",
                        "}"
                    };
                    break;
                #endregion
                #region BlackSlime
                case EntityPresets.BlackSlime:
                    name = "The Slime King";
                    sprite = CreateAnimatedSprite(new string[] { "blackslime_1", "blackslime_2", "blackslime_3" }, 300);
                    underSprite = CreateAnimatedSprite(new string[] { "red_1", "red_2", "red_3" }, 200);
                    underSprite.depth = 10;
                    health = 1250;
                    maxHealth = 1250;
                    experience = 500;
                    strength = 17;
                    speed = 2.4f;
                    gold = 500;
                    interactScript = script_BeAttacked;
                    turnScript = new string[]
                    {
                        "if(playerpresent)",
                        "{",
                        "hit(player)",
                        "}",
                        "else",
                        "{",
                        "randommove()",
                        "}"
                    };
                    break;
                #endregion
                #region Coin
                case EntityPresets.Coin:
                    name = "Coin";
                    sprite = CreateSprite("coin");
                    interactScript = new string[] { "sound(\"coin\")", "gaingold(1)", "die()" };
                    break;
                #endregion
            }
            // Overrides any interactScript the case set. Walls, trees, inn signs and furniture all
            // use script_Crash.
            if (solid)
            {
                maxHealth = 1;
                interactScript = script_Crash;
            }
            SetPosition(x, y);
        }

        /// <summary>
        /// Returns true on a frame where a turn ran. That frame skips the colour fade.
        /// </summary>
        public virtual bool Update(float milliseconds)
        {
            // Example: at 16.7 ms per frame and speed 1.0, the timer gains about 0.0167 per frame
            // and passes 1.0 after roughly 60 frames.
            actionTimer += (milliseconds / 1000.0f) * speed;
            if (actionTimer > 1.0f)
            {
                TakeAction();
                // Subtracts 1 instead of resetting, so the overshoot carries into the next turn.
                // Still, at most one turn runs per call.
                actionTimer -= 1.0f;
                return true;
            }

            if (sprite != null)
            {
                // Brightens each channel by about 1.024 per millisecond, capped at 255. A red
                // flash (255, 0, 0) gains about 17 per 16.7 ms frame and is back to white after
                // about 15 frames, roughly 250 ms.
                int increase = Convert.ToInt32((1024.0f / 1000.0f) * milliseconds);
                int red = sprite.color.R;
                int green = sprite.color.G;
                int blue = sprite.color.B;
                red += increase;
                green += increase;
                blue += increase;
                if (red > 255) red = 255;
                if (green > 255) green = 255;
                if (blue > 255) blue = 255;
                sprite.color = new Color(red, green, blue);
            }

            return false;
        }
        
        public virtual void TakeAction()
        {
            Main.HandleScript(turnScript, this, null);
        }

        /// <summary>
        /// Stores the grid cell, then derives the pixel position from it. Example: x = 3 with
        /// mapOffsetX = 1 gives 3*64 + 1*30*64 = 2112.
        /// </summary>
        public void SetPosition(int x, int y)
        {
            this.x = x;
            this.y = y;
            int px = x * 64;
            int py = y * 64;
            // 30 and 20 are the map's width and height in tiles, matching Map.tiles.
            px += mapOffsetX * 30 * 64;
            py += mapOffsetY * 20 * 64;
            if (sprite != null) sprite.SetPosition(px, py);
            if (underSprite != null) underSprite.SetPosition(px, py);
        }

        /// <summary>
        /// Health is clamped at 0, and death triggers only when it is exactly 0. Example: 15 health
        /// taking 20 damage goes to 0, calls Die and returns true. The damage particle reads
        /// sprite.position, so the entity must have a sprite.
        /// </summary>
        public bool ReceiveDamage(int amount, bool flash = true)
        {
            Main.LogVerbose(name + " takes " + amount + " damage!");
            health -= amount;
            if (health < 0) health = 0;
            if (flash) Flash(Color.Red);
            // Particles are added to Main.particles, which updates them until they expire.
            Main.particles.Add(Particle.SpawnDamageParticle(amount, this, damageColor));
            if (health == 0)
            {
                Die();
                return true;
            }
            else return false;
        }

        /// <summary>
        /// Erases both sprites, then reports the death to Main.RegisterDeath. Snake overrides this
        /// to end the player's life instead.
        /// </summary>
        public virtual void Die()
        {
            Main.LogVerbose(name + " dies!");
            SpriteEngine.EraseGObject(sprite);
            SpriteEngine.EraseGObject(underSprite);
            Main.RegisterDeath(this);
        }

        /// <summary>
        /// Sets the tint at once. Update then fades it back to white.
        /// </summary>
        public virtual void Flash(Color color)
        {
            sprite.color = color;
        }

        private Sprite CreateSprite(string name)
        {
            return SpriteEngine.CreateSprite(name);
        }

        /// <summary>
        /// Registers one "default" animation built from the first frame name and the frame count,
        /// so names must not be empty.
        /// </summary>
        private Sprite CreateAnimatedSprite(string[] names, float frameLength)
        {
            Sprite sprite = SpriteEngine.CreateMultiSprite(names);
            sprite.AddAnimation("default", new Animation("default", names[0], names.Length, frameLength));
            sprite.ChangeAnimation("default");
            return sprite;
        }

        /// <summary>
        /// Changes only the stored offsets. SetPosition must be called afterwards to move the
        /// sprites, as Map.Relocate does.
        /// </summary>
        public void SetOffsets(int x, int y)
        {
            mapOffsetX = x;
            mapOffsetY = y;
        }
    }
}

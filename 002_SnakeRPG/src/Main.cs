/*
 * Runs a snake-based role-playing game from one static controller. A title screen picks a save
 * slot. After that, each Update call reads the keyboard, updates the current map's entities, the
 * snake and the particles, eases the camera and refreshes the HUD. Maps are binary files kept in a
 * 3×3 grid around the current one; stepping off an edge shifts the grid, loads the new ring,
 * autosaves and checks the music. Entities carry small line-based scripts that HandleScript parses
 * and runs, for example when the snake bumps into them, and these scripts drive combat, gold,
 * upgrades, messages and spawn points. StartGame must run before any gameplay method, because
 * those methods use the snake, the HUD texts and the message box it creates.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using VBXSE;

namespace SnakeRPG
{
	public static class Main
	{
		/// <summary>
		/// Save-format version written by Save; Load and the slot list reject files with a higher
		/// number.
		/// </summary>
		public const int VERSION = 3;

		public const int MESSAGE_SINGLE_Y = 576 + 32;
		public const int MESSAGE_DOUBLE_Y = 576 + 16;
		public const int MESSAGE_VSPACING = 32;
		/// <summary>
		/// Pixel size of one tile; tile coordinates multiplied by these give sprite positions.
		/// </summary>
		public const int SPRITE_WIDTH = 64;
		public const int SPRITE_HEIGHT = 64;
		/// <summary>
		/// Tiles per map. MoveSnake treats x outside 0..29 or y outside 0..19 as leaving the map.
		/// </summary>
		public const int MAP_WIDTH = 30;
		public const int MAP_HEIGHT = 20;

		public const string START_MAP = "start.srm";
		public const int START_POS_X = 14;
		public const int START_POS_Y = 9;
		public const int START_SPAWN_X = 14;
		public const int START_SPAWN_Y = 9;
		public const Direction START_DIRECTION = Direction.East;
		public const Direction START_SPAWN_DIRECTION = Direction.East;
		/// <summary>
		/// Starting tail length. Level is kept equal to the number of tail segments, since
		/// StartGame, CheckLevelUp and Load grow one segment per level.
		/// </summary>
		public const int START_LEVEL = 3;
		public const int START_NEXTXP = 30;
		public const int START_UPGRADEPOINTS = 3;
		public const int START_GOLD = 0;
		public const int START_HEALTH = 25;
		public const float START_SPEED = 2.0f;
		public const int START_STRENGTH = 10;

		/// <summary>
		/// Previous and current keyboard snapshots, which KeyPressed compares to detect a key going
		/// down this frame.
		/// </summary>
		private static KeyboardState oldKeyboardState = Keyboard.GetState();
		private static KeyboardState newKeyboardState = Keyboard.GetState();

		public static bool DEBUGMODE = false;

		public static bool running = true;
		public static List<Particle> particles = new List<Particle>();
		/// <summary>
		/// Camera velocity in pixels per second, recomputed whenever the snake takes a step.
		/// </summary>
		private static float cameraSpeedX = 0;
		private static float cameraSpeedY = 0;
		/// <summary>
		/// Set by PlayerDies so that Update abandons the rest of the frame after the world was
		/// reloaded; Update clears it when it returns early.
		/// </summary>
		private static bool updateInterrupt = false;
		/// <summary>
		/// Loaded maps around the player. [1,1] is the current map, column 0 lies toward negative x
		/// and row 0 toward negative y; a slot is null where there is no neighbour.
		/// </summary>
		private static Map[,] neighboringMaps = new Map[3, 3];

		//Entity stats
		static Snake snake;
		static Map map;

		//Spawn
		private static string spawnMap = START_MAP;
		/// <summary>
		/// Respawn point used by PlayerDies and stored in the save; the setspawnpoint script
		/// command sets it.
		/// </summary>
		private static int spawnX = START_SPAWN_X;
		private static int spawnY = START_SPAWN_Y;
		private static Direction spawnDirection = START_SPAWN_DIRECTION;

		//Player stats
		private static int level = START_LEVEL;
		/// <summary>
		/// Experience needed for the next level; multiplied by 1.3 on each level-up.
		/// </summary>
		private static int nextExperience = START_NEXTXP;
		/// <summary>
		/// Spent by the upgrade script commands, one point per upgrade.
		/// </summary>
		private static int upgradePoints = START_UPGRADEPOINTS;
		/// <summary>
		/// Active slot files, rewritten by TitleScreenConfirm to save1..save3 and the matching .bak
		/// name that Save uses.
		/// </summary>
		private static string saveFile = "save1.dat";
		private static string saveBackup = "save1.bak";

		/// <summary>
		/// Debug-only toggle, read by the notwallhack script condition.
		/// </summary>
		private static bool wallhack = false;
		private static bool paused = false;
		private static string currentMusic = "";
		/// <summary>
		/// Seconds left during which the snake does not update; set by scripts, self-hits and
		/// victory.
		/// </summary>
		private static float movementFreeze = 0;
		/// <summary>
		/// Once set, the message box no longer times out, so the victory message stays up.
		/// </summary>
		private static bool gameWon = false;

		//GUI
		private static GText textHP = null, textLevel = null, textStrength = null, textExperience = null, textGold = null, textUpgrade = null;
		private static Sprite pausedSprite = null;
		private static GText[] textMessages = new GText[2];
		private static Sprite textBox = null;
		/// <summary>
		/// Seconds until the message box hides; Message sets it to 3.
		/// </summary>
		private static float textTimer = 0;

		//Title screen

		private const float LOGO_OFFSET = 32 * 5 + 8;
		/// <summary>
		/// With these values the first of two options sits at 496 - 38 = 458 and the second at 534.
		/// </summary>
		private const int TITLE_OPTIONS_CENTER = 32 * 15 + 16;
		private const int TITLE_OPTIONS_SPACING = 32 * 2 + 12;
		/// <summary>
		/// Seconds after start before the menu shows and accepts input.
		/// </summary>
		private const float TITLE_READY = 3;

		/// <summary>
		/// Title stages: choosing New Game or Continue, then choosing a save slot for that action.
		/// </summary>
		enum TitleScreenMode
		{
			Selecting,
			NewGame,
			Continue
		};
		public static bool onTitleScreen = true;
		private static float titleScreenTimer = 0;
		private static Sprite titleScreenSprite = null;
		private static List<GText> titleScreenOptions = new List<GText>();
		private static Sprite titleScreenPointer = null;
		private static int titleScreenFirstOptionY = 0;
		private static int titleScreenCurrentChoice = 0;
		private static TitleScreenMode titleScreenMode = TitleScreenMode.Selecting;

		#region Script methods
		/// <summary>
		/// Runs a script one line at a time: each line has its macros expanded, is parsed by
		/// ReadCommand and is dispatched on its command name. Names not matched here, including the
		/// brace lines, do nothing. Returns true if any block() line ran; InteractEntity passes
		/// this back so MoveSnake cancels the step. source is the scripted entity and trigger the
		/// one that set it off; ApplyMacros and several commands use them without null checks.
		/// </summary>
		public static bool HandleScript(string[] script, Entity source = null, Entity trigger = null)
		{
			bool blockingCommand = false;
			// Holds the result of the last if(), so a following else() skips its block when that
			// if was true.
			bool performedElse = false;

			if(script != null)
			{
				for(int count = 0; count<script.Length; count++)
				{
					string line = ApplyMacros(script[count],source,trigger);
					Command com = ReadCommand(line);
					switch(com.command)
					{
						#region action

						case "attack":
							{
								// The snake strikes the scripted entity; Attack handles death and
								// rewards.
								Attack(snake,source);
							}
							break;

						case "block":
							{
								blockingCommand = true;
							}
							break;

						case "changeimage":
							{
								source.sprite.currentImage = Convert.ToInt32(com.parameters[0]);
							}
							break;

						case "die":
							{
								source.Die();
							}
							break;

						case "else":
							{
								if(performedElse)
								{
									// Jumps past the else line and its opening brace, which must
									// sit on the next line, then counts nested braces until the
									// matching closing one. The loop's count++ then steps past
									// that brace.
									count += 2;
									int nest = 1;
									do
									{
										com = ReadCommand(script[count]);
										if(com.command == "{") nest += 1;
										if(com.command == "}") nest -= 1;
										if(nest > 0) count += 1;
									}while(nest > 0);
								}
							}
							break;

						case "freeze":
							{
								// The parameter is in milliseconds: freeze(500) stops the snake
								// for 0.5 seconds.
								movementFreeze = Convert.ToInt32(com.parameters[0]) / 1000.0f;
							}
							break;

						case "fullheal":
							{
								snake.health = snake.maxHealth;
							}
							break;

						case "gaingold":
							{
								snake.gold += Convert.ToInt32(com.parameters[0]);
							}
							break;

						case "if":
							{
								bool val = EvaluateStatement(com.parameters[0],source,trigger);
								performedElse = val;
								if(!val)
								{
									// A false condition skips the block the same way. For if(x) /
									// { / a / { / b / } / } the nest count goes 1, 2, 1, 0 and
									// count stops on the last brace.
									count += 2;
									int nest = 1;
									do
									{
										com = ReadCommand(script[count]);
										if(com.command == "{") nest += 1;
										if(com.command == "}") nest -= 1;
										if(nest > 0) count += 1;
									}while(nest > 0);
								}
							}
							break;

						case "hit":
							{
								// Only the "player" target is handled; the scripted entity strikes
								// the snake with its own strength.
								if(com.parameters[0] == "player")
								{
									Attack(source,snake);
								}
							}
							break;

						case "hitself":
							{
								Attack(snake,snake);
							}
							break;

						case "instantdeath":
							{
								PlayerDies();
							}
							break;

						case "message":
							{
								Message(com.parameters[0]);
							}
							break;

						case "percentualdamage":
							{
								// Percentage of maximum health, rounded up: with max health 25,
								// percentualdamage(10) deals ceil(2.5) = 3.
								float damage = Convert.ToSingle(com.parameters[0]);
								snake.ReceiveDamage(Convert.ToInt32(Math.Ceiling((snake.maxHealth)*(damage/100.0f))),true);
							}
							break;

						case "randommove":
							{
								// Next(-1,2) yields -1, 0 or 1 per axis. The move is kept only if
								// it stays strictly inside the border (x 1..28, y 1..18) and the
								// tile holds no entity or snake part.
								int xMov = Entity.random.Next(-1,2);
								int yMov = Entity.random.Next(-1,2);
								int newX = source.x + xMov;
								int newY = source.y + yMov;
								if(newX > 0 && newX < 29 && newY > 0 && newY < 19)
								{
									if(GetEntityAtLocation(newX, newY) == null)
									{
										source.SetPosition(newX,newY);
									}
								}
							}
							break;

						case "setspawnpoint":
							{
								LogVerbose("Spawn point set!");
								// Stores the current map and this entity's tile, facing the
								// direction of the entity that triggered it, so trigger must be
								// non-null.
								spawnMap = map.filename;
								spawnX = source.x;
								spawnY = source.y;
								spawnDirection = trigger.direction;
							}
							break;

						case "sound":
							{
								Audio.Play(com.parameters[0]);
							}
							break;

						case "upgradehealth":
							{
								// Each upgrade costs one point. Health adds START_HEALTH to both
								// maximum and current health, so a 25/25 snake becomes 50/50.
								if(upgradePoints >=1)
								{
									Audio.Play("powerup");
									upgradePoints -= 1;
									snake.maxHealth += START_HEALTH;
									snake.health += START_HEALTH;
									Message("Health upgraded!");
								}else Message("You need upgrade points to upgrade.");
							}
							break;

						case "upgradespeed":
							{
								if(upgradePoints >=1)
								{
									Audio.Play("powerup");
									upgradePoints -= 1;
									snake.speed += 1;
									Message("Speed upgraded!");
								}else Message("You need upgrade points to upgrade.");
							}
							break;

						case "upgradestrength":
							{
								if(upgradePoints >=1)
								{
									Audio.Play("powerup");
									upgradePoints -= 1;
									// Strength rises by 7 per upgrade, which Attack uses directly
									// as damage.
									snake.strength += 7;
									Message("Strength upgraded!");
								}else Message("You need upgrade points to upgrade.");
							}
							break;
						#endregion
					}
				}
			}

			return blockingCommand;
		}

		/// <summary>
		/// Parses a script line of the form name(arg, arg) into a Command. Text from the first "//"
		/// on is dropped, spaces are trimmed at both ends, and top-level commas inside the outer
		/// parentheses split the arguments. Commas inside quotes or nested parentheses stay in the
		/// argument, and quotes are removed afterwards. So message("Hi, you") gives "message" with
		/// the one argument Hi, you, and if(paymoney(50)) gives "if" with paymoney(50). A line
		/// without "(" becomes a bare command with parameters left unset.
		/// </summary>
		private static Command ReadCommand(string source)
		{
			Command output = new Command();

			//Comments
			if(source.Length > 1)
			{
				for(int count = 0; count < source.Length-2; count++)
				{
					string test = source.Substring(count,2);
					if(test == "//")
					{
						source = source.Substring(0,count);
						count = source.Length-2;
					}
				}
			}

			//Whitespace at the start
			bool startSwitch = true;
			while(startSwitch == true)
			{
				startSwitch = false;
				if(source.StartsWith(" ") || source.StartsWith("   "))
				{
					startSwitch = true;
					source = source.Substring(1);
				}
			}

			//Whitespace at the end
			bool endSwitch = true;
			while(endSwitch == true)
			{
				endSwitch = false;
				if(source.EndsWith(" ") || source.EndsWith("   "))
				{
					endSwitch = true;
					source = source.Substring(0,source.Length-1);
				}
			}

			if(!source.Contains("("))
			{
				output.command = source;
			}else{
				output.command = source.Substring(0,source.IndexOf("("));

				StringBuilder accumulator = new StringBuilder();
				List<string> buildingParameters = new List<string>();

				// Scanning starts after the first "(" at nesting level 1. Arguments are cut only
				// at level 1 outside quotes, and the ")" that closes level 1 ends the scan.
				int count = source.IndexOf("(") + 1;
				bool readingString = true;
				bool insideQuotes = false;
				int nestLevel = 1;

				while(readingString)
				{
					bool add = true;
					string check = source.Substring(count,1);

					if(nestLevel == 1)
					{
						if((check == ")" || check == ",")&& insideQuotes == false)
						{
							add = false;
							string resultedString = accumulator.ToString();
							resultedString = resultedString.Replace("\"","");
							buildingParameters.Add(resultedString);
							accumulator.Clear();
							if(check == ")")
							{
								readingString = false;
							}
						}
					}

					if(add == true)
					{
						// Inner parentheses raise and lower the level, so their commas and closing
						// bracket are kept as argument text.
						if(check == "(" && insideQuotes == false)
						nestLevel += 1;

						if(check == ")" && insideQuotes == false)
						nestLevel -= 1;

						accumulator.Append(check);

						if(check == "\"")
						insideQuotes = !insideQuotes;
					}

					count++;
				}

				output.parameters = buildingParameters.ToArray();
			}
			return output;
		}

		/// <summary>
		/// Evaluates an if() condition written as name or name(args), where args is everything
		/// between the first "(" and the last ")". Unknown names yield false.
		/// </summary>
		public static bool EvaluateStatement(string statement, Entity source = null, Entity trigger = null)
		{
			string statementType = statement;
			string statementParams = "";

			if(statement.Contains("("))
			{
				statementType = statement.Substring(0,statement.IndexOf("("));
				int start = statement.IndexOf("(") + 1;
				statementParams = statement.Substring(start,statement.LastIndexOf(")")-start);
			}

			switch(statementType)
			{
				case "notwallhack":
					{
						return !wallhack;
					}

				case "paymoney":
					{
						// paymoney(cost) has a side effect: when the snake has at least cost gold,
						// the cost is deducted and true returned; otherwise gold is untouched.
						int cost = Convert.ToInt32(statementParams);
						if(snake.gold >= cost)
						{
							snake.gold -= cost;
							return true;
						}
						return false;
					}

				case "playerpresent":
					{
						// True when the head or any tail segment is within Manhattan distance 1 of
						// the entity. An entity at (5,5) sees a head at (6,5) (distance 1) but not
						// one at (6,6) (distance 2).
						int distance = Math.Abs(source.x-snake.x) + Math.Abs(source.y-snake.y);
						for(int count = 0; count < snake.tail.Count; count++)
						{
							int distance2 = Math.Abs(source.x-snake.tail[count].x) + Math.Abs(source.y-snake.tail[count].y);
							if(distance2 < distance) distance = distance2;
						}
						if(distance < 2) return true;
					}
					break;
			}

			return false;
		}

		/// <summary>
		/// Inserts the values LoadMap read for this entity, so source must not be null even for
		/// lines without macros.
		/// </summary>
		public static string ApplyMacros(string line, Entity source = null, Entity trigger = null)
		{
			line = line.Replace("$PARAMETER_STRING$",source.parameterString);
			line = line.Replace("$PARAMETER_INT$",Convert.ToString(source.parameterInt));
			return line;
		}
		#endregion

		/// <summary>
		/// Shifts the keyboard snapshots once per call, which KeyPressed depends on, then routes
		/// keys. Turning and debug keys apply during play, menu keys on the title screen, and
		/// fullscreen, quit and pause in both.
		/// </summary>
		public static void HandleInput()
		{
			bool titleScreen = onTitleScreen;
			oldKeyboardState = newKeyboardState;
			newKeyboardState = Keyboard.GetState();

			if(!onTitleScreen)
			{
				// Turns are relative to the current heading; the else-if allows one turn per frame
				// even if both keys are pressed.
				if(KeyPressed(Keys.Left) || KeyPressed(Keys.A) || KeyPressed(Keys.NumPad4)) RotateSnake(-1);
				else if(KeyPressed(Keys.Right) || KeyPressed(Keys.D) || KeyPressed(Keys.NumPad6)) RotateSnake(1);

				if(DEBUGMODE)
				{
					if(KeyPressed(Keys.P))
					{
						snake.speed += 0.5f;
						LogVerbose("Speed now "+snake.speed);
					}

					if(KeyPressed(Keys.O))
					{
						snake.speed -= 0.5f;
						LogVerbose("Speed now "+snake.speed);
					}

					if(KeyPressed(Keys.Z))
					{
						wallhack = !wallhack;
						LogVerbose("Wallhack now "+wallhack+".");
					}

					// Debug keys S and L save and load the active slot.
					if(KeyPressed(Keys.S)) Save();
					if(KeyPressed(Keys.L)) Load();
				}
			}

			if(onTitleScreen)
			{
				if(KeyPressed(Keys.Up) || KeyPressed(Keys.W)) TitleScreenMoveSelect(-1);
				if(KeyPressed(Keys.Down) || KeyPressed(Keys.S)) TitleScreenMoveSelect(1);
				if(KeyPressed(Keys.Enter) || KeyPressed(Keys.Space) || KeyPressed(Keys.Z)) TitleScreenConfirm();
			}

			// F, or Alt+Enter, toggles fullscreen. && binds tighter than ||, so Enter alone does
			// not.
			if(KeyPressed(Keys.F) || (newKeyboardState.IsKeyDown(Keys.LeftAlt) || newKeyboardState.IsKeyDown(Keys.RightAlt)) && KeyPressed(Keys.Enter)) VBXSE.SpriteEngine.ToggleFullscreen();

			if(KeyPressed(Keys.Escape)) running = false;
			// Space also confirms on the title screen, so pausing is limited to frames that began
			// in gameplay.
			if(KeyPressed(Keys.Space) && !titleScreen)
			{
				if(paused)
				{
					paused = false;
					pausedSprite.enabled = false;
				}else
				{
					paused = true;
					pausedSprite.enabled = true;
				}
			}
		}

		/// <summary>
		/// True only on the frame where the key goes from up to down, so holding a key triggers
		/// once.
		/// </summary>
		public static bool KeyPressed(Keys key)
		{
			if(newKeyboardState.IsKeyDown(key) && oldKeyboardState.IsKeyUp(key)) return true;
			else return false;
		}

		public static void Initialize()
		{
			LogVerbose("Initializing!");
			// Debug mode is enabled by a file named debugmode in the working directory.
			if(File.Exists("debugmode")) DEBUGMODE = true;
			VBXSE.SpriteEngine.samplerState = SamplerState.PointClamp;
			TitleScreenInit();
		}

		/// <summary>
		/// Builds a fresh game. It loads the start map as the centre of the grid, grows a new snake
		/// to START_LEVEL segments, and creates the HUD texts, a hidden two-line message box and a
		/// hidden pause overlay. It then centres the camera and starts the map's music. For
		/// Continue, Load runs afterwards and replaces the snake.
		/// </summary>
		private static void StartGame()
		{
			LoadMap(Main.START_MAP,1,1);
			InitSnake();
			for(int count = 0; count < level; count++)
			{
				Grow();
			}

			//Interface
			Sprite statsOverlay = VBXSE.SpriteEngine.CreateSprite("statsoverlay", Vector2.Zero, 1.0f);
			statsOverlay.depth = -50;
			statsOverlay.positionLocked = true;

			// Placeholder text; Update overwrites these every gameplay frame.
			textHP = VBXSE.SpriteEngine.CreateGText("HP: 30/30",15,15);
			textHP.color = Color.LightGreen;
			textLevel = VBXSE.SpriteEngine.CreateGText("Length: 3",15,50);
			textStrength = VBXSE.SpriteEngine.CreateGText("Strength: 10",15,75);
			textExperience = VBXSE.SpriteEngine.CreateGText("Experience: 0/50",15,110);
			textGold = VBXSE.SpriteEngine.CreateGText("Gold: 0",15,135);
			textUpgrade = VBXSE.SpriteEngine.CreateGText("Upgrade points: 3",15,170);

			//TextBox
			textBox = VBXSE.SpriteEngine.CreateSprite("textbox", new Vector2(340, 568), 1.0f);
			textBox.depth = -3000;
			textBox.positionLocked = true;

			for(int count = 0; count < textMessages.Length; count++)
			{
				// The two lines start at y 592 and 624; Message later moves the first line.
				GText text = VBXSE.SpriteEngine.CreateGText("Test text",640,MESSAGE_DOUBLE_Y+(count*32));
				text.depth = -3001;
				textBox.enabled = false;
				text.enabled = false;
				textMessages[count] = text;
			}

			//Pause screen
			pausedSprite = VBXSE.SpriteEngine.CreateSprite("paused", Vector2.Zero, 1.0f);
			pausedSprite.positionLocked = true;
			pausedSprite.depth = -9000;
			pausedSprite.enabled = false;

			CenterCamera();

			PlayMapMusic();

			LogVerbose("Game started!");
		}

		/// <summary>
		/// Creates the head at the start tile and resets every progression value to its start
		/// constant. The tail stays empty until Grow is called.
		/// </summary>
		private static void InitSnake()
		{
			snake = new Snake();
			snake.health = START_HEALTH;
			snake.maxHealth = START_HEALTH;
			snake.strength = START_STRENGTH;
			snake.speed = START_SPEED;
			snake.gold = START_GOLD;

			level = START_LEVEL;

			snake.experience = 0;
			nextExperience = START_NEXTXP;
			upgradePoints = START_UPGRADEPOINTS;

			snake.name = "Snake";
			snake.direction = START_DIRECTION;
			snake.x = START_POS_X;
			snake.y = START_POS_Y;
			snake.damageColor = Color.Red;

			// RotateSnake sets rotation to heading × π/2, and a quarter turn corresponds to
			// heading 1.
			float rotation = (float)(Math.PI/2);
			snake.sprite = CreateSprite("snake_head",snake.x*SPRITE_WIDTH,snake.y*SPRITE_HEIGHT,-200,rotation);
		}

		#region Update
		/// <summary>
		/// Per-frame step taking elapsed milliseconds. During unpaused play it updates map
		/// entities, then the snake unless frozen, then particles, camera and HUD. updateInterrupt
		/// is checked after each stage because PlayerDies, reachable from scripts, reloads the maps
		/// mid-frame.
		/// </summary>
		public static void Update(float milliseconds)
		{
			float seconds = milliseconds/1000.0f;

			HandleInput();
			if(onTitleScreen)
			{
				TitleScreenUpdate(milliseconds);
			}else
			{
				if(!paused)
				{
					if(updateInterrupt)
					{
						updateInterrupt = false;
						return;
					}

					if(map != null)
					{
						for(int count = 0; count < map.entities.Count; count++)
						{
							map.entities[count].Update(milliseconds);
							if(updateInterrupt)
							{
								updateInterrupt = false;
								return;
							}
						}
					}

					bool moveSnake = false;
					// While frozen, the timer counts down instead; snake.Update returns whether
					// the snake stepped this frame.
					if(movementFreeze > 0)
					{
						movementFreeze -= seconds;
					}else{
						moveSnake = snake.Update(milliseconds);
					}

					if(updateInterrupt)
					{
						updateInterrupt = false;
						return;
					}

					for(int count = 0; count < particles.Count; count++)
					{
						particles[count].Update(milliseconds);
						// Removal shifts the list, so count steps back to visit the element that
						// moved into this slot.
						if(particles[count].expired)
						{
							particles.Remove(particles[count]);
							count--;
						}
					}

					if(moveSnake)
					{
						//Camera
						float posX = snake.sprite.position.X-VBXSE.SpriteEngine.DEFAULT_WIDTH/2-Main.SPRITE_WIDTH/2;
						float posY = snake.sprite.position.Y-VBXSE.SpriteEngine.DEFAULT_HEIGHT/2-Main.SPRITE_HEIGHT/2;
						float distanceX = posX - VBXSE.SpriteEngine.cameraOffsetX;
						float distanceY = posY - VBXSE.SpriteEngine.cameraOffsetY;
						// Speed is distance times snake speed, so the camera would close the gap
						// in 1/speed seconds. 64 pixels at speed 2 gives 128 px/s, arriving after
						// 0.5 s. That speed is kept until the next step recomputes it.
						cameraSpeedX = distanceX * snake.speed;
						cameraSpeedY = distanceY * snake.speed;
					}

					//Camera movement
					VBXSE.SpriteEngine.cameraOffsetX += cameraSpeedX*seconds;
					VBXSE.SpriteEngine.cameraOffsetY += cameraSpeedY*seconds;

					//GUI
					textHP.text = "HP: "+snake.health+"/"+snake.maxHealth;
					// Health is cast to float before dividing. 20/25 = 0.8 is not above 0.8, so it
					// shows yellow; below 0.4 (under 10 of 25) it shows red.
					float hpFraction = (float)snake.health/snake.maxHealth;
					if(hpFraction > 0.8f) textHP.color = Color.LightGreen;
					else if(hpFraction < 0.4f) textHP.color = Color.Red;
					else textHP.color = Color.Yellow;

					textLevel.text = "Length: "+level;
					textStrength.text = "Strength: "+snake.strength;
					textExperience.text = "Experience: "+snake.experience+"/"+nextExperience;
					textGold.text = "Gold: "+snake.gold;
					if(upgradePoints == 0) textUpgrade.text = "";
					else textUpgrade.text = "Upgrade points: "+upgradePoints;

					// The box hides once the timer drops below zero; after victory it stays.
					if(textTimer > 0 && !gameWon)
					{
						textTimer -= seconds;
						if(textTimer < 0)
						{
							textBox.enabled = false;
							for(int count = 0; count < textMessages.Length; count++)
							{
								textMessages[count].enabled = false;
							}
						}
					}
				}
			}
		}

		/// <summary>
		/// Steps the head by (x, y) tiles unless the occupant of the target tile runs block() in
		/// its script. Each tail segment then takes the spot the part ahead of it left. Leaving the
		/// 30×20 map shifts the map grid and every coordinate by one map.
		/// </summary>
		public static void MoveSnake(int x, int y)
		{
			bool move = true;
			int futureX = snake.x + x;
			int futureY = snake.y + y;
			if(map != null)
			{
				if(InteractEntity(futureX, futureY))
				{
					move = false;
				}
			}
			if(move)
			{
				//Move tiles around
				int nextX = snake.x;
				int nextY = snake.y;
				snake.SetPosition(snake.x + x,snake.y + y);
				for(int count = 0; count < snake.tail.Count; count++)
				{
					Entity segment = snake.tail[count];
					// A segment already on the freed spot stays put, as happens after Grow or a
					// respawn stacks segments, and the next segment is compared with the same
					// spot. A stacked tail therefore unfolds one segment per step.
					if(segment.x != nextX || segment.y != nextY)
					{
						int tempX = nextX;
						int tempY = nextY;
						nextX = segment.x;
						nextY = segment.y;
						// Orientation points from the segment's old tile toward the tile it moves
						// into, using the head's quarter-turn values.
						if(segment.y < tempY) segment.sprite.rotation = 0;
						if(segment.x > tempX) segment.sprite.rotation = (float)Math.PI/2;
						if(segment.y > tempY) segment.sprite.rotation = (float)Math.PI;
						if(segment.x < tempX) segment.sprite.rotation = (float)Math.PI+(float)Math.PI/2;
						segment.SetPosition(tempX,tempY);
					}
				}

				//Swap maps
				int mapSwapX = 0;
				int mapSwapY = 0;

				// Because of the else-if chain, only one axis is switched per step.
				if(snake.x > 29)
				{
					mapSwapX = 1;
				}else if(snake.x < 0)
				{
					mapSwapX = -1;
				}else if(snake.y < 0)
				{
					mapSwapY = -1;
				}else if(snake.y > 19)
				{
					mapSwapY = 1;
				}

				if(mapSwapX != 0 || mapSwapY != 0)
				{
					SwitchMap(mapSwapX,mapSwapY);
					// Coordinates are shifted into the new centre map: a head stepping east to x =
					// 30 gets offset -30 and lands on x = 0, and the tail keeps its shape across
					// the edge.
					int offsetX = -mapSwapX * MAP_WIDTH;
					int offsetY = -mapSwapY * MAP_HEIGHT;

					snake.SetPosition(snake.x + offsetX,snake.y + offsetY);
					for(int count = 0; count < snake.tail.Count; count++)
					{
						Entity segment = snake.tail[count];
						segment.SetPosition(segment.x + offsetX,segment.y + offsetY);
					}
					// After centring, the camera is pushed one tile back against the travel
					// direction, so the view eases on from behind the head instead of jumping.
					CenterCamera();
					VBXSE.SpriteEngine.cameraOffsetX += -mapSwapX * SPRITE_WIDTH;
					VBXSE.SpriteEngine.cameraOffsetY += -mapSwapY * SPRITE_HEIGHT;
				}
			}
		}

		/// <summary>
		/// Turns the heading by -1 or +1, wrapping 0→3 and 3→0. The turn is refused if the new
		/// heading points at the first tail segment, so the tail must have at least one segment.
		/// </summary>
		private static void RotateSnake(int direction)
		{
			int newDirection = (int)snake.direction;
			newDirection += direction;
			if(newDirection < 0) newDirection = 3;
			if(newDirection > 3) newDirection = 0;

			//Prevent turning into yourself!
			int diffX = snake.x - snake.tail[0].x;
			int diffY = snake.y - snake.tail[0].y;
			// diffY = 1 means the neck is one row above the head, so heading 0 (toward smaller y)
			// is refused. Likewise heading 1 points to +x, 2 to +y and 3 to -x.
			if(diffY == 1 && newDirection == 0) return;
			if(diffX == -1 && newDirection == 1) return;
			if(diffY == -1 && newDirection == 2) return;
			if(diffX == 1 && newDirection == 3) return;

			snake.direction = (Direction)newDirection;

			snake.sprite.rotation = (int)snake.direction*0.5f*(float)Math.PI;
		}
		#endregion

		/// <summary>
		/// Returns the first occupant of a tile, checking the current map's entities, then tail
		/// segments, then the head; null when empty. Needs a non-null map.
		/// </summary>
		private static Entity GetEntityAtLocation(int x, int y)
		{
			for(int count = 0; count < map.entities.Count; count++)
			{
				if(map.entities[count].x == x && map.entities[count].y == y)
				{
					return map.entities[count];
				}
			}

			for(int count = 0; count < snake.tail.Count; count++)
			{
				Entity segment = snake.tail[count];
				if(segment.x == x && segment.y == y)
				{
					return segment;
				}
			}
			if(snake.x == x && snake.y == y) return snake;
			return null;
		}

		/// <summary>
		/// Runs the occupant's interact script with the occupant as source and the snake as
		/// trigger; true means the step is blocked.
		/// </summary>
		private static bool InteractEntity(int x, int y)
		{
			Entity target = GetEntityAtLocation(x,y);
			if(target != null)
			{
				return HandleScript(target.interactScript,target,snake);
			}
			return false;
		}

		/// <summary>
		/// Damage equals the attacker's strength; sounds play only when the snake is involved.
		/// </summary>
		private static void Attack(Entity source, Entity target)
		{
			LogVerbose(source.name + " attacks " + target.name + "!");
			if(target == snake)
			{
				Audio.Play("gethit");
			}else if(source == snake)
			{
				Audio.Play("hitenemy");
			}

			// ReceiveDamage returns true when the target died; the killer then takes the target's
			// experience and gold, unless it killed itself.
			if(target.ReceiveDamage(source.strength,true))
			{
				if(source != target)
				{
					source.experience += target.experience;
					source.gold += target.gold;
				}
				// Level-ups are checked only when the snake kills something other than itself. The
				// kill message is shown only if the kill gave experience or gold.
				if(source == snake)
				{
					if(target != snake)
					{
						if(target.experience > 0 || target.gold > 0)
						{
							Message("Killed "+target.name+"! [n] +"+target.experience+" EXP, +"+target.gold+" GOLD");
						}
						CheckLevelUp();
					}
				}

				// The game is won when an entity named The Slime King dies from any attacker.
				if(target.name == "The Slime King")
				{
					WinGame();
				}
			}else if(source == snake && target == snake)
			{
				// A self-hit that does not kill stops the snake for half a second.
				movementFreeze = 0.5f;
			}
		}

		/// <summary>
		/// Adds one tail segment on the tile of the last segment, or of the head if the tail is
		/// empty, stacked there until MoveSnake unfolds it. Bumping it runs hitself() then block(),
		/// so running into the tail hurts the snake and cancels the step.
		/// </summary>
		private static void Grow()
		{
			string[] onBump = {"hitself()","block()"};
			Entity entity = new Entity();
			entity.name = "Snake";
			entity.sprite = CreateSprite("snake_tail");
			entity.sprite.depth = -199;
			entity.sprite.rotation = snake.sprite.rotation;
			int x = snake.x;
			int y = snake.y;

			if(snake.tail.Count > 0)
			{
				Entity lastSegment = snake.tail[snake.tail.Count-1];
				x = lastSegment.x;
				y = lastSegment.y;
			}

			entity.SetPosition(x,y);
			entity.interactScript = onBump;
			snake.tail.Add(entity);
		}

		/// <summary>
		/// Removes the entity from the current map's list only.
		/// </summary>
		public static void RegisterDeath(Entity entity)
		{
			map.entities.Remove(entity);
		}

		/// <summary>
		/// Snaps the camera to the target Update eases toward: the head sprite's position minus
		/// half the default screen size and half a sprite.
		/// </summary>
		private static void CenterCamera()
		{
			VBXSE.SpriteEngine.cameraOffsetX = snake.sprite.position.X-VBXSE.SpriteEngine.DEFAULT_WIDTH/2-Main.SPRITE_WIDTH/2;
			VBXSE.SpriteEngine.cameraOffsetY = snake.sprite.position.Y-VBXSE.SpriteEngine.DEFAULT_HEIGHT/2-Main.SPRITE_HEIGHT/2;
		}

		/// <summary>
		/// Respawns the player. Every loaded map is destroyed and the spawn map is reloaded as the
		/// centre, which refills all nine grid slots. The head and every segment are then placed on
		/// the spawn tile facing the spawn direction. updateInterrupt stops Update for this frame
		/// because the entity list it was walking has been replaced.
		/// </summary>
		public static void PlayerDies()
		{
			updateInterrupt = true;
			for(int y = 0; y<3; y++)
			{
				for(int x = 0; x<3; x++)
				{
					if(neighboringMaps[x,y] != null)
					{
						neighboringMaps[x,y].Destroy();
					}
				}
			}
			LoadMap(spawnMap,1,1);
			PlayMapMusic();
			snake.SetPosition(spawnX, spawnY);
			snake.direction = spawnDirection;
			float rotation = Convert.ToSingle((int)spawnDirection * 0.5f * Math.PI);
			snake.sprite.rotation = rotation;
			for(int count = 0; count < snake.tail.Count; count++)
			{
				Entity segment = snake.tail[count];
				segment.SetPosition(spawnX,spawnY);
				segment.direction = spawnDirection;
				segment.sprite.rotation = rotation;
			}
			snake.health = snake.maxHealth;
			// Removes the rounded-down half, so the snake keeps the larger half: 7 gold becomes 4,
			// and 10 experience becomes 5.
			snake.gold -= Convert.ToInt32(Math.Floor(snake.gold/2.0f));
			snake.experience -= Convert.ToInt32(Math.Floor(snake.experience/2.0f));
			Message("You have died! (And lost half your EXP and GOLD)");
			Audio.Play("death");
		}

		#region Experience
		/// <summary>
		/// Handles at most one level per call. The threshold is subtracted with leftover experience
		/// kept, and the next threshold is scaled by 1.3 and floored: 30, 39, 50, 65. Each level
		/// adds an upgrade point and a tail segment.
		/// </summary>
		private static void CheckLevelUp()
		{
			if(snake.experience >= nextExperience)
			{
				Audio.Play("levelup");
				Message("Level up!");
				snake.experience -= nextExperience;
				nextExperience = Convert.ToInt32(Math.Floor(nextExperience * 1.3f));
				level += 1;
				upgradePoints += 1;
				Grow();
			}
		}
		#endregion

		#region Message

		/// <summary>
		/// Shows text in the two-line box for 3 seconds, replacing any current message. The text is
		/// upper-cased and word-wrapped by measured width.
		/// </summary>
		private static void Message(string message)
		{
			message = message.ToUpper();

			for(int count = 0; count < textMessages.Length; count++)
			{
				textMessages[count].text = "";
			}

			List<string> strings = new List<string>();
			string buildingString = "";
			bool loop = true;
			string[] words = message.Split(' ');
			int wordPos = 0;
			int lineCount = 1;
			while(loop)
			{
				if(wordPos == words.Length)
				{
					loop = false;
					// At the end, the unfinished line is appended to its line slot if that slot
					// exists.
					if(lineCount <= textMessages.Length) textMessages[lineCount-1].text += buildingString;
				}else
				{
					int length = Convert.ToInt32(VBXSE.SpriteEngine.spriteFont.MeasureString(buildingString + " " + words[wordPos]).X);
					// Lines wrap at 580 pixels of measured width or at an "[N]" token; the message
					// is upper-cased first, so "[n]" matches too. The box holds two lines, so words
					// past the second line are left out.
					if(length >= 580 || words[wordPos] == "[N]")
					{
						if(lineCount <= textMessages.Length) textMessages[lineCount-1].text += buildingString;
						buildingString = "";
						if(words[wordPos] != "[N]") buildingString += words[wordPos];
						lineCount++;
					}else
					{
						if(buildingString != "") buildingString += " ";
						buildingString += words[wordPos];
					}
					wordPos++;
				}
			}

			textTimer = 3;
			// One line sits at y 608. If wrapping produced a second line, the first moves up to
			// 592, above the second at 624. Each line is then centred on x = 640.
			textMessages[0].SetY(MESSAGE_SINGLE_Y);
			if(lineCount >= 2) textMessages[0].SetY(MESSAGE_DOUBLE_Y);
			for(int count = 0; count < textMessages.Length; count++)
			{
				textMessages[count].SetX(640-VBXSE.SpriteEngine.spriteFont.MeasureString(textMessages[count].text).X/2);
				textMessages[count].enabled = true;
			}
			textBox.enabled = true;
		}

		#endregion

		private static void WinGame()
		{
			// A freeze of float.MaxValue seconds stops the snake for the rest of the session.
			movementFreeze = float.MaxValue;
			LogVerbose("VICTORY!");
			Message("CONGRATULATIONS! [N] YOU HAVE WON!");
			Audio.Start("grandvictory",false);
			gameWon = true;
		}

		/// <summary>
		/// Writes the active slot. The current file is first moved to the .bak name, and errors
		/// from that move, such as no save existing yet, are ignored. After the new file is
		/// written, the backup is deleted on success or moved back on failure.
		/// </summary>
		private static void Save()
		{
			LogVerbose("Saving!");

			try
			{
				File.Move(saveFile,saveBackup);
			}catch(Exception e)
			{

			}

			try
			{
				using FileStream strm = new FileStream(saveFile, FileMode.Create);
				BinaryWriter wrtr = new BinaryWriter(strm);

				// Layout: 9 header bytes, then the version at offset 9 and the level at offset 13
				// (both Int32), which the title screen's slot list reads directly. Then come ints,
				// the speed as a float, more ints, the spawn map name with a one-byte length, and
				// spawn x, y and direction as single bytes.
				wrtr.Write(new char[] {'S', 'N', 'A', 'K', 'E', 'S', 'A', 'V', 'E'});
				wrtr.Write(VERSION);
				wrtr.Write(level);
				wrtr.Write(snake.maxHealth);
				wrtr.Write(snake.strength);
				wrtr.Write(snake.speed);
				wrtr.Write(snake.experience);
				wrtr.Write(snake.gold);
				wrtr.Write(nextExperience);
				wrtr.Write(upgradePoints);
				wrtr.Write(snake.health);

				byte[] mapFilename = ASCIIEncoding.ASCII.GetBytes(spawnMap);
				// The one-byte length limits the spawn map name to 255 ASCII bytes.
				wrtr.Write((byte)mapFilename.Length);
				wrtr.Write(mapFilename);

				wrtr.Write((byte)spawnX);
				wrtr.Write((byte)spawnY);
				wrtr.Write((byte)spawnDirection);

				wrtr.Close();
				strm.Close();

				if(File.Exists(saveBackup))
				{
					File.Delete(saveBackup);
				}

				LogVerbose("Saved!");
			}catch(Exception ex)
			{
				if(File.Exists(saveBackup))
				{
					File.Delete(saveFile);
					File.Move(saveBackup,saveFile);
				}
			}
		}
		/// <summary>
		/// Reads the active slot into temporaries and applies them only if every field was read; a
		/// wrong header or newer version returns with nothing changed. It then discards the current
		/// snake and builds a new one with the saved stats, grown to the saved level. Head and tail
		/// are placed on the saved spawn tile of the reloaded spawn map, with current health taken
		/// from the save.
		/// </summary>
		private static void Load()
		{
			LogVerbose("Loading!");

			if(File.Exists(saveFile))
			{
				//General
				int levelTemp = 0;
				int maxHealthTemp = 0;
				int strengthTemp = 0;
				float speedTemp = 0;
				int experienceTemp = 0;
				int goldTemp = 0;
				int nextExperienceTemp = 0;
				int upgradePointsTemp = 0;
				int healthTemp = 0;
				string mapTemp = "";

				//Spawn
				int spawnXTemp = 0;
				int spawnYTemp = 0;
				Direction spawnDirectionTemp = Direction.North;

				bool success = false;

				try
				{
					using FileStream strm = new FileStream(saveFile, FileMode.Open);
					BinaryReader rdr = new BinaryReader(strm);

					if(rdr.ReadChar() != 'S') return;
					if(rdr.ReadChar() != 'N') return;
					if(rdr.ReadChar() != 'A') return;
					if(rdr.ReadChar() != 'K') return;
					if(rdr.ReadChar() != 'E') return;
					if(rdr.ReadChar() != 'S') return;
					if(rdr.ReadChar() != 'A') return;
					if(rdr.ReadChar() != 'V') return;
					if(rdr.ReadChar() != 'E') return;
					int saveVersion = rdr.ReadInt32();
					// Older versions are accepted and read with the same layout.
					if(saveVersion > VERSION) return;

					levelTemp = rdr.ReadInt32();
					maxHealthTemp = rdr.ReadInt32();
					strengthTemp = rdr.ReadInt32();
					speedTemp = rdr.ReadSingle();
					experienceTemp = rdr.ReadInt32();
					goldTemp = rdr.ReadInt32();
					nextExperienceTemp = rdr.ReadInt32();
					upgradePointsTemp = rdr.ReadInt32();
					healthTemp = rdr.ReadInt32();

					int mapFilenameLength = rdr.ReadByte();
					mapTemp = ASCIIEncoding.ASCII.GetString(rdr.ReadBytes(mapFilenameLength));

					spawnXTemp = rdr.ReadByte();
					spawnYTemp = rdr.ReadByte();
					spawnDirectionTemp = (Direction)rdr.ReadByte();

					rdr.Close();
					strm.Close();

					success = true;
				}catch(Exception e)
				{
				}

				if(success)
				{
					if(snake != null)
					{
						if(snake.tail != null)
						{
							for(int count = 0; count < snake.tail.Count; count++)
							{
								snake.tail[count].Die();
							}
							snake.tail.Clear();
						}
						// The old head's sprites are erased before InitSnake creates a new head.
						VBXSE.SpriteEngine.EraseGObject(snake.sprite);
						VBXSE.SpriteEngine.EraseGObject(snake.underSprite);
						snake = null;
					}
					InitSnake();
					level = levelTemp;
					snake.maxHealth = maxHealthTemp;
					snake.strength = strengthTemp;
					snake.speed = speedTemp;
					snake.experience = experienceTemp;
					snake.gold = goldTemp;
					nextExperience = nextExperienceTemp;
					upgradePoints = upgradePointsTemp;
					snake.health = healthTemp;
					spawnMap = mapTemp;
					spawnX = spawnXTemp;
					spawnY = spawnYTemp;
					spawnDirection = spawnDirectionTemp;
					for(int count = 0; count < level; count++)
					{
						Grow();
					}
					ClearAllMaps();
					LoadMap(mapTemp,1,1);
					snake.SetPosition(spawnXTemp,spawnYTemp);
					// The tail has exactly level segments, since the new snake was just grown
					// level times.
					for(int count = 0; count < level; count++)
					{
						snake.tail[count].SetPosition(spawnXTemp,spawnYTemp);
					}
					PlayMapMusic();
					LogVerbose("Loaded!");
				}
			}
		}

		/// <summary>
		/// Destroys every loaded map and nulls all nine slots.
		/// </summary>
		private static void ClearAllMaps()
		{
			for(int y = 0; y < 3; y++)
			{
				for(int x = 0; x < 3; x++)
				{
					if(neighboringMaps[x,y] != null)
					{
						neighboringMaps[x,y].Destroy();
					}
					neighboringMaps[x,y] = null;
				}
			}
		}

		#region Load map
		/// <summary>
		/// Reads a map file from the maps folder; returns null when the file is missing and throws
		/// on a bad header or a version above 4. The file has an 8-byte header, a version byte,
		/// nine length-prefixed neighbour names row by row, a music name from version 4 on, two
		/// skipped bytes, 600 tile bytes, then entity bytes row by row. xOffset and yOffset give
		/// the map's grid slot; tiles and entities get them minus one, so the centre is at (0,0).
		/// </summary>
		public static Map LoadMap(string filename, int xOffset, int yOffset)
		{
			string filePath = "maps/" + filename;
			if(!File.Exists(filePath)) return null;
			Map returnMap = new Map();
			returnMap.filename = filename;
			FileStream strm = new FileStream(filePath, FileMode.Open);
			BinaryReader rdr = new BinaryReader(strm);
			bool loadvalid = true;

			if(rdr.ReadByte() != 'S') loadvalid = false;
			if(rdr.ReadByte() != 'N') loadvalid = false;
			if(rdr.ReadByte() != 'A') loadvalid = false;
			if(rdr.ReadByte() != 'K') loadvalid = false;
			if(rdr.ReadByte() != 'E') loadvalid = false;
			if(rdr.ReadByte() != 'R') loadvalid = false;
			if(rdr.ReadByte() != 'P') loadvalid = false;
			if(rdr.ReadByte() != 'G') loadvalid = false;
			if(!loadvalid) throw new Exception("Invalid header");

			int version = rdr.ReadByte();
			if(version > 4) throw new Exception("Incompatible version.");

			#region Neighbors
			for(int y = 0; y < 3; y++)
			{
				for(int x = 0; x < 3; x++)
				{
					int stringLen = rdr.ReadByte();
					string neighborFile = ASCIIEncoding.ASCII.GetString(rdr.ReadBytes(stringLen));
					returnMap.neighbors[x,y] = neighborFile;
				}
			}
			if(version > 3)
			{
				int stringLen = rdr.ReadByte();
				returnMap.music = ASCIIEncoding.ASCII.GetString(rdr.ReadBytes(stringLen));
			}
			#endregion

			//To fix further misalignment issues
			rdr.ReadByte();
			rdr.ReadByte();

			#region Tiles
			for(int y = 0; y < Main.MAP_HEIGHT; y++)
			{
				for(int x = 0; x < Main.MAP_WIDTH; x++)
				{
					byte tileid = rdr.ReadByte();
					returnMap.tiles[x,y] = new Tile((Tile.TilePresets)tileid,x,y,xOffset-1,yOffset-1);
				}
			}
			#endregion

			#region Entities
			for(int y = 0; y < Main.MAP_HEIGHT; y++)
			{
				for(int x = 0; x < Main.MAP_WIDTH; x++)
				{
					byte entityid = rdr.ReadByte();
					if(entityid != 0)
					{
						Entity targetEntity = new Entity((Entity.EntityPresets)entityid,x,y,xOffset-1,yOffset-1);

						// Two presets carry extra data right after their id byte, so the entity
						// section is not always 600 bytes. A MoneyGate is followed by an Int32
						// kept as parameterInt, and a MessageTrigger by a length-prefixed string
						// kept as parameterString; ApplyMacros later inserts both into scripts.
						switch((Entity.EntityPresets)entityid)
						{
							case Entity.EntityPresets.MoneyGate:
							{
								targetEntity.parameterInt = rdr.ReadInt32();
							}
							break;

							case Entity.EntityPresets.MessageTrigger:
							{
								int stringLen = rdr.ReadByte();
								targetEntity.parameterString = ASCIIEncoding.ASCII.GetString(rdr.ReadBytes(stringLen));
							}
							break;
						}

						returnMap.entities.Add(targetEntity);
					}
				}
			}
			#endregion

			rdr.Close();
			strm.Close();

			#region Read neighbor maps
			// Only a centre load sets the current map and loads its ring. Ring loads use other
			// offsets, so recursion stops after one level, and an empty neighbour name leaves that
			// slot null.
			if(xOffset == 1 && yOffset == 1)
			{
				map = returnMap;
				neighboringMaps[xOffset,yOffset] = returnMap;
				for(int y = 0; y < 3; y++)
				{
					for(int x = 0; x < 3; x++)
					{
						if(x != 1 || y != 1)
						{
							if(returnMap.neighbors[x,y] == "")
							{
								neighboringMaps[x,y] = null;
							}else
							{
								neighboringMaps[x,y] = LoadMap(returnMap.neighbors[x,y],x,y);
							}
						}
					}
				}
			}
			#endregion

			return returnMap;
		}
		#endregion

		/// <summary>
		/// Shifts the grid one map in the given direction. Moving east (relativeX 1): column 0 is
		/// destroyed and each remaining map is relocated to x - 2, so the old [2,1] becomes the
		/// centre at (0,0). The array is rebuilt with newMaps[x,y] = old[x+1,y], and the emptied
		/// column 2 is loaded from the new centre's neighbour names. The method ends with an
		/// autosave and a music check.
		/// </summary>
		private static void SwitchMap(int relativeX, int relativeY)
		{
			//Unload the opposite end
			if(relativeX == 1)
			{
				for(int y = 0; y < 3; y++)
				{
					if(neighboringMaps[0,y] != null)
					{
						neighboringMaps[0,y].Destroy();
						neighboringMaps[0,y] = null;
					}
				}
			}else if(relativeX == -1)
			{
				for(int y = 0; y < 3; y++)
				{
					if(neighboringMaps[2,y] != null)
					{
						neighboringMaps[2,y].Destroy();
						neighboringMaps[2,y] = null;
					}
				}
			}else if(relativeY == 1)
			{
				for(int x = 0; x < 3; x++)
				{
					if(neighboringMaps[x,0] != null)
					{
						neighboringMaps[x,0].Destroy();
						neighboringMaps[x,0] = null;
					}
				}
			}else if(relativeY == -1)
			{
				for(int x = 0; x < 3; x++)
				{
					if(neighboringMaps[x,2] != null)
					{
						neighboringMaps[x,2].Destroy();
						neighboringMaps[x,2] = null;
					}
				}
			}

			//Move remaining ones
			for(int y = 0; y < 3; y++)
			{
				for(int x = 0; x < 3; x++)
				{
					Map checkedMap = neighboringMaps[x,y];
					if(checkedMap != null)
					{
						// Relocate receives each map's new position relative to the new centre.
						checkedMap.Relocate(x-relativeX-1,y-relativeY-1);
					}
				}
			}

			//Remap array
			Map[,] newMaps = new Map[3,3];
			for(int y = 0; y < 3; y++)
			{
				for(int x = 0; x < 3; x++)
				{
					bool copy = true;
					if(y==0 && relativeY == -1) copy = false;
					if(y==2 && relativeY == 1) copy = false;
					if(x==0 && relativeX == -1) copy = false;
					if(x==2 && relativeX == 1) copy = false;
					if(copy)
					{
						newMaps[x,y] = neighboringMaps[x+relativeX,y+relativeY];
					}
				}
			}
			neighboringMaps = newMaps;
			// If there is no map in that direction, the centre becomes null and no neighbours are
			// loaded.
			map = neighboringMaps[1,1];

			//Load new maps if applicable
			for(int y = 0; y < 3; y++)
			{
				for(int x = 0; x < 3; x++)
				{
					if(neighboringMaps[x,y] == null)
					{
						if(map != null)
						{
							if(map.neighbors[x,y] != "")
							{
								neighboringMaps[x,y] = LoadMap(map.neighbors[x,y],x,y);
							}
						}
					}
				}
			}
			Save();
			PlayMapMusic();
		}

		/// <summary>
		/// Restarts music only when the track name changes, so crossing between maps with the same
		/// music does not restart it.
		/// </summary>
		private static void PlayMapMusic()
		{
			if(map != null && map.music != currentMusic)
			{
				Audio.Start(map.music,true);
				currentMusic = map.music;
			}
		}

		/// <summary>
		/// Creates an engine sprite and applies position, depth and rotation in one call.
		/// </summary>
		static Sprite CreateSprite(string spriteName, int x = 0, int y = 0, float depth = 0, float rotation = 0)
		{
			Sprite mySprite = VBXSE.SpriteEngine.CreateSprite(spriteName);
			mySprite.SetPosition(x,y);
			mySprite.depth = depth;
			mySprite.rotation = rotation;

			return mySprite;
		}

		/// <summary>
		/// Writes to the engine log only in debug mode.
		/// </summary>
		public static void LogVerbose(string message)
		{
			if(DEBUGMODE)
			{
				VBXSE.SpriteEngine.Log(message);
			}
		}

		#region Title screen
		/// <summary>
		/// Builds the three-frame logo at y 168, the pointer and the NEW GAME and CONTINUE options,
		/// keeping the pointer and options hidden until the menu is ready. CONTINUE is preselected
		/// when any of the three slot files exists.
		/// </summary>
		private static void TitleScreenInit()
		{
			string[] spriteNames = {"title0","title1","title2"};
			titleScreenSprite = VBXSE.SpriteEngine.CreateMultiSprite(spriteNames,0,(int)LOGO_OFFSET);
			titleScreenSprite.depth = -50000;
			Audio.Start("startofalegend",true);
			titleScreenPointer = VBXSE.SpriteEngine.CreateSprite("pointer");
			titleScreenPointer.depth = -52000;
			titleScreenPointer.enabled = false;
			titleScreenFirstOptionY = TITLE_OPTIONS_CENTER - TITLE_OPTIONS_SPACING/2;
			for(int count = 0; count < 2; count++)
			{
				string message = "NEW GAME";
				if(count == 1) message = "CONTINUE";
				GText titleScreenOption = VBXSE.SpriteEngine.CreateGText(message,0,titleScreenFirstOptionY+TITLE_OPTIONS_SPACING*count);
				titleScreenOption.scale = 2;
				titleScreenOption.depth = -51000;
				// X is 640 minus the measured width of the unscaled text.
				titleScreenOption.SetX(640-VBXSE.SpriteEngine.spriteFont.MeasureString(titleScreenOption.text).X);
				titleScreenOption.enabled = false;
				titleScreenOptions.Add(titleScreenOption);
			}

			if(File.Exists("save1.dat")) titleScreenCurrentChoice = 1;
			if(File.Exists("save2.dat")) titleScreenCurrentChoice = 1;
			if(File.Exists("save3.dat")) titleScreenCurrentChoice = 1;
		}

		/// <summary>
		/// Animates the title. The logo switches to frame 1 at 0.75 s and frame 2 at 1.0 s, and
		/// between 1.5 and 2.5 s it slides from y 168 to 0 (at 2.0 s it is at 84). After 3 s the
		/// options and pointer are enabled every frame, which also reveals the slot options that
		/// TitleScreenConfirm creates hidden.
		/// </summary>
		private static void TitleScreenUpdate(float milliseconds)
		{
			float seconds = milliseconds / 1000.0f;
			titleScreenTimer += seconds;
			if(titleScreenTimer > 0.75f)
			titleScreenSprite.currentImage = 1;
			if(titleScreenTimer > 1.0f)
			titleScreenSprite.currentImage = 2;

			float logoTimer = titleScreenTimer-1.5f;
			if(logoTimer < 0) logoTimer = 0;
			if(logoTimer > 1.0f) logoTimer = 1.0f;
			titleScreenSprite.SetY(LOGO_OFFSET-logoTimer*LOGO_OFFSET);

			if(titleScreenTimer > TITLE_READY)
			{
				for(int count = 0; count < titleScreenOptions.Count; count++)
				{
					titleScreenOptions[count].enabled = true;
				}
				titleScreenPointer.enabled = true;
			}

			//Update pointer
			int pointerX = 28*14;
			if(titleScreenMode != TitleScreenMode.Selecting)
			pointerX = 300;
			titleScreenPointer.SetPosition(pointerX,titleScreenFirstOptionY+(titleScreenCurrentChoice*TITLE_OPTIONS_SPACING));
		}

		/// <summary>
		/// Removes the title objects; clearing onTitleScreen switches Update and HandleInput to
		/// gameplay.
		/// </summary>
		private static void TitleScreenDestroy()
		{
			for(int count = 0; count < titleScreenOptions.Count; count++)
			{
				VBXSE.SpriteEngine.EraseGObject(titleScreenOptions[count]);
			}
			titleScreenOptions.Clear();
			VBXSE.SpriteEngine.EraseGObject(titleScreenSprite);
			VBXSE.SpriteEngine.EraseGObject(titleScreenPointer);
			titleScreenSprite = null;
			titleScreenPointer = null;
			onTitleScreen = false;
		}


		/// <summary>
		/// Ignored until the menu is ready; moves past the first or last option are dropped.
		/// </summary>
		private static void TitleScreenMoveSelect(int direction)
		{
			if(titleScreenTimer < TITLE_READY) return;
			if(titleScreenCurrentChoice+direction < titleScreenOptions.Count && titleScreenCurrentChoice+direction > -1)
			{
				titleScreenCurrentChoice += direction;
				Audio.Play("cursor");
			}
		}

		/// <summary>
		/// Works in two stages. The first press records New Game or Continue and replaces the
		/// options with three save slots. The second press selects that slot's files, starts the
		/// game, and for Continue loads the slot. New Game leaves an existing save in place until
		/// the first Save overwrites it.
		/// </summary>
		private static void TitleScreenConfirm()
		{
			if(titleScreenTimer < TITLE_READY) return;

			if(titleScreenMode == TitleScreenMode.Selecting)
			{
				if(titleScreenCurrentChoice == 0) titleScreenMode = TitleScreenMode.NewGame;
				else titleScreenMode = TitleScreenMode.Continue;
				Audio.Play("select");

				//Regen options
				for(int count = 0; count < titleScreenOptions.Count; count++)
				{
					VBXSE.SpriteEngine.EraseGObject(titleScreenOptions[count]);
				}
				titleScreenOptions.Clear();

				// Slots are drawn at y 420, 496 and 572.
				titleScreenFirstOptionY = 420;
				for(int count = 0; count < 3; count++)
				{
					string fileName = "FILE "+(count+1)+": ";
					string saveFile = "save"+(count+1)+".dat";
					if(!File.Exists(saveFile)) fileName += "EMPTY";
					else
					{
						try
						{
							using FileStream strm = new FileStream(saveFile, FileMode.Open);
							BinaryReader rdr = new BinaryReader(strm);

							// Reads the version at offset 9 and the level at offset 13, matching
							// the layout Save writes.
							strm.Seek(9,SeekOrigin.Begin);
							int versionCheck = rdr.ReadInt32();
							if(versionCheck > VERSION)
							{
								fileName += "<INCOMPATIBLE VERSION>";
							}else
							{
								strm.Seek(13,SeekOrigin.Begin);
								int reached = rdr.ReadInt32();
								fileName += "LEVEL "+reached;
							}

							rdr.Close();
							strm.Close();
						}catch(Exception e)
						{
							fileName += "<READ ERROR>";
						}
					}

					GText titleScreenOption = VBXSE.SpriteEngine.CreateGText(fileName,0,titleScreenFirstOptionY+TITLE_OPTIONS_SPACING*count);
					titleScreenOption.scale = 2;
					titleScreenOption.depth = -51000;
					titleScreenOption.SetX(640-VBXSE.SpriteEngine.spriteFont.MeasureString(titleScreenOption.text).X);
					titleScreenOption.enabled = false;
					titleScreenOptions.Add(titleScreenOption);
				}

				titleScreenCurrentChoice = 0;
			}else
			{
				Audio.Play("select");
				saveFile = "save"+(titleScreenCurrentChoice+1)+".dat";
				saveBackup = "save"+(titleScreenCurrentChoice+1)+".bak";
				StartGame();
				if(titleScreenMode == TitleScreenMode.Continue) Load();
				TitleScreenDestroy();
			}
		}
		#endregion
	}
}

/*
 * Runs a tile-map editor inside the game loop over a 30 by 20 grid with two layers per cell: a
 * ground layer and an entity layer. Each Update reads the mouse and keyboard, steps the selected
 * tile type with the scroll wheel and paints or erases the cell under the cursor.
 * CreateThingSprite keeps the sprite grids in step with the type grids, and entity cells also
 * carry an int and a string parameter. A 3 by 3 grid of neighbor file names links this map to
 * adjacent maps, and Alt with a numpad key moves to one of them. Text prompts are modal:
 * StartEnteringText records a reason, Update gathers keystrokes, and FinishEnteringText applies
 * the text according to that reason. Save and Load share one binary layout, and ClearMap resets
 * every grid before a map is built or loaded.
 */
using System;
using VBXSE;
using System.IO;
using System.Text;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Graphics;

namespace LevelEditor
{
    /// <summary>
    /// This is the main type for your game
    /// </summary>
    public class Game1 : Microsoft.Xna.Framework.Game
    {
		/// <summary>
		/// Screen pixels between the left window edge and map column 0; GetCoords subtracts it
		/// before dividing by the sprite width.
		/// </summary>
		const int OFFSET_X = 128;
		const int OFFSET_Y = 0;
		const int SPRITE_WIDTH = 32;
		const int SPRITE_HEIGHT = 32;
		const int MAP_WIDTH = 30;
		const int MAP_HEIGHT = 20;
		/// <summary>
		/// Written after the header by Save; Load rejects files with a higher version, or with a
		/// version below 2.
		/// </summary>
		const byte MAP_FILE_VERSION = 4;
		
        /// <summary>
        /// The numeric value of each member is the index of its sprite in SpriteNames and the byte
        /// stored in map files, so inserting or reordering members changes how saved maps are read
        /// and drawn.
        /// </summary>
        public enum TileType
        {
            None,
            Custom,
            Wall,
            Slime,
            Grass,
            Path,
            Tree,
            Spawn,
            UpgradeHealth,
            UpgradeStrength,
            Sea,
            MoneyGate,
            MessageTrigger,
            HealingCircle,
            GrayPath,
            InnSign,
            UpgradeSpeed,
			Softwall,
			NPC,
			StaticSlime,
			Nothing,
			Furniture,
			RedSlime,
			BlueSlime,
			BlackSlime,
			Coin,
        }

        /// <summary>
        /// Grid cell address; it may hold out-of-range values, so callers check GetValid before
        /// indexing the map arrays.
        /// </summary>
        public struct Coords
        {
            public int x; public int y;

            public Coords(int x, int y)
            {
                this.x = x; this.y = y;
            }

            /// <summary>
            /// True only when the cell lies inside the 30 by 20 grid, which makes it safe to use as
            /// an index into every per-cell array.
            /// </summary>
            public bool GetValid()
            {
                if (x < 0) return false;
                if (y < 0) return false;
                if (x >= MAP_WIDTH) return false;
                if (y >= MAP_HEIGHT) return false;
                return true;
            }
        }

		/// <summary>
		/// Must stay in the same order and have the same length as TileType, because both the
		/// scroll selection and CreateThingSprite index this array with the enum value.
		/// </summary>
		public string[] SpriteNames = { "none", "custom", "wall", "slime", "grass", "path", "tree", "spawn", "upgrade_health", "upgrade_strength", "sea", "moneygate", "message", "healingcircle", "graypath", "innsign", "upgrade_speed", "softwall", "npc", "slime_static", "nothing", "furniture", "redslime", "blueslime", "blackslime", "coin" };
		/// <summary>
		/// These types go to the ground layer and every other type goes to the entity layer.
		/// </summary>
		public TileType[] underTiles = { TileType.Grass, TileType.Path, TileType.GrayPath };
		
		/// <summary>
		/// Tile type the wheel has selected; painting places this type in the ground layer or the
		/// entity layer.
		/// </summary>
		TileType chosenTile = TileType.None;
		TileType[,] mapEntities = new TileType[MAP_WIDTH, MAP_HEIGHT];
		TileType[,] mapTiles = new TileType[MAP_WIDTH, MAP_HEIGHT];
		Sprite[,] entitySprites = new Sprite[MAP_WIDTH, MAP_HEIGHT];
		Sprite[,] tileSprites = new Sprite[MAP_WIDTH, MAP_HEIGHT];
		/// <summary>
		/// Only MoneyGate entities have their int parameter saved, and only MessageTrigger entities
		/// have their string parameter saved; the parameters of other entity cells are kept in
		/// memory but not written.
		/// </summary>
		int[,] mapParametersInt = new int[MAP_WIDTH, MAP_HEIGHT];
		string[,] mapParametersString = new string[MAP_WIDTH, MAP_HEIGHT];
		
		Sprite cursor = null;
		Sprite chosenTileSprite = null;
		GText locationText = null;
		GText parameterGText = null;
		
		public string fileName = "";
		
		const string CHANGE_NEIGHBOR_TEXT = "ChangeNeighbor";
		public string music = "";
		/// <summary>
		/// Indexed [column, row]; slot [1, 1] is the current map itself and the other eight slots
		/// name the adjacent map files. Entries are null until ClearMap sets them to "".
		/// </summary>
		string[,] neighboringMaps = new string[3, 3];
		/// <summary>
		/// One indicator per neighbor slot, showing green when that slot has a name.
		/// </summary>
		Sprite[,] mapLinkIndicators = new Sprite[3, 3];
		
		/// <summary>
		/// While true, the keyboard goes to the text prompt instead of to the editor hotkeys.
		/// </summary>
		bool enteringText = false;
        string enteredText = "";
        GText textPrompt = null;
        GText textEntering = null;
        Sprite textInterface = null;
		/// <summary>
		/// Tells FinishEnteringText what to do with the text: "Loading", "Parameter", "Music", or
		/// CHANGE_NEIGHBOR_TEXT followed by a column digit and a row digit from 1 to 3.
		/// </summary>
		string reasonEnteringText = "";
		
		/// <summary>
		/// Applied to every entity cell painted from now on, until the next parameter prompt
		/// changes it.
		/// </summary>
		string parameterText = "";
		int parameterInt = 0;
		

        MouseState newMouseState = Mouse.GetState();
        MouseState oldMouseState = Mouse.GetState();
		/// <summary>
		/// Last scroll total seen; Update compares the current total with it to detect one wheel
		/// step per frame.
		/// </summary>
		int scrollWheelValue = 0;

        KeyboardState newKeyboardState = Keyboard.GetState();
        KeyboardState oldKeyboardState = Keyboard.GetState();

        public Game1()
        {
            // Content is looked up beside the executable instead of relative to the working
            // directory.
            Content.RootDirectory = AppDomain.CurrentDomain.BaseDirectory + "/Content";
            SpriteEngine.Initialize(this, 1280, 720);

        }

        protected override void Initialize()
        {
            base.Initialize();
        }

        protected override void LoadContent()
        {
            SpriteEngine.LoadContent();

            cursor = SpriteEngine.CreateSprite("cursor");
            cursor.depth = -200f;
			
			Sprite interfaceSprite = SpriteEngine.CreateSprite("interface");
			interfaceSprite.SetPosition(0, 0);
			interfaceSprite.depth = -100f;
			
			chosenTileSprite = SpriteEngine.CreateMultiSprite(SpriteNames, 32, 48, 2f);
			chosenTileSprite.depth = -150f;
			
			locationText = SpriteEngine.CreateGText("(0, 0)", 32, OFFSET_X);
			parameterGText = SpriteEngine.CreateGText("Ps: \nPi: 0", 0, 168);
			
			for (int y = 0; y < 3; y++)
			{
				for (int x = 0; x < 3; x++)
				{
					Sprite s = SpriteEngine.CreateMultiSprite(new string[] { "block_red", "block_green" }, 40 + (x * 16), 250 + (y * 16), 1f);
					s.depth = -200f;
					mapLinkIndicators[x, y] = s;
				}
			}

			textInterface = SpriteEngine.CreateSprite("textinterface", Vector2.Zero, 1f);
            textInterface.depth = -50f;
            textInterface.enabled = false;

            textEntering = SpriteEngine.CreateGText("", 496, 375);
            textEntering.enabled = false;
			
			textPrompt = SpriteEngine.CreateGText("", 480, 280);
            textPrompt.enabled = false;
			
			// Must run before anything else reads the map: it sets every neighbor name to "", and
			// Update's indicator check and Save's ASCII encoding both depend on that, since
			// encoding a null string throws.
			ClearMap();
			
			// fileName can be set from the first command-line argument before the game runs, so it
			// is already known here.
			if (fileName == "") //No file passed in args, default map.
			{
				SpriteEngine.Log("Creating new map.");
				fileName = "map.srm";
				// A new map lists its own file name in the center neighbor slot.
				neighboringMaps[1, 1] = "map.srm";
			}
			else 
			{
				Load(fileName);
			}
        }

        protected override void UnloadContent()
        {
           
        }

        protected override void Update(GameTime gameTime)
        {
            oldMouseState = newMouseState;
            newMouseState = Mouse.GetState();
			
            oldKeyboardState = newKeyboardState;
            newKeyboardState = Keyboard.GetState();

            cursor.SetPosition(newMouseState.X, newMouseState.Y);
			
			for (int y = 0; y < 3; y++)
			{
				for (int x = 0; x < 3; x++)
				{
					// Image 0 is block_red and image 1 is block_green, in the order given to
					// CreateMultiSprite.
					int image = 0;
					if (neighboringMaps[x, y] != "") { image = 1; }
					mapLinkIndicators[x, y].currentImage = image;
				}
			}
			
			//tiletype setting
			int step = 0;
			int newScroll = newMouseState.ScrollWheelValue;
			int diff = newScroll - scrollWheelValue; 
			scrollWheelValue = newScroll;
			if (diff > 0) { step = 1; }
			if (diff < 0) { step = -1; }
			int chosenIndex = (int)chosenTile;
			chosenIndex += step;
			// The selection wraps at both ends: with Coin at index 25 and 26 names, scrolling up
			// gives 26, which wraps to 0 (None); scrolling down from None gives 25.
			if (chosenIndex > SpriteNames.Length - 1) { chosenIndex = 0; }
			if (chosenIndex < 0) { chosenIndex = SpriteNames.Length - 1; }
			chosenTile = (TileType)chosenIndex;
			
			chosenTileSprite.currentImage = (int)chosenTile;
			
			Coords c = GetCoords();
			
			// Shows the computed cell even when it lies outside the grid, for example a negative
			// row.
			locationText.text = "(" + c.x + ", " + c.y + ")";
			
            // Uses the held button state instead of Clicked, so dragging with the button down
            // paints every cell the cursor passes over.
            if (newMouseState.LeftButton == ButtonState.Pressed) { DrawTile(c); }
            else if (newMouseState.RightButton == ButtonState.Pressed)
            {
                if (c.GetValid())
                {
                    mapEntities[c.x, c.y] = TileType.None;
                    CreateThingSprite(TileType.None, c.x, c.y);
                    mapParametersInt[c.x, c.y] = 0;
                    mapParametersString[c.x, c.y] = "";
                }
            }
			
			if (!enteringText)
			{
				if (newKeyboardState.IsKeyDown(Keys.LeftControl) || newKeyboardState.IsKeyDown(Keys.RightControl))
				{
					// Ctrl with a numpad key opens a prompt to name a neighbor. The suffix is the
					// column and then the row, each from 1 to 3, so NumPad9 gives "31", which is
					// slot [2, 0]. NumPad5 is not mapped because the center slot is this map.
					string reason = CHANGE_NEIGHBOR_TEXT;
					if (KeyPressed(Keys.NumPad7)) { reason += "11"; }
					else if (KeyPressed(Keys.NumPad8)) { reason += "21"; }
					else if (KeyPressed(Keys.NumPad9)) { reason += "31"; }
					else if (KeyPressed(Keys.NumPad4)) { reason += "12"; }
					else if (KeyPressed(Keys.NumPad6)) { reason += "32"; }
					else if (KeyPressed(Keys.NumPad1)) { reason += "13"; }
					else if (KeyPressed(Keys.NumPad2)) { reason += "23"; }
					else if (KeyPressed(Keys.NumPad3)) { reason += "33"; }
					
					// The reason is longer than the bare prefix only when one of the numpad keys
					// added a suffix.
					if (reason.Length > CHANGE_NEIGHBOR_TEXT.Length)
					{
						StartEnteringText(reason, "Set map " + reason.Substring(CHANGE_NEIGHBOR_TEXT.Length) +" to:");
					}
				}
				else if (newKeyboardState.IsKeyDown(Keys.LeftAlt) || newKeyboardState.IsKeyDown(Keys.RightAlt))
				{
					// Alt with a numpad key moves to the neighbor in that direction; (-1, -1)
					// means no key was pressed.
					Coords changeNeighbor = new Coords(-1, -1);
					if (KeyPressed(Keys.NumPad7)) { changeNeighbor = new Coords(0, 0); }
					else if (KeyPressed(Keys.NumPad8)) { changeNeighbor = new Coords(1, 0); }
					else if (KeyPressed(Keys.NumPad9)) { changeNeighbor = new Coords(2, 0); }
					else if (KeyPressed(Keys.NumPad4)) { changeNeighbor = new Coords(0, 1); }
					else if (KeyPressed(Keys.NumPad6)) { changeNeighbor = new Coords(2, 1); }
					else if (KeyPressed(Keys.NumPad1)) { changeNeighbor = new Coords(0, 2); }
					else if (KeyPressed(Keys.NumPad2)) { changeNeighbor = new Coords(1, 2); }
					else if (KeyPressed(Keys.NumPad3)) { changeNeighbor = new Coords(2, 2); }
					
					if (changeNeighbor.x != -1 && changeNeighbor.y != -1)
					{
						string name = neighboringMaps[changeNeighbor.x, changeNeighbor.y];
						
						if (name == "")
						{
							SpriteEngine.Log("Neighbor not set.");
						}
						else
						{
							if (File.Exists(name) != true)
							{
								SpriteEngine.Log("File '" + name + "' does not seem to exist. Creating new.");
								// The map is cleared without loading, so the missing file becomes
								// a new blank map.
								ClearMap(true);
								// Mirroring the slot gives the new map a link back to the old one.
								// Moving right from slot [2, 1] gives [0, 1], which receives the
								// old file name with any path before the last backslash removed.
								int xx = 2 - changeNeighbor.x;
								int yy = 2 - changeNeighbor.y;
								neighboringMaps[xx, yy] = fileName.Substring(fileName.LastIndexOf("\\") + 1);
								fileName = name;
							}
							else
							{
								ClearMap(true);
								Load(name);
							}
						}
					}
				}
				
				// Hotkeys fire once per key press because KeyPressed detects only the frame in
				// which the key goes down.
				if (KeyPressed(Keys.S)) { Save(); }
				if (KeyPressed(Keys.L))
				{
					StartEnteringText("Loading", "Enter map file to load:");
				}
				if (KeyPressed(Keys.P))
				{
					StartEnteringText("Parameter", "Enter parameter:");
				}
				
				// Paints the selected type into every cell through DrawTile, so an entity type
				// also copies the current parameters into every cell.
				if (KeyPressed(Keys.H))
				{
					for (int y = 0; y < MAP_HEIGHT; y++)
					{
						for (int x = 0; x < MAP_WIDTH; x++)
						{
							DrawTile(new Coords(x, y));
						}
					}
					SpriteEngine.Log("Filled area!");
				}
				if (KeyPressed(Keys.M))
				{
					StartEnteringText("Music", "Enter music:");
				}
				if (KeyPressed(Keys.F)) { SpriteEngine.ToggleFullscreen(); }
			}
			else
			{
				bool shifting = newKeyboardState.IsKeyDown(Keys.LeftShift) || newKeyboardState.IsKeyDown(Keys.RightShift);
				
				// The else-if chain adds at most one character per frame, even when several keys
				// go down together.
				if (KeyPressed(Keys.A)) { enteredText += "a"; }
				else if (KeyPressed(Keys.B)) { enteredText += "b"; }
				else if (KeyPressed(Keys.C)) { enteredText += "c"; }
				else if (KeyPressed(Keys.D)) { enteredText += "d"; }
				else if (KeyPressed(Keys.E)) { enteredText += "e"; }
				else if (KeyPressed(Keys.F)) { enteredText += "f"; }
				else if (KeyPressed(Keys.G)) { enteredText += "g"; }
				else if (KeyPressed(Keys.H)) { enteredText += "h"; }
				else if (KeyPressed(Keys.I)) { enteredText += "i"; }
				else if (KeyPressed(Keys.J)) { enteredText += "j"; }
				else if (KeyPressed(Keys.K)) { enteredText += "k"; }
				else if (KeyPressed(Keys.L)) { enteredText += "l"; }
				else if (KeyPressed(Keys.M)) { enteredText += "m"; }
				else if (KeyPressed(Keys.N)) { enteredText += "n"; }
				else if (KeyPressed(Keys.O)) { enteredText += "o"; }
				else if (KeyPressed(Keys.P)) { enteredText += "p"; }
				else if (KeyPressed(Keys.Q)) { enteredText += "q"; }
				else if (KeyPressed(Keys.R)) { enteredText += "r"; }
				else if (KeyPressed(Keys.S)) { enteredText += "s"; }
				else if (KeyPressed(Keys.T)) { enteredText += "t"; }
				else if (KeyPressed(Keys.U)) { enteredText += "u"; }
				else if (KeyPressed(Keys.V)) { enteredText += "v"; }
				else if (KeyPressed(Keys.W)) { enteredText += "w"; }
				else if (KeyPressed(Keys.X)) { enteredText += "x"; }
				else if (KeyPressed(Keys.Y)) { enteredText += "y"; }
				else if (KeyPressed(Keys.Z)) { enteredText += "z"; }
				else if (!shifting && KeyPressed(Keys.D1)) { enteredText += "1"; }
				else if (KeyPressed(Keys.D2)) { enteredText += "2"; }
				else if (KeyPressed(Keys.D3)) { enteredText += "3"; }
				else if (KeyPressed(Keys.D4)) { enteredText += "4"; }
				else if (KeyPressed(Keys.D5)) { enteredText += "5"; }
				else if (KeyPressed(Keys.D6)) { enteredText += "6"; }
				else if (KeyPressed(Keys.D7)) { enteredText += "7"; }
				else if (KeyPressed(Keys.D8)) { enteredText += "8"; }
				else if (KeyPressed(Keys.D9)) { enteredText += "9"; }
				else if (KeyPressed(Keys.D0)) { enteredText += "0"; }
				else if (KeyPressed(Keys.Space)) { enteredText += " "; }
                else if (KeyPressed(Keys.OemPeriod)) { enteredText += "."; }
				else if (shifting && KeyPressed(Keys.D1)) { enteredText += "!"; }
                else if (KeyPressed(Keys.OemQuestion)) { enteredText += "?"; }
				
				else if (KeyPressed(Keys.Enter))
				{
					FinishEnteringText();
				}
				else if (KeyPressed(Keys.Back))
				{
					if (enteredText.Length > 0)
						enteredText = enteredText.Substring(0, enteredText.Length - 1);
				}
				
				// The trailing underscore acts as a caret; it also replaces the "_" that
				// StartEnteringText shows, once the first frame of typing runs.
				textEntering.text = enteredText + "_";
			}

			
            base.Update(gameTime);
        }
		
		/// <summary>
		/// Ground types change only mapTiles. Every other type, None included, replaces the entity
		/// and its parameters. Painting None therefore erases an entity, because CreateThingSprite
		/// then removes its sprite.
		/// </summary>
		void DrawTile(Coords coords)
		{
			if (coords.GetValid())
			{
				if (IsUnderTile(chosenTile))
				{
					mapTiles[coords.x, coords.y] = chosenTile;
				}
				else
				{
					mapEntities[coords.x, coords.y] = chosenTile;
                    mapParametersInt[coords.x, coords.y] = parameterInt;
                    mapParametersString[coords.x, coords.y] = parameterText;
				}
				
				CreateThingSprite(chosenTile, coords.x, coords.y);
			}
		}
		
		/// <summary>
		/// Keeps at most one sprite per layer per cell by erasing the old sprite before storing the
		/// new one. Cell (2, 1) is drawn at pixel (2*32+128, 1*32) = (192, 32).
		/// </summary>
		void CreateThingSprite(TileType type, int x, int y)
		{
			if (type != TileType.None)
			{
				float posX = x * SPRITE_WIDTH + OFFSET_X;
				float posY = y * SPRITE_HEIGHT;
				Sprite s = SpriteEngine.CreateSprite(SpriteNames[(int)type], new Vector2(posX, posY), 1f);

				if (IsUnderTile(type))
				{
					// Ground sprites get a fixed depth that is different from the entity sprites,
					// which keep the engine default, so the two layers are kept at separate draw
					// depths.
					s.depth = 50f;
					if (tileSprites[x, y] != null)
						SpriteEngine.EraseGObject(tileSprites[x, y]);
					tileSprites[x,y] = s;
				}
				else
				{
					if (entitySprites[x, y] != null)
						SpriteEngine.EraseGObject(entitySprites[x, y]);
					entitySprites[x,y] = s;
				}
			}
			else
			{
				if (entitySprites[x, y] != null)
				{
					SpriteEngine.EraseGObject(entitySprites[x, y]);
					entitySprites[x, y] = null;
				}
			}
		}
		
		bool IsUnderTile(TileType type)
		{
			for (int i = 0; i < underTiles.Length; i++)
			{
				if (underTiles[i] == type) { return true; }
			}
			return false;
		}

        /// <summary>
        /// True only on the frame the left button goes from released to pressed.
        /// </summary>
        bool Clicked()
        {
            if (newMouseState.LeftButton == ButtonState.Pressed && oldMouseState.LeftButton == ButtonState.Released)
                return true;
            return false;
        }

        bool KeyPressed(Keys key)
        {
            if (newKeyboardState.IsKeyDown(key) && oldKeyboardState.IsKeyUp(key))
                return true;
            return false;
        }
		
		/// <summary>
		/// Integer division maps pixels to cells: a mouse at (200, 70) gives ((200 - 128) / 32, 70
		/// / 32) = (2, 2).
		/// </summary>
		Coords GetCoords()
		{
			return new Coords { x = (newMouseState.X - OFFSET_X) / SPRITE_WIDTH, y = (newMouseState.Y - OFFSET_Y) / SPRITE_HEIGHT };
		}

        protected override void Draw(GameTime gameTime)
        {
			GraphicsDevice.Clear(Color.Black);

            SpriteEngine.Draw(gameTime);

            base.Draw(gameTime);
        }
		
		/// <summary>
		/// Layout: 8 header characters, the version byte, nine neighbor names row by row (each a
		/// length byte followed by ASCII bytes), the music name in the same form, the width and
		/// height bytes, the ground types one byte per cell row by row, then the entity types row
		/// by row. A MoneyGate entity is followed by a 4-byte int, and a MessageTrigger entity by a
		/// length-prefixed ASCII string. Any error is logged, not thrown.
		/// </summary>
		void Save()
		{
			SpriteEngine.Log("Saving to " + fileName + "...");
			try
			{
				// FileMode.Create replaces any existing file of that name.
				using (FileStream file = new FileStream(fileName, FileMode.Create))
				using (BinaryWriter writer = new BinaryWriter(file))
				{
					// Header
					writer.Write(new char[] { 'S', 'N', 'A', 'K', 'E', 'R', 'P', 'G' });
					writer.Write(MAP_FILE_VERSION);
					
					
					//Write the neighbour map names and their lengths
					for (int y = 0; y < 3; y++)
					{
						for (int x = 0; x < 3; x++)
						{
							byte[] nameBytes = System.Text.Encoding.ASCII.GetBytes(neighboringMaps[x, y]);
							writer.Write((byte)nameBytes.Length);
							writer.Write(nameBytes);
						}
					}
					byte[] musicBytes = System.Text.Encoding.ASCII.GetBytes(music);
					writer.Write((byte)musicBytes.Length);
					writer.Write(musicBytes);
					
					// Map dimensions
					writer.Write((byte)MAP_WIDTH);
					writer.Write((byte)MAP_HEIGHT);
					
					// Tiles
					for (int y = 0; y < MAP_HEIGHT; y++)
					{
						for (int x = 0; x < MAP_WIDTH; x++)
						{
							writer.Write((byte)mapTiles[x, y]);
						}
					}
					
					// Entities
					for (int y = 0; y < MAP_HEIGHT; y++)
					{
						for (int x = 0; x < MAP_WIDTH; x++)
						{
							writer.Write((byte)mapEntities[x, y]);
							
							switch (mapEntities[x, y])
							{
								case TileType.MoneyGate:
									{
										writer.Write(mapParametersInt[x, y]);
										break;
									}
								case TileType.MessageTrigger:
									{
										byte[] stringBytes = System.Text.Encoding.ASCII.GetBytes(mapParametersString[x, y]);
										writer.Write((byte)stringBytes.Length);
										writer.Write(stringBytes);
										break;
									}
							}
						}
					}
					
					writer.Close();
					file.Close();
				}
				
				SpriteEngine.Log("Save successful!");
			}
			catch (Exception e)
			{
				SpriteEngine.Log("Error during saving!: " + e.Message);
			}
		}
		
		/// <summary>
		/// Reads the layout Save writes, filling the type and parameter grids and creating sprites
		/// as it goes. If an error occurs partway, the grids keep whatever was already read, and
		/// fileName changes only after the whole file is read. Callers clear the map first.
		/// </summary>
		void Load(string toLoad)
		{
			SpriteEngine.Log("Loading " + toLoad + "...");
			try
			{
				using (FileStream file = new FileStream(toLoad, FileMode.Open))
				using (BinaryReader reader = new BinaryReader(file))
				{
					// Check Header
					bool headerIsCorrect = true;
					if (reader.ReadByte() != 'S') { headerIsCorrect = false; }
					if (reader.ReadByte() != 'N') { headerIsCorrect = false; }
					if (reader.ReadByte() != 'A') { headerIsCorrect = false; }
					if (reader.ReadByte() != 'K') { headerIsCorrect = false; }
					if (reader.ReadByte() != 'E') { headerIsCorrect = false; }
					if (reader.ReadByte() != 'R') { headerIsCorrect = false; }
					if (reader.ReadByte() != 'P') { headerIsCorrect = false; }
					if (reader.ReadByte() != 'G') { headerIsCorrect = false; }
					// Every header byte is read before this check, so the stream is always past
					// the header when the version is read.
					if (headerIsCorrect == false) { throw new Exception("Invalid header - are you sure this is a Snake RPG level file?"); }
					
					// Check Version
					byte version = reader.ReadByte();
					if (version > MAP_FILE_VERSION) { throw new Exception("Incompatible version; map is too new."); }
					if (version < 2) { throw new Exception("Incompatible version; old map no longer supported."); }
					
					for (int y = 0; y < 3; y++)
					{
						for (int x = 0; x < 3; x++)
						{
							int limit = reader.ReadByte();
							neighboringMaps[x, y] = System.Text.Encoding.ASCII.GetString(reader.ReadBytes(limit));
						}
					}
					
					// Files of version 2 and 3 have no music field and go straight from the
					// neighbor names to the dimensions.
					if (version > 3)
					{
						int limit = reader.ReadByte();
						music = System.Text.Encoding.ASCII.GetString(reader.ReadBytes(limit));
					}
					
					// Map dimensions
					byte mapWidth = reader.ReadByte();
					byte mapHeight = reader.ReadByte();
					
					// Tiles
					for (int y = 0; y < MAP_HEIGHT; y++)
					{
						for (int x = 0; x < MAP_WIDTH; x++)
						{
							TileType tile = (TileType)reader.ReadByte();
							mapTiles[x, y] = tile;
							CreateThingSprite(tile, x, y);
						}
					}
					
					// Entities
					for (int y = 0; y < MAP_HEIGHT; y++)
					{
						for (int x = 0; x < MAP_WIDTH; x++)
						{
							TileType type = (TileType)reader.ReadByte();
							mapEntities[x, y] = type;
							// The extra data after an entity byte depends on its type, exactly as
							// in Save; reading it in any other order would shift every later cell.
							switch (type)
							{
								case TileType.MoneyGate:
									{
										mapParametersInt[x, y] = reader.ReadInt32();
										break;
									}
								case TileType.MessageTrigger:
									{
										int limit = reader.ReadByte();
										mapParametersString[x, y] = System.Text.Encoding.ASCII.GetString(reader.ReadBytes(limit));
										break;
									}
							}
							CreateThingSprite(type, x, y);
						}
					}
					
					reader.Close();
					file.Close();
				}
				
				fileName = toLoad;
				SpriteEngine.Log("Load successful.");
			}
			catch (Exception e)
			{
				SpriteEngine.Log("Error during loading!: " + e.Message);
			}
		}
		
		/// <summary>
		/// Resets every cell to Grass ground with no entity and empty parameters, and creates a
		/// grass sprite for each cell. It also clears the music, and the neighbor names unless told
		/// not to.
		/// </summary>
		void ClearMap(bool clearNeighbors = true)
		{
			music = "";
			for (int y = 0; y < MAP_HEIGHT; y++)
			{
				for (int x = 0; x < MAP_WIDTH; x++)
				{
					CreateThingSprite(TileType.None, x, y);
					CreateThingSprite(TileType.Grass, x, y);
					mapTiles[x, y] = TileType.Grass;
					mapEntities[x, y] = TileType.None;
                    mapParametersInt[x, y] = 0;
                    mapParametersString[x, y] = "";
				}
			}
			
			if (clearNeighbors)
			{
				for (int y = 0; y < 3; y++)
				{
					for (int x = 0; x < 3; x++)
					{
						CreateThingSprite(TileType.None, x, y);
						neighboringMaps[x, y] = "";
					}
				}
			}
		}
		
		/// <summary>
		/// Neighbor and music prompts start with the current value, so the user edits it instead of
		/// retyping it; other prompts start empty.
		/// </summary>
		void StartEnteringText(string reason, string message)
		{
			enteredText = "";
			if (reason.StartsWith(CHANGE_NEIGHBOR_TEXT))
			{
				// The reason digits are 1-based and the array is 0-based: "31" gives x = 2, y = 0.
				int x = Convert.ToInt32(reason.Substring(CHANGE_NEIGHBOR_TEXT.Length, 1)) - 1;
				int y = Convert.ToInt32(reason.Substring(CHANGE_NEIGHBOR_TEXT.Length + 1, 1)) - 1;
				enteredText = neighboringMaps[x, y];
			}
			if (reason == "Music")
			{
				enteredText = music;
			}
			enteringText = true;
			textInterface.enabled = true;
			textEntering.text = "_";
			textEntering.enabled = true;
			textPrompt.text = message;
			textPrompt.enabled = true;
			reasonEnteringText = reason;
		}
		
		/// <summary>
		/// Applies the entered text according to the reason, then hides the prompt so the hotkeys
		/// work again.
		/// </summary>
		void FinishEnteringText()
		{
			if (reasonEnteringText.StartsWith(CHANGE_NEIGHBOR_TEXT))
			{
				int accessX = Convert.ToInt32(reasonEnteringText.Substring(CHANGE_NEIGHBOR_TEXT.Length, 1)) - 1;
				int accessY = Convert.ToInt32(reasonEnteringText.Substring(CHANGE_NEIGHBOR_TEXT.Length + 1, 1)) - 1;
				neighboringMaps[accessX, accessY] = enteredText;
				SpriteEngine.Log("Set map (" + accessX + ", " + accessY + ") to '" + enteredText + "'.");
			}
			
			if (reasonEnteringText == "Loading")
			{
				// A missing file leaves the current map untouched; otherwise the map is cleared
				// and then loaded.
				if (File.Exists(enteredText) != true)
				{
					SpriteEngine.Log("File '" + enteredText + "' does not seem to exist.");
				}
				else
				{
					ClearMap();
					Load(enteredText);
				}
			}
			
			if (reasonEnteringText == "Parameter")
			{
				parameterText = enteredText;
				parameterInt = 0;
				// Text that does not parse as an integer leaves Pi at 0, so "12" gives Pi 12 and
				// "gate" gives Pi 0, while Ps keeps the raw text either way.
				try { parameterInt = Convert.ToInt32(enteredText); } catch (Exception) {}
				parameterGText.text = "Ps: " + parameterText + "\nPi: " + parameterInt;
			}
			if (reasonEnteringText == "Music")
			{
				music = enteredText;
			}
				
			enteringText = false;
			textInterface.enabled = false;
			textEntering.enabled = false;
			textPrompt.enabled = false;
		}
    }
}

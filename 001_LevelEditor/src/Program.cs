namespace LevelEditor
{
#if WINDOWS || XBOX
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        static void Main(string[] args)
        {
            using (Game1 game = new Game1())
            {
				if (args.Length > 0)
				{
					game.fileName = args[0];
				}
                game.Run();
            }
        }
    }
#endif
}

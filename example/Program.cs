// Starts the game's part: the mod folder is the first argument, or the mod's build output folder.
using System;

namespace Example
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            Game.LoadMods(args.Length > 0 ? args[0] : Game.DefaultModFolder);
            var game = new Game();
            string line;
            while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
                game.Run(line);
        }
    }
}
